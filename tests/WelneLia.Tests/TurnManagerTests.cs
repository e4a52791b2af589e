/*
 * Drives TurnManager with hand-built boards and a scripted die, calling Update with fixed time
 * steps, so every move, question and turn hand-over can be checked exactly. Board() builds Start,
 * the given tiles and Finish, where each fact tile at index i asks i × 3. Fly() advances time
 * until a move ends, and Answer() picks the right product or one more than it. Each test walks the
 * states in the order the game needs: roll, move, story, question, feedback, then the next player.
 */
using Microsoft.Xna.Framework;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using Xunit;

namespace WelneLia.Tests;

public class TurnManagerTests
{
    /// <summary>A die that rolls the given values in turn; NextDouble decides the AI's answers.</summary>
    private sealed class FixedRandom(params int[] rolls) : Random
    {
        /// <summary>
        /// Next ignores its bounds and returns the scripted rolls in order. Asking for more rolls
        /// than given throws, because Dequeue on an empty queue throws.
        /// </summary>
        private readonly Queue<int> _rolls = new(rolls);
        public double Chance { get; set; }
        public override int Next(int minValue, int maxValue) => _rolls.Dequeue();
        /// <summary>
        /// Chance defaults to 0.0 and is returned for every NextDouble call, so the AI's choices
        /// are fixed too.
        /// </summary>
        public override double NextDouble() => Chance;
    }

    private const TileType Q = TileType.Question;

    /// <summary>Start, the given tiles, Finish; every fact tile asks index x 3.</summary>
    private static BoardDefinition Board(params TileType[] middle)
    {
        var types = new[] { TileType.Start }.Concat(middle).Append(TileType.Finish).ToList();
        // The tile index is also the first factor. For example, Board(Q, Q, Q, Q) runs from Start
        // at 0 to Finish at 5, and tile 2 asks 2 × 3 = 6. JumpAhead tiles jump 3, and SpaceWarp
        // tiles jump 4.
        var tiles = types.Select((t, i) => new TileDefinition
        {
            Index = i,
            Type = t,
            FactorA = t is TileType.Question or TileType.Stranded ? i : 0,
            FactorB = t is TileType.Question or TileType.Stranded ? 3 : 0,
            JumpDistance = t == TileType.JumpAhead ? 3 : t == TileType.SpaceWarp ? 4 : 0,
        }).ToList();
        return new BoardDefinition { Title = "Test", Subtitle = "3 Tables", Tiles = tiles };
    }

    private static Player Racer(string name, bool ai = false) => new() { Name = name, IsAi = ai, Color = Color.White };

    private static TurnManager Race(BoardDefinition board, FixedRandom die, params Player[] players) =>
        new(board, players.Length > 0 ? players.ToList() : [Racer("Ann")], die);

    private static void Fly(TurnManager turns)
    {
        while (turns.State == TurnState.Moving) turns.Update(0.1f);
    }

    /// <summary>
    /// Wrong always means the correct product plus one.
    /// </summary>
    private static void Answer(TurnManager turns, bool right) =>
        turns.AnswerSelected(turns.CurrentQuestion.CorrectAnswer + (right ? 0 : 1));

    [Fact]
    public void RollMovesTileByTileBurningFuelAndLandsOnTheQuestion()
    {
        var turns = Race(Board(Q, Q, Q, Q), new FixedRandom(2));
        var ann = turns.ActivePlayer;
        Assert.True(turns.CanRoll);

        // The first scripted roll is 2, so the move covers tiles 1 and 2.
        turns.RequestRoll();
        Assert.Equal(TurnState.Moving, turns.State);
        Assert.Equal(2, turns.LastRoll);
        turns.Update(0.2f);
        Assert.Equal(0, ann.TileIndex);
        // After 0.2 s the ship is a little over half way to tile 1 and still counts as on tile 0.
        // No step sound is due until a tile is reached.
        Assert.InRange(turns.MoveProgress, 0.5f, 0.6f);
        Assert.False(turns.ConsumeStepSound());
        turns.Update(0.2f);
        // Reaching tile 1 burns one fuel, from 12 to 11, and queues one step sound that can be
        // consumed only once.
        Assert.Equal((1, 11), (ann.TileIndex, ann.Fuel));
        Assert.True(turns.ConsumeStepSound());
        Assert.False(turns.ConsumeStepSound());

        Fly(turns);
        // Two steps leave fuel at 10. Tile 2 then asks 2 × 3 = 6, as a normal question, not a fuel
        // check.
        Assert.Equal((2, 10), (ann.TileIndex, ann.Fuel));
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
        Assert.False(turns.IsFuelCheckQuestion);
        Assert.Equal((2, 3, 6), (turns.CurrentQuestion.FactorA, turns.CurrentQuestion.FactorB, turns.CurrentQuestion.CorrectAnswer));
    }

