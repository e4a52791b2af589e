/*
 * Init-only holder for a change flag, slot and turn numbers, a status text defaulting to
 * "waiting", error text and player states.
 */
using System;

namespace WelneLia.Core.Multiplayer;

public sealed class PollResult
{
    public bool Changed { get; init; }
    public int ActiveSlot { get; init; }
    public int CurrentTurn { get; init; }
    public string Status { get; init; } = "waiting";
    public string ErrorMessage { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so readers never meet null here.
    /// </summary>
    public MultiplayerPlayerState[] PlayerStates { get; init; } = Array.Empty<MultiplayerPlayerState>();
}
