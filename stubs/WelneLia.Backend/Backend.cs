// Stand-in for the hosted game backend (sign-in service, REST tables, edge functions and billing),
// written from the game's own calls so they do their real work on this machine. It keeps everything
// in memory, listens on loopback only, and takes no payment: nothing a request can do makes an
// account paid or creates a family code.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace WelneLia.Backend;

public static class Backend
{
    public const string DefaultUrl = "http://127.0.0.1:54321";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<Store>();
        builder.Services.AddSingleton<Accounts>();
        var app = builder.Build();

        app.MapPost("/auth/v1/token", Token);
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], Rest);
        app.MapPost("/functions/v1/{name}", Function);
        app.MapGet("/billing", (string? @for) => Results.Content($"""
            <!doctype html><html><head><meta charset="utf-8"><title>Billing (stand-in)</title></head>
            <body style="font-family:sans-serif;max-width:36em;margin:3em auto">
            <h1>{(@for == "stripe-portal" ? "Manage subscription" : "Subscribe")}</h1>
            <p>This page belongs to the local stand-in for the billing service. No payment can be taken
            here, and nothing on this page changes your account.</p></body></html>
            """, "text/html"));
        return app;
    }

    private static async Task<IResult> Token(string grant_type, HttpRequest request, Accounts accounts)
    {
        var body = await ReadObject(request);
        if (grant_type == "password")
        {
            var user = accounts.CheckPassword(Text(body, "email"), Text(body, "password"));
            return user == null
                ? Error(400, "Invalid login credentials", "error_description")
                : Results.Json(accounts.Session(user));
        }
        var refreshed = accounts.Refresh(Text(body, "refresh_token"));
        return refreshed == null
            ? Error(400, "Invalid Refresh Token", "error_description")
            : Results.Json(accounts.Session(refreshed));
    }

    private static async Task<IResult> Rest(string table, HttpContext context, Store store, Accounts accounts)
    {
        var request = context.Request;
        if (accounts.UserOf(request) == null) return Error(401, "A signed-in bearer token is required");
        if (!Store.HasTable(table)) return Error(404, $"relation \"{table}\" does not exist");
        // Accounts and family codes change only through the functions (and a test's own calls).
        if (request.Method != "GET" && table is "profiles" or "math_game_family_codes")
            return Error(403, $"{table} cannot be changed here");

        var query = RestQuery.Parse(request.Query);
        string prefer = request.Headers["Prefer"].ToString();
        bool representation = prefer.Contains("return=representation");
        switch (request.Method)
        {
            case "GET":
                return Results.Json(query.Shape(table, store.Select(table, query.Where), store));
            case "POST":
                var node = await JsonNode.ParseAsync(request.Body);
                var rows = node is JsonArray array ? array.Select(n => n!.AsObject()).ToList() : [node!.AsObject()];
                var inserted = new List<JsonObject>();
                foreach (var row in rows)
                {
                    // Each row is stored in its own atomic step. If a later row collides, the rows
                    // before it stay stored and the request still answers 409, whereas the hosted
                    // database writes a request's rows together or not at all.
                    var stored = store.Atomically(() =>
                    {
                        var added = store.Insert(table, row, prefer.Contains("resolution=merge-duplicates"));
                        if (added != null && table == "xp_events") AddXp(store, added);
                        return added;
                    });
                    if (stored == null) return Error(409, $"duplicate key value violates unique constraint on {table}");
                    inserted.Add(stored);
                }
                return representation ? Results.Json(query.Shape(table, inserted, store), statusCode: 201) : Results.StatusCode(201);
            case "PATCH":
                var changed = store.Update(table, query.Where, (await ReadObject(request)));
                return representation ? Results.Json(query.Shape(table, changed, store)) : Results.NoContent();
            default:
                store.Delete(table, query.Where);
                return Results.NoContent();
        }
    }

    private static async Task<IResult> Function(string name, HttpContext context, Store store, Accounts accounts)
    {
        var request = context.Request;
        var body = await ReadObject(request);
        if (name == "game-register") return Register(body, store, accounts);
        if (name == "record-game-first-open") return Results.Json(new JsonObject());

        var user = accounts.UserOf(request);
        if (user == null) return Error(401, "A signed-in bearer token is required");
        switch (name)
        {
            case "math-game-checkout":
            case "math-game-family-checkout":
            case "stripe-portal":
                // Checkout and portal calls get a link to this server's own /billing page instead
                // of a hosted payment page.
                return Results.Json(new JsonObject { ["url"] = $"{request.Scheme}://{request.Host}/billing?for={name}" });
            case "math-game-redeem-code":
                string code = Text(body, "code").Trim().ToUpperInvariant();
                bool redeemed = store.Atomically(() =>
                {
                    var used = store.Update("math_game_family_codes",
                        r => Store.Text(r["code"]) == code && r["redeemed_by"] == null && Store.Text(r["revoked"]) != "true",
                        new JsonObject { ["redeemed_by"] = user });
                    if (used.Count > 0)
                        store.Update("profiles", r => Store.Text(r["id"]) == user, new JsonObject { ["has_math_game_access"] = true });
                    return used.Count > 0;
                });
                return redeemed ? Results.Json(new JsonObject { ["ok"] = true }) : Error(400, "That code is not valid or has already been used.", "error");
            case "match-game":
                return Results.Json(store.Atomically(() => Match(store, user, body)));
            case "send-push-notification":
                // No device can be reached from here: nothing is sent or kept.
                return Results.Json(new JsonObject { ["delivered"] = 0 });
            default:
                return Error(404, $"function {name} does not exist");
        }
    }

    private static IResult Register(JsonObject body, Store store, Accounts accounts)
    {
        string email = Text(body, "email").Trim(), password = Text(body, "password");
        if (email.Length == 0 || password.Length == 0) return Error(400, "Email and password are required", "error");
        if (password.Length < 6) return Error(400, "Password should be at least 6 characters", "error");
        // No agents are known here, so every agent code names none.
        if (!string.IsNullOrWhiteSpace(Text(body, "agent_code"))) return Error(400, "invalid_agent_code", "error");
        var user = accounts.Register(email, password);
        if (user == null) return Error(400, "A user with this email address has already been registered", "error");

        store.Insert("profiles", new JsonObject
        {
            ["id"] = user,
            ["display_name"] = Text(body, "display_name"),
            ["unique_code"] = RandomCode(8),
            ["tier"] = null,
            ["has_math_game_access"] = false,
            ["agent_id"] = null,
            ["xp_total"] = 0,
        });
        var session = accounts.Session(user);
        return Results.Json(new JsonObject
        {
            ["access_token"] = session["access_token"]!.DeepClone(),
            ["refresh_token"] = session["refresh_token"]!.DeepClone(),
            ["user_id"] = user,
        });
    }

    /// <summary>
    /// The first caller for a board waits in the queue; the next caller for that board starts a
    /// two-player session with the one who waited longest in slot 0, and the waiting player learns
    /// of it on its next call.
    /// </summary>
    private static JsonObject Match(Store store, string user, JsonObject body)
    {
        string board = Text(body, "board_id");
        var mine = store.Select("matchmaking_queue", r => Store.Text(r["user_id"]) == user).FirstOrDefault();
        if (mine?["session_id"] != null)
        {
            store.Delete("matchmaking_queue", r => Store.Text(r["user_id"]) == user);
            return Matched(mine["session_id"]!.ToString(), mine["slot"]!.GetValue<int>());
        }

        var rival = store.Select("matchmaking_queue", r => Store.Text(r["board_id"]) == board
                && r["session_id"] == null && Store.Text(r["user_id"]) != user)
            .OrderBy(r => Store.Text(r["created_at"]), StringComparer.Ordinal).FirstOrDefault();
        if (rival == null)
        {
            store.Delete("matchmaking_queue", r => Store.Text(r["user_id"]) == user);
            store.Insert("matchmaking_queue", new JsonObject
            {
                ["user_id"] = user, ["board_id"] = board, ["player_name"] = Text(body, "player_name"),
                ["ship_id"] = Text(body, "ship_id"), ["flame_id"] = Text(body, "flame_id"), ["session_id"] = null,
            });
            return new JsonObject { ["matched"] = false };
        }

        var start = new JsonObject { ["tile_index"] = 0, ["fuel"] = 6, ["frozen_next_turn"] = false, ["has_finished"] = false };
        var session = store.Insert("game_sessions", new JsonObject
        {
            ["join_code"] = null, ["board_id"] = board, ["mode"] = "matchmaking", ["status"] = "in_progress",
            ["host_user_id"] = rival["user_id"]!.DeepClone(), ["max_players"] = 2, ["current_turn"] = 0,
            ["active_player_slot"] = 0, ["turn_state_json"] = new JsonArray(start, start.DeepClone()),
        })!;
        string sessionId = session["id"]!.ToString();
        foreach (var (player, slot) in new[] { (rival, 0), (body, 1) })
            store.Insert("game_session_players", new JsonObject
            {
                ["session_id"] = sessionId, ["slot"] = slot, ["user_id"] = slot == 0 ? rival["user_id"]!.DeepClone() : user,
                ["player_name"] = Text(player, "player_name"), ["ship_id"] = Text(player, "ship_id"), ["flame_id"] = Text(player, "flame_id"),
            });
        store.Update("matchmaking_queue", r => Store.Text(r["id"]) == Store.Text(rival["id"]),
            new JsonObject { ["session_id"] = sessionId, ["slot"] = 0 });
        store.Delete("matchmaking_queue", r => Store.Text(r["user_id"]) == user);
        return Matched(sessionId, 1);
    }

    private static JsonObject Matched(string sessionId, int slot) =>
        new() { ["matched"] = true, ["session_id"] = sessionId, ["slot"] = slot };

    /// <summary>An XP event adds its amount to the player's total on the profile.</summary>
    private static void AddXp(Store store, JsonObject xpEvent)
    {
        string? user = Store.Text(xpEvent["user_id"]);
        foreach (var profile in store.Select("profiles", r => Store.Text(r["id"]) == user))
            store.Update("profiles", r => Store.Text(r["id"]) == user, new JsonObject
            {
                ["xp_total"] = (profile["xp_total"]?.GetValue<int>() ?? 0) + (xpEvent["amount"]?.GetValue<int>() ?? 0),
            });
    }

    /// <summary>Codes leave out I, O, 0 and 1, as the game's own room codes do.</summary>
    public static string RandomCode(int length)
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    private static async Task<JsonObject> ReadObject(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        string text = await reader.ReadToEndAsync();
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
    }

    private static string Text(JsonObject body, string name) => Store.Text(body[name]) ?? "";

    private static IResult Error(int status, string text, string field = "message") =>
        Results.Json(new JsonObject { [field] = text }, statusCode: status);
}

