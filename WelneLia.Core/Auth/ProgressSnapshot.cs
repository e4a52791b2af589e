/*
 * JSON shape of a player's saved progress, with snake_case property names. TotalXp is ignored by
 * System.Text.Json, so it is never written and never read. Properties missing from the JSON keep
 * their defaults: one shuttle, one blue flame and board1 unlocked, with no override. A missing
 * updated_at leaves DateTime's default value.
 */
using System.Text.Json.Serialization;

namespace WelneLia.Core.Auth;

/// <summary>
/// Snapshot of a player's game progress as known to the server.
/// </summary>
public sealed class ProgressSnapshot
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("player_name")] public string PlayerName { get; set; } = "";
    [JsonPropertyName("las_credits")] public int LasCredits { get; set; }
    [JsonIgnore] public int TotalXp { get; set; }
    [JsonPropertyName("selected_ship_id")] public string SelectedShipId { get; set; } = "shuttle001";
    [JsonPropertyName("selected_flame_id")] public string SelectedFlameId { get; set; } = "Ships/Flames/T1_Blue";
    [JsonPropertyName("unlocked_ships")] public string[] UnlockedShips { get; set; } = new[] { "shuttle001" };
    [JsonPropertyName("unlocked_flames")] public string[] UnlockedFlames { get; set; } = new[] { "Ships/Flames/T1_Blue" };
    [JsonPropertyName("unlocked_boards")] public string[] UnlockedBoards { get; set; } = new[] { "board1" };
    [JsonPropertyName("all_unlocked_override")] public bool AllUnlockedOverride { get; set; }
    [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
}