    [Fact]
    public void QuestionRightFillsTheTankAndWrongShowsTheProductThenTheTurnPasses()
    {
        foreach (bool right in new[] { true, false })
        {
            var ann = Racer("Ann");
            var bot = Racer("Bot", ai: true);
            // A roll of 3 lands on tile 3, which asks 3 × 3 = 9. The feedback shows that product
            // either way.
            var turns = Race(Board(Q, Q, Q), new FixedRandom(3), ann, bot);
            turns.RequestRoll();
            Fly(turns);
            Answer(turns, right);

            Assert.Equal(TurnState.ShowingFeedback, turns.State);
            Assert.True(turns.LastAnswerWasHuman);
            Assert.Equal(right, turns.LastAnswerWasCorrect);
            Assert.Equal(right, turns.LastFeedbackWasPositive);
            Assert.Equal((3, 3), (turns.LastAnswerFactorA, turns.LastAnswerFactorB));
            Assert.Contains("3 x 3 = 9", turns.FeedbackMessage);
            Assert.Equal(right, turns.FeedbackMessage.StartsWith("Correct!"));
            // A right answer refills the tank to 12. A wrong one leaves the 9 left after three
            // steps.
            Assert.Equal(right ? 12 : 9, ann.Fuel);

            turns.RequestContinueFeedback();
            Assert.Same(bot, turns.ActivePlayer);
            Assert.Equal(TurnState.AwaitingRoll, turns.State);
            // The turn passes to the AI racer, which rolls by itself, so no human roll is offered.
            Assert.False(turns.CanRoll);
        }
    }

    [Fact]
    public void EmptyTankStopsTheMoveForARefuelCheck()
    {
        foreach (bool right in new[] { true, false })
        {
            var ann = Racer("Ann");
            ann.Fuel = 2;
            // With 2 fuel and a roll of 5, the tank is empty on tile 2. The move stops there for a
            // fuel check instead of going on.
            var turns = Race(Board(Q, Q, Q, Q, Q), new FixedRandom(5), ann);
            turns.RequestRoll();
            Fly(turns);
            Assert.Equal(TurnState.ShowingQuestion, turns.State);
            Assert.True(turns.IsFuelCheckQuestion);
            Assert.Equal((2, 0), (ann.TileIndex, ann.Fuel));

            Answer(turns, right);
            // Either answer refills to 12. A wrong one also sends the racer back to Start at tile
            // 0.
            Assert.Equal(12, ann.Fuel);
            Assert.Equal(right ? 2 : 0, ann.TileIndex);
            Assert.Equal(right, turns.LastFeedbackWasPositive);
            Assert.Contains(right ? "Refueled" : "Out of fuel! Ann drifts back to Start.", turns.FeedbackMessage);
        }
    }

    [Fact]
    public void StrandedShipAnswersOnLandingAndAgainOnLaterTurnsUntilRight()
    {
        var ann = Racer("Ann");
        // Tile 2 is the Stranded tile. The rolls 2 and 1 reach it, then move on once the racer is
        // freed.
        var turns = Race(Board(Q, TileType.Stranded, Q, Q), new FixedRandom(2, 1), ann);
        turns.RequestRoll();
        Fly(turns);
        // The story comes first. The racer counts as stranded only after the story is dismissed.
        Assert.Equal(TurnState.ShowingStory, turns.State);
        Assert.Contains("fuel leak", turns.StoryMessage);
        Assert.False(turns.IsActivePlayerStranded);

        turns.RequestContinueStory();
        Assert.True(turns.IsActivePlayerStranded);
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
        Assert.Equal(6, turns.CurrentQuestion.CorrectAnswer);
        Answer(turns, right: false);
        Assert.False(turns.LastFeedbackWasPositive);
        turns.RequestContinueFeedback();
        Assert.True(turns.IsActivePlayerStranded);

        // The next turn asks the tile's fact again instead of rolling.
        turns.RequestRoll();
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
        Assert.Equal(2, ann.TileIndex);
        Answer(turns, right: true);
        Assert.Contains("Engines reignited", turns.FeedbackMessage);
        Assert.Contains("free to move", turns.FeedbackMessage);
        Assert.False(turns.IsActivePlayerStranded);
        turns.RequestContinueFeedback();
        turns.RequestRoll();
        Assert.Equal(TurnState.Moving, turns.State);

        // A right answer on the first landing gives a different message and fills the tank.
        var onLanding = Race(Board(Q, TileType.Stranded, Q), new FixedRandom(2));
        onLanding.RequestRoll();
        Fly(onLanding);
        onLanding.RequestContinueStory();
        Answer(onLanding, right: true);
        Assert.Contains("Engines restarted!", onLanding.FeedbackMessage);
        Assert.Equal(12, onLanding.ActivePlayer.Fuel);
    }