/// <summary>Users and the tokens issued to them.</summary>
public sealed class Accounts
{
    private readonly Dictionary<string, (string Id, string Password)> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _accessTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly object _gate = new();

    /// <summary>The new user's id, or null when the email is taken.</summary>
    public string? Register(string email, string password)
    {
        lock (_gate)
        {
            if (_users.ContainsKey(email)) return null;
            string id = Guid.NewGuid().ToString();
            _users[email] = (id, password);
            return id;
        }
    }

    public string? CheckPassword(string email, string password)
    {
        lock (_gate) return _users.TryGetValue(email.Trim(), out var user) && user.Password == password ? user.Id : null;
    }

    /// <summary>Trades a refresh token for its user; the token is spent.</summary>
    public string? Refresh(string refreshToken)
    {
        lock (_gate) return _refreshTokens.Remove(refreshToken, out var user) ? user : null;
    }

    public string? UserOf(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        lock (_gate) return _accessTokens.GetValueOrDefault(header["Bearer ".Length..]);
    }

    public JsonObject Session(string user)
    {
        lock (_gate)
        {
            // Tokens here are random hex strings with no expiry, unlike the hosted sign-in
            // service, which issues expiring signed tokens. An access token stays valid for as
            // long as this process runs.
            string access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            string refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _accessTokens[access] = user;
            _refreshTokens[refresh] = user;
            string email = _users.First(u => u.Value.Id == user).Key;
            return new JsonObject
            {
                ["access_token"] = access,
                ["token_type"] = "bearer",
                ["refresh_token"] = refresh,
                ["user"] = new JsonObject { ["id"] = user, ["email"] = email },
            };
        }
    }
}
