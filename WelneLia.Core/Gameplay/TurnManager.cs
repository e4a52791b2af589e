/*
 * Plays a board race as a state machine over TurnState. Roll enters Moving, Update turns elapsed
 * time into one Step per tile, and Step either finishes the race, stops for a fuel check, or calls
 * Land once the steps run out. Land then finishes, shows a story, asks a question or starts a free
 * HyperDrive move. Stories lead on to a move, a question or feedback, and questions reach feedback
 * through Grade. Apart from SetActivePlayer, only RequestContinueFeedback hands play to the next
 * player, and the Consume methods give the view one-shot flags that clear when read.
 */
using WelneLia.Core.Board;

namespace WelneLia.Core.Gameplay;

/// <summary>
/// The race rules: whose turn it is, the roll, the move tile by tile, what each tile does, the
/// questions and their grading. Every turn ends on a feedback popup; continuing it passes the turn
/// on. AI players act by themselves after a short delay; humans act through the Request and Answer
/// calls. A ship with an empty tank at the start of its turn is stranded.
/// </summary>
public class TurnManager
{
    /// <summary>
    /// Fuel after any refill: a correct answer of any kind, or a fuel check, whether it was
    /// answered right or wrong. Each paid step burns one unit.
    /// </summary>
    private const int FullTank = 12;
    /// <summary>
    /// Seconds per tile. Update adds dt / 0.35 to MoveProgress, so a 0.7 s frame adds 2.0 and walks
    /// two tiles at once.
    /// </summary>
    private const float StepDuration = 0.35f;
    private const float AiDelay = 1.2f;
    /// <summary>
    /// Longer than the 3-second freeze and jump intros, so an AI's story popup is seen.
    /// </summary>
    private const float AiStoryDelay = 4f;
    /// <summary>
    /// Chance that the AI answers correctly.
    /// </summary>
    private const double AiAccuracy = 0.8;

    /// <summary>
    /// Why a question was asked; Grade uses it to decide what a right or wrong answer does.
    /// </summary>
    private enum QuestionKind { Tile, FuelCheck, StrandedOnLanding, Stranded }

    private readonly BoardDefinition _board;
    private readonly List<Player> _players;
    private readonly Random _random;
    private readonly Dice _dice;
    /// <summary>
    /// Tiles that carry a fact (FactorA above zero). A fuel check asks the fact of one of them,
    /// picked at random.
    /// </summary>
    private readonly List<TileDefinition> _factTiles;
    /// <summary>
    /// Players who gave any wrong answer this game. A human winner who is not in this set has a
    /// perfect game.
    /// </summary>
    private readonly HashSet<Player> _answeredWrong = new();

    private int _activeIndex;
    private float _aiTimer;
    /// <summary>
    /// Tiles still to walk in the current move.
    /// </summary>
    private int _stepsLeft;
    /// <summary>
    /// True during a HyperDrive move, whose steps cost no fuel.
    /// </summary>
    private bool _freeMove;
    private QuestionKind _questionKind;
    /// <summary>
    /// Set when a frozen player's roll is skipped, so that continuing that feedback clears the
    /// freeze. Landing on a freeze leaves this false, so the freeze lasts until the player's next
    /// turn.
    /// </summary>
    private bool _missedTurn;
    private bool _stepSound;
    private bool _hyperDriveEffect;
    /// <summary>
    /// Kind, start tile and end tile of the last jump, held until the view consumes it.
    /// </summary>
    private (TileType Type, int From, int To)? _jumpEffect;

    public TurnManager(BoardDefinition board, List<Player> players, Random? random = null)
    {
        _board = board;
        _players = players;
        _random = random ?? new Random();
        _dice = new Dice(_random);
        _factTiles = board.Tiles.Where(t => t.FactorA > 0).ToList();
    }