    [Fact]
    public void JumpAheadAndSpaceWarpMoveOnWithoutFuelAndQueueTheirEffect()
    {
        // Rolls of 1 and 1. JumpAhead at tile 1 jumps 3 to tile 4, and SpaceWarp at tile 5 jumps 4
        // to tile 9.
        var turns = Race(Board(TileType.JumpAhead, Q, Q, Q, TileType.SpaceWarp, Q, Q, Q, Q, Q), new FixedRandom(1, 1));
        var ann = turns.ActivePlayer;
        turns.RequestRoll();
        Fly(turns);
        Assert.Equal(TurnState.ShowingStory, turns.State);
        Assert.Contains("burst of energy", turns.StoryMessage);
        // The jump effect is queued only once the story is dismissed, and it can be consumed once.
        Assert.Null(turns.ConsumePendingJumpEffect());

        turns.RequestContinueStory();
        Assert.Equal((TileType.JumpAhead, 1, 4), turns.ConsumePendingJumpEffect());
        Assert.Null(turns.ConsumePendingJumpEffect());
        // Only the one rolled step burns fuel, so the jump to tile 4 is free. Tile 4 asks 4 × 3 =
        // 12.
        Assert.Equal((4, 11), (ann.TileIndex, ann.Fuel));
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
        Assert.Equal(12, turns.CurrentQuestion.CorrectAnswer);

        Answer(turns, right: false);
        turns.RequestContinueFeedback();
        turns.RequestRoll();
        Fly(turns);
        Assert.Contains("space warp grabs", turns.StoryMessage);
        turns.RequestContinueStory();
        Assert.Equal((TileType.SpaceWarp, 5, 9), turns.ConsumePendingJumpEffect());
        // With one racer, the turn comes straight back after the wrong answer. The warp ends on a
        // question at tile 9.
        Assert.Same(ann, turns.ActivePlayer);
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
    }

    [Fact]
    public void HyperDriveFliesTheRollAgainForFree()
    {
        var turns = Race(Board(Q, TileType.HyperDrive, Q, Q, Q, Q), new FixedRandom(2));
        var ann = turns.ActivePlayer;
        turns.RequestRoll();
        while (turns.ActivePlayer.TileIndex < 2) turns.Update(0.1f);
        Assert.True(turns.ConsumePendingHyperDriveEffect());
        Assert.False(turns.ConsumePendingHyperDriveEffect());
        Assert.Equal(TurnState.Moving, turns.State);

        Fly(turns);
        // The roll of 2 is flown again to tile 4, but fuel shows only the first two steps: 12 to
        // 10.
        Assert.Equal((4, 10), (ann.TileIndex, ann.Fuel));
        Assert.Equal(TurnState.ShowingQuestion, turns.State);
    }

    [Fact]
    public void SpaceFreezeCostsTheNextTurn()
    {
        var turns = Race(Board(Q, TileType.SpaceFreeze, Q, Q), new FixedRandom(2, 1));
        var ann = turns.ActivePlayer;
        turns.RequestRoll();
        Fly(turns);
        Assert.Contains("frozen", turns.StoryMessage);
        Assert.False(ann.FrozenNextTurn);
        turns.RequestContinueStory();
        // Dismissing the freeze story sets the flag and shows negative feedback. The flag stays
        // set through that feedback.
        Assert.True(ann.FrozenNextTurn);
        Assert.Equal(TurnState.ShowingFeedback, turns.State);
        Assert.False(turns.LastFeedbackWasPositive);
        turns.RequestContinueFeedback();
        Assert.True(ann.FrozenNextTurn);

        turns.RequestRoll();
        // The frozen turn shows a message instead of rolling and does not move the racer. The flag
        // clears only when that feedback is dismissed.
        Assert.Equal("Still frozen! Ann misses this turn.", turns.FeedbackMessage);
        Assert.Equal(2, ann.TileIndex);
        Assert.True(ann.FrozenNextTurn);
        turns.RequestContinueFeedback();
        Assert.False(ann.FrozenNextTurn);
        turns.RequestRoll();
        Assert.Equal(TurnState.Moving, turns.State);
    }

