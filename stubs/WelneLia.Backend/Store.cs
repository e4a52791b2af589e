// Stand-in for the hosted game backend: its tables, held in memory for the life of the process.
using System.Text.Json.Nodes;

namespace WelneLia.Backend;

/// <summary>
/// The tables the game reads and writes. Every row gets an id and a created_at when inserted; a
/// table's key (id, or the unique columns below) admits one row per value.
/// </summary>
public sealed class Store
{
    private static readonly Dictionary<string, string[]> Keys = new()
    {
        ["profiles"] = ["id"],
        ["game_progress"] = ["user_id"],
        ["xp_events"] = ["id"],
        ["math_game_family_codes"] = ["id"],
        ["game_sessions"] = ["id"],
        ["game_session_players"] = ["session_id", "slot"],
        ["matchmaking_queue"] = ["id"],
        ["friends"] = ["user_id", "friend_id"],
        ["game_invites"] = ["id"],
        ["push_tokens"] = ["token"],
    };

    private readonly Dictionary<string, List<JsonObject>> _tables = Keys.Keys.ToDictionary(t => t, _ => new List<JsonObject>());
    private readonly object _gate = new();

    public static bool HasTable(string table) => Keys.ContainsKey(table);

    /// <summary>
    /// Inserts a copy of the row, or with merge updates the row holding the same key. Returns the
    /// stored row, or null when the key is taken and merge is off.
    /// </summary>
    public JsonObject? Insert(string table, JsonObject row, bool merge = false)
    {
        lock (_gate)
        {
            var rows = _tables[table];
            var existing = rows.FirstOrDefault(r => Keys[table].All(k => Text(r[k]) == Text(row[k]) && row[k] != null));
            if (existing != null)
            {
                if (!merge) return null;
                foreach (var (name, value) in row)
                    if (name is not ("id" or "created_at")) existing[name] = value?.DeepClone();
                return (JsonObject)existing.DeepClone();
            }
            var stored = (JsonObject)row.DeepClone();
            stored["id"] ??= Guid.NewGuid().ToString();
            stored["created_at"] ??= DateTime.UtcNow.ToString("O");
            rows.Add(stored);
            return (JsonObject)stored.DeepClone();
        }
    }

    public List<JsonObject> Select(string table, Func<JsonObject, bool> where)
    {
        lock (_gate) return _tables[table].Where(where).Select(r => (JsonObject)r.DeepClone()).ToList();
    }

    /// <summary>Sets the patch's columns on every row the filter selects; returns the changed rows.</summary>
    public List<JsonObject> Update(string table, Func<JsonObject, bool> where, JsonObject patch)
    {
        lock (_gate)
        {
            var hit = _tables[table].Where(where).ToList();
            foreach (var row in hit)
                foreach (var (name, value) in patch)
                    row[name] = value?.DeepClone();
            return hit.Select(r => (JsonObject)r.DeepClone()).ToList();
        }
    }

    public int Delete(string table, Func<JsonObject, bool> where)
    {
        lock (_gate) return _tables[table].RemoveAll(r => where(r));
    }

    /// <summary>Runs a change to several tables as one step, so no other request sees half of it.</summary>
    public T Atomically<T>(Func<T> change)
    {
        lock (_gate) return change();
    }

    /// <summary>A column's value as the query string writes it: strings bare, numbers and booleans as JSON.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out string? s) => s,
        _ => node.ToJsonString(),
    };
}