    public IReadOnlyList<Player> Players => _players;
    public Player ActivePlayer => _players[_activeIndex];
    public TurnState State { get; private set; } = TurnState.AwaitingRoll;
    public bool CanRoll => State == TurnState.AwaitingRoll && !ActivePlayer.IsAi;
    public int LastRoll => _dice.LastRoll;
    public float MoveProgress { get; private set; }
    public string StoryMessage { get; private set; } = "";
    public Question CurrentQuestion { get; private set; }
    public bool IsFuelCheckQuestion => _questionKind == QuestionKind.FuelCheck;
    /// <summary>No board asks vocab questions, so this stays null.</summary>
    public VocabQuestion CurrentVocabQuestion { get; private set; }
    public bool LastAnswerWasHuman { get; private set; }
    public bool LastAnswerWasCorrect { get; private set; }
    public int LastAnswerFactorA { get; private set; }
    public int LastAnswerFactorB { get; private set; }
    public string FeedbackMessage { get; private set; } = "";
    public bool LastFeedbackWasPositive { get; private set; }
    public bool IsActivePlayerStranded => ActivePlayer.Fuel <= 0;
    public Player Winner { get; private set; }
    public bool PerfectGameForHuman => Winner is { IsAi: false } && !_answeredWrong.Contains(Winner);

    /// <summary>
    /// Index of the final tile; reaching it wins.
    /// </summary>
    private int LastTile => _board.Tiles.Count - 1;

    public void Update(float dt)
    {
        // Zero or negative time does nothing, so neither movement nor the AI timer advances.
        if (dt <= 0f) return;
        if (State == TurnState.Moving)
        {
            MoveProgress += dt / StepDuration;
            // Runs one step for each whole unit of progress and stops early when a step leaves
            // Moving for a question, a landing or the finish. The leftover fraction carries over
            // to the next frame.
            while (State == TurnState.Moving && MoveProgress >= 1f)
            {
                MoveProgress -= 1f;
                Step();
            }
            return;
        }
        // From here on the timer serves AI turns only, and it stops once the game is over.
        if (!ActivePlayer.IsAi || State == TurnState.GameOver) return;

        _aiTimer += dt;
        // Waits 4 s on a story and 1.2 s on every other state, counted from the last Enter.
        if (_aiTimer < (State == TurnState.ShowingStory ? AiStoryDelay : AiDelay)) return;
        switch (State)
        {
            case TurnState.AwaitingRoll: Roll(); break;
            case TurnState.ShowingStory: RequestContinueStory(); break;
            case TurnState.ShowingFeedback: RequestContinueFeedback(); break;
            case TurnState.ShowingQuestion:
                // Right most of the time; otherwise one off.
                int answer = CurrentQuestion.CorrectAnswer + (_random.NextDouble() < AiAccuracy ? 0 : 1);
                // With a draw of 0.85, which is not below 0.8, the answer given is CorrectAnswer +
                // 1 and is graded wrong.
                AnswerSelected(answer);
                break;
        }
    }

    public void RequestRoll()
    {
        if (CanRoll) Roll();
    }

    public void RequestContinueStory()
    {
        if (State != TurnState.ShowingStory) return;
        var player = ActivePlayer;
        var tile = _board.Tiles[player.TileIndex];
        switch (tile.Type)
        {
            case TileType.JumpAhead:
            case TileType.SpaceWarp:
                int from = player.TileIndex;
                // The jump stops at the last tile: from tile 20 with a jump of 5 on a 24-tile
                // board, it ends at 23. Land then acts on the new tile, so one jump can lead into
                // another tile's effect.
                player.TileIndex = Math.Min(from + tile.JumpDistance, LastTile);
                _jumpEffect = (tile.Type, from, player.TileIndex);
                Land();
                break;
            case TileType.SpaceFreeze:
                // Only marks the freeze. The turn is skipped in Roll when this player next rolls.
                player.FrozenNextTurn = true;
                ShowFeedback($"{player.Name} is stuck in the ice and will miss the next turn.", false);
                break;
            case TileType.Stranded:
                // The tank empties before the question is asked. A wrong answer leaves fuel at 0,
                // so the player's next turn starts with a Stranded question.
                player.Fuel = 0;
                Ask(tile, QuestionKind.StrandedOnLanding);
                break;
        }
    }