    [Fact]
    public void FirstToReachTheFinishWinsWithoutOvershooting()
    {
        var ann = Racer("Ann");
        var bot = Racer("Bot", ai: true);
        // Board(Q, Q) has Finish at index 3. A roll of 6 stops there rather than overshooting.
        var turns = Race(Board(Q, Q), new FixedRandom(6), ann, bot);
        turns.RequestRoll();
        Fly(turns);
        Assert.Equal(TurnState.GameOver, turns.State);
        Assert.Equal(3, ann.TileIndex);
        Assert.True(ann.HasFinished);
        Assert.Same(ann, turns.Winner);
        // After game over, even a long Update changes neither the active racer nor the state.
        turns.Update(10f);
        Assert.Same(ann, turns.ActivePlayer);
        Assert.Equal(TurnState.GameOver, turns.State);

        // SpaceWarp on tile 2 would jump 4 to tile 6. It stops at Finish on tile 4 and ends the
        // game.
        var warped = Race(Board(Q, TileType.SpaceWarp, Q), new FixedRandom(2));
        warped.RequestRoll();
        Fly(warped);
        warped.RequestContinueStory();
        Assert.Equal((TileType.SpaceWarp, 2, 4), warped.ConsumePendingJumpEffect());
        Assert.Equal(TurnState.GameOver, warped.State);
    }

    [Fact]
    public void PerfectGameNeedsAHumanWinnerWithNoWrongAnswer()
    {
        foreach (bool slip in new[] { false, true })
        {
            // Roll 1 lands on tile 1, which asks a question. Roll 3 then reaches Finish at tile 4.
            // The game counts as perfect only when that one answer was right.
            var turns = Race(Board(Q, Q, Q), new FixedRandom(1, 3));
            turns.RequestRoll();
            Fly(turns);
            Answer(turns, right: !slip);
            turns.RequestContinueFeedback();
            turns.RequestRoll();
            Fly(turns);
            Assert.Equal(TurnState.GameOver, turns.State);
            Assert.Equal(!slip, turns.PerfectGameForHuman);
        }

        var bot = Racer("Bot", ai: true);
        var botRace = Race(Board(Q), new FixedRandom(6), bot, Racer("Ann"));
        // The AI racer goes first and rolls by itself during Update. It reaches Finish on tile 2,
        // and a game the AI wins is never perfect for the human.
        botRace.Update(5f);
        Fly(botRace);
        Assert.Same(bot, botRace.Winner);
        Assert.False(botRace.PerfectGameForHuman);
    }

    [Fact]
    public void ServerSetsTheActivePlayerAndEndsTheGame()
    {
        var ann = Racer("Ann");
        var bob = Racer("Bob");
        var turns = Race(Board(Q, Q, Q), new FixedRandom(1), ann, bob);
        turns.RequestRoll();
        Fly(turns);
        // Slot 7 in a two-racer game resolves to the second racer. The turn resets to AwaitingRoll
        // and leaves the first racer on tile 1.
        turns.SetActivePlayer(7);
        Assert.Same(bob, turns.ActivePlayer);
        Assert.Equal(TurnState.AwaitingRoll, turns.State);
        Assert.Equal(1, ann.TileIndex);

        // The server can end the game for a given slot, making that racer the winner and marking
        // it finished.
        turns.ForceGameOver(0);
        Assert.Equal(TurnState.GameOver, turns.State);
        Assert.Same(ann, turns.Winner);
        Assert.True(ann.HasFinished);
    }

    [Fact]
    public void AiRollsAnswersAndHandsTheTurnBackByItself()
    {
        var bot = Racer("Bot", ai: true);
        var ann = Racer("Ann");
        var turns = Race(Board(Q, Q, Q), new FixedRandom(2) { Chance = 0.0 }, bot, ann);
        // A human's RequestRoll does nothing on the AI's turn. Half a second later the AI still
        // has not rolled.
        Assert.False(turns.CanRoll);
        turns.RequestRoll();
        turns.Update(0.5f);
        Assert.Equal(TurnState.AwaitingRoll, turns.State);

        // The loop is capped at 200 frames (20 s) in case the AI never hands back. With Chance at
        // 0.0 the AI answers the tile 2 question right, then passes the turn.
        for (int frame = 0; frame < 200 && turns.ActivePlayer == bot; frame++)
            turns.Update(0.1f);
        Assert.Same(ann, turns.ActivePlayer);
        Assert.Equal(2, bot.TileIndex);
        Assert.False(turns.LastAnswerWasHuman);
        Assert.True(turns.LastAnswerWasCorrect);
        Assert.True(turns.CanRoll);
    }
}
