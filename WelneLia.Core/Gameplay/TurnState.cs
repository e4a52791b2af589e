/*
 * Phases of one turn, plus GameOver. AwaitingRoll is the default.
 */
namespace WelneLia.Core.Gameplay;

public enum TurnState
{
    AwaitingRoll,
    Moving,
    ShowingStory,
    ShowingQuestion,
    ShowingFeedback,
    GameOver,
}