    public void AnswerSelected(int answer)
    {
        if (State == TurnState.ShowingQuestion) Grade(answer == CurrentQuestion.CorrectAnswer);
    }

    public void AnswerVocabSelected(int index)
    {
        if (State == TurnState.ShowingQuestion && CurrentVocabQuestion != null)
            Grade(index == CurrentVocabQuestion.CorrectIndex);
    }

    public void RequestContinueFeedback()
    {
        if (State != TurnState.ShowingFeedback) return;
        if (_missedTurn) ActivePlayer.FrozenNextTurn = false;
        _missedTurn = false;
        // Wraps from the last player back to 0.
        _activeIndex = (_activeIndex + 1) % _players.Count;
        Enter(TurnState.AwaitingRoll);
    }

    public bool ConsumeStepSound()
    {
        bool step = _stepSound;
        _stepSound = false;
        return step;
    }

    public (TileType Type, int From, int To)? ConsumePendingJumpEffect()
    {
        var jump = _jumpEffect;
        _jumpEffect = null;
        return jump;
    }

    public bool ConsumePendingHyperDriveEffect()
    {
        bool fired = _hyperDriveEffect;
        _hyperDriveEffect = false;
        return fired;
    }

    /// <summary>Multiplayer: the server says the game is over and who won.</summary>
    public void ForceGameOver(int winnerIndex) => Finish(_players[winnerIndex]);

    /// <summary>Multiplayer: the server says whose turn it is.</summary>
    public void SetActivePlayer(int index)
    {
        // An out-of-range index from the server is clamped to a valid slot.
        _activeIndex = Math.Clamp(index, 0, _players.Count - 1);
        Enter(TurnState.AwaitingRoll);
    }

    private void Roll()
    {
        var player = ActivePlayer;
        // A freeze is checked before an empty tank, so a ship that is both frozen and stranded
        // loses its turn first.
        if (player.FrozenNextTurn)
        {
            _missedTurn = true;
            ShowFeedback($"Still frozen! {player.Name} misses this turn.", false);
            return;
        }
        if (IsActivePlayerStranded)
        {
            // A stranded ship answers a question instead of moving. Even a correct answer only
            // refuels it, and it moves on its next turn.
            Ask(_board.Tiles[player.TileIndex], QuestionKind.Stranded);
            return;
        }
        Move(_dice.Roll(), freeMove: false);
    }

    private void Move(int tiles, bool freeMove)
    {
        // Steps are capped so the ship stops exactly on the last tile: at tile 20 with last tile
        // 23, a roll of 6 walks 3.
        _stepsLeft = Math.Min(tiles, LastTile - ActivePlayer.TileIndex);
        _freeMove = freeMove;
        MoveProgress = 0f;
        Enter(TurnState.Moving);
    }

    private void Step()
    {
        var player = ActivePlayer;
        player.TileIndex++;
        _stepsLeft--;
        _stepSound = true;
        // Fuel is spent per tile walked, so a ship can run dry partway through a move.
        if (!_freeMove) player.Fuel--;

        // The checks run in this order. Reaching the last tile wins even on an empty tank. An
        // empty tank stops the move with a fuel check on a random fact. Only a ship with fuel left
        // lands when its steps run out.
        if (player.TileIndex >= LastTile) Finish(player);
        else if (player.Fuel <= 0) Ask(_factTiles[_random.Next(_factTiles.Count)], QuestionKind.FuelCheck);
        else if (_stepsLeft <= 0) Land();
    }

