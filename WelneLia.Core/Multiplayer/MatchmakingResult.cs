/*
 * Three states of a matchmaking attempt; Waiting is the zero value and the default.
 */
namespace WelneLia.Core.Multiplayer;

public enum MatchmakingResult
{
    Waiting,
    Matched,
    Error,
}
