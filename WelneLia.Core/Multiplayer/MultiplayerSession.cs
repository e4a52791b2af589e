/*
 * Models an online match: session fields mapped to snake_case JSON keys, client-side fields marked
 * JsonIgnore, and each player's serialisable race state.
 */
using System.Text.Json.Serialization;

namespace WelneLia.Core.Multiplayer;

public sealed class MultiplayerSession
{
    /// <summary>
    /// Has no initializer, unlike its neighbours, so it stays null when the JSON lacks join_code.
    /// </summary>
    [JsonPropertyName("join_code")] public string JoinCode { get; set; }
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("board_id")] public string BoardId { get; set; } = "";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "";
    [JsonPropertyName("total_slots")] public int TotalSlots { get; set; } = 2;
    /// <summary>
    /// These arrays and the status are skipped by the serializer and must be filled separately;
    /// they start empty or set to "waiting".
    /// </summary>
    [JsonIgnore] public string[] PlayerNames { get; set; } = [];
    [JsonIgnore] public string[] PlayerShipIds { get; set; } = [];
    [JsonIgnore] public string[] PlayerFlameIds { get; set; } = [];
    [JsonIgnore] public string Status { get; set; } = "waiting";
    [JsonIgnore] public MultiplayerPlayerState[] PlayerStates { get; set; } = [];
    [JsonIgnore] public int MaxPlayers => TotalSlots;
    [JsonIgnore] public int LastSeenTurn { get; set; }
    [JsonIgnore] public int CurrentActiveSlot { get; set; }
    /// <summary>
    /// True only when the active slot equals this client's own slot from my_slot.
    /// </summary>
    [JsonIgnore] public bool IsMyTurn => CurrentActiveSlot == MySlot;
    [JsonPropertyName("my_slot")] public int MySlot { get; set; }
}

/// <summary>
/// Mirrors Player's tile, fuel, freeze and finish fields under snake_case keys.
/// </summary>
public sealed class MultiplayerPlayerState
{
    [JsonPropertyName("tile_index")] public int TileIndex { get; set; }
    [JsonPropertyName("fuel")] public int Fuel { get; set; }
    [JsonPropertyName("frozen_next_turn")] public bool FrozenNextTurn { get; set; }
    [JsonPropertyName("has_finished")] public bool HasFinished { get; set; }
}