    /// <summary>The tile the active player stands on acts.</summary>
    private void Land()
    {
        var player = ActivePlayer;
        var tile = _board.Tiles[player.TileIndex];
        switch (tile.Type)
        {
            case TileType.Finish:
                Finish(player);
                break;
            case TileType.JumpAhead:
                ShowStory($"A burst of energy from the station launches {player.Name} {tile.JumpDistance} planets ahead!");
                break;
            case TileType.SpaceWarp:
                ShowStory($"A space warp grabs {player.Name}'s ship and flings it {tile.JumpDistance} planets ahead!");
                break;
            case TileType.HyperDrive:
                _hyperDriveEffect = true;
                // Moves again by the same roll, free of fuel. The tile it ends on acts in turn, so
                // HyperDrive tiles can chain.
                Move(LastRoll, freeMove: true);
                break;
            case TileType.SpaceFreeze:
                ShowStory($"Brrr! A space freeze leaves {player.Name}'s ship frozen solid.");
                break;
            case TileType.Stranded:
                ShowStory($"Oh no, a fuel leak! {player.Name}'s tank drains empty and the engines cut out.");
                break;
            default:
                Ask(tile, QuestionKind.Tile);
                break;
        }
    }

    private void Ask(TileDefinition tile, QuestionKind kind)
    {
        CurrentQuestion = Question.Generate(tile.FactorA, tile.FactorB);
        _questionKind = kind;
        Enter(TurnState.ShowingQuestion);
    }

    private void Grade(bool correct)
    {
        var player = ActivePlayer;
        var q = CurrentQuestion;
        LastAnswerWasHuman = !player.IsAi;
        LastAnswerWasCorrect = correct;
        LastAnswerFactorA = q.FactorA;
        LastAnswerFactorB = q.FactorB;
        // A wrong answer of any kind spoils the perfect game.
        if (!correct) _answeredWrong.Add(player);
        string fact = $"{q.FactorA} x {q.FactorB} = {q.CorrectAnswer}";

        if (_questionKind == QuestionKind.FuelCheck)
        {
            // A failed fuel check sends the ship back to tile 0, but the tank is refilled either
            // way.
            if (!correct) player.TileIndex = 0;
            player.Fuel = FullTank;
            ShowFeedback(correct
                ? $"Refueled! {fact}. {player.Name}'s tank is topped up."
                : $"Out of fuel! {player.Name} drifts back to Start.", correct, answered: true);
            return;
        }
        // A wrong tile answer costs nothing more. A wrong stranded answer leaves fuel at 0, so the
        // next turn asks again.
        if (!correct)
        {
            ShowFeedback(_questionKind == QuestionKind.Tile
                ? $"Not quite - {fact}."
                : $"Not quite - {fact}. {player.Name} is still stranded.", false, answered: true);
            return;
        }
        // Every correct answer that is not a fuel check refills the tank, including an ordinary
        // tile question.
        player.Fuel = FullTank;
        ShowFeedback(_questionKind switch
        {
            QuestionKind.StrandedOnLanding => $"Correct! {fact}. Engines restarted!",
            QuestionKind.Stranded => $"Correct! {fact}. Engines reignited - {player.Name} is free to move next turn.",
            _ => $"Correct! {fact}.",
        }, true, answered: true);
    }

    private void ShowStory(string message)
    {
        StoryMessage = message;
        Enter(TurnState.ShowingStory);
    }

    private void ShowFeedback(string message, bool positive, bool answered = false)
    {
        // Feedback that follows no answer clears the last answer, so it earns nothing.
        if (!answered) LastAnswerWasHuman = LastAnswerWasCorrect = false;
        FeedbackMessage = message;
        LastFeedbackWasPositive = positive;
        Enter(TurnState.ShowingFeedback);
    }

    private void Finish(Player player)
    {
        // After GameOver, the Request and Answer calls find no state they act in and do nothing.
        player.HasFinished = true;
        Winner = player;
        Enter(TurnState.GameOver);
    }

    private void Enter(TurnState state)
    {
        State = state;
        // Every state change restarts the AI timer, so each AI action waits its full delay from
        // the moment its state began.
        _aiTimer = 0f;
    }
}
