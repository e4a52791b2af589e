/*
 * Wraps the backend's REST and edge-function endpoints for friend lists, friend requests, game
 * invites and push-token registration, sharing one HttpClient and one set of JSON options. Each
 * public method first checks SupabaseAuth.IsAuthenticated, then builds its request through
 * BuildAuthRequest so it carries the apikey header and the current bearer token. JSON replies are
 * read into the private row classes and then turned into public records. Failures are absorbed
 * into null pairs, false, empty arrays or a silent return; only SendFriendRequestAsync passes back
 * error text. Friendships are directed rows in the friends table, and accepting a request adds the
 * mirrored row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WelneLia.Core.Auth;

namespace WelneLia.Core.Multiplayer;

/// <summary>Friends + game-invite Supabase calls.</summary>
public static class FriendsManager
{
    /// <summary>
    /// Static and shared by every call; each request sets its own headers, so nothing in this class
    /// changes the client's defaults.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Used when deserializing replies, where case-insensitive matching lets JSON names bind to the
    /// row properties regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Read once when the type initializes; the built-in default applies only when
    /// WELNELIA_BACKEND_URL is unset, and every endpoint path is appended to it.
    /// </summary>
    private static readonly string Url = Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL") ?? "https://example-project.supabase.example";
    /// <summary>
    /// Sent as the apikey header on every request, next to the user's bearer token.
    /// </summary>
    private const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

    /// <summary>
    /// The bearer token is read from SupabaseAuth.AccessToken each time a request is built, so a
    /// refreshed token is used from the next call on. A non-null body becomes UTF-8 JSON content.
    /// Extra headers such as Prefer go through TryAddWithoutValidation, which skips the format
    /// checks that Add would apply.
    /// </summary>
    private static HttpRequestMessage BuildAuthRequest(
        HttpMethod method, string url, string? body = null,
        (string Header, string Value)[]? extraHeaders = null)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SupabaseAuth.AccessToken);
        if (body != null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (extraHeaders != null)
            foreach (var (h, v) in extraHeaders)
                req.Headers.TryAddWithoutValidation(h, v);
        return req;
    }

    // ---- FindUserByCodeAsync ----------------------------------------------
    public static async Task<(string? UserId, string? Name)> FindUserByCodeAsync(string code)
    {
        if (!SupabaseAuth.IsAuthenticated) return (null, null);
        // Lookup is on the trimmed, upper-cased code, so " ab12 " and "AB12" find the same
        // profile.
        code = code.Trim().ToUpperInvariant();
        try
        {
            foreach (var col in new[] { "unique_code" })
            {
                // Filters profiles with an eq. match on the escaped code and asks only for id and
                // display_name.
                using var req = BuildAuthRequest(HttpMethod.Get,
                    $"{Url}/rest/v1/profiles?{col}=eq.{Uri.EscapeDataString(code)}&select=id,display_name");
                using var resp = await Http.SendAsync(req);
                // A refused request ends the single-column loop, so the method reports not found
                // instead of throwing.
                if (!resp.IsSuccessStatusCode) continue;

                var rows = JsonSerializer.Deserialize<ProfileRow[]>(
                    await resp.Content.ReadAsStringAsync(), Opts);
                var row = rows?.FirstOrDefault();
                // Only the first returned row counts; a row without an id is treated as no match,
                // and a missing display name becomes "Player".
                if (row?.Id != null) return (row.Id, row.DisplayName ?? "Player");
            }
            return (null, null);
        }
        catch { return (null, null); }
    }

    // ---- SendFriendRequestAsync -------------------------------------------
    public static async Task<(bool Success, string? Error)> SendFriendRequestAsync(string friendId)
    {
        if (!SupabaseAuth.IsAuthenticated) return (false, "Not signed in");
        try
        {
            // Creates one directed pending row from the current user to friendId; the reverse row
            // appears only when the other user accepts.
            var json = JsonSerializer.Serialize(new { user_id = SupabaseAuth.UserId, friend_id = friendId, status = "pending" });
            // return=minimal asks the server to send no row back, so success is judged by the
            // status code alone.
            using var req = BuildAuthRequest(HttpMethod.Post, $"{Url}/rest/v1/friends", json,
                new[] { ("Prefer", "return=minimal") });
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                // Uses the server's message or error field when the body has one, otherwise a
                // generic text.
                return (false, TryExtractError(body) ?? "Failed to send request");
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ---- AcceptFriendRequestAsync -----------------------------------------
    public static async Task<bool> AcceptFriendRequestAsync(string rowId, string friendId)
    {
        // rowId is the pending row that friendId created; the new row puts the current user in
        // user_id and friendId in friend_id.
        if (!SupabaseAuth.IsAuthenticated) return false;
        try
        {
            // Update original row to accepted
            var patchJson = JsonSerializer.Serialize(new { status = "accepted" });
            // The PATCH marks the request row accepted, and the POST adds the mirrored row for the
            // current user. The merge-duplicates preference turns that POST into an upsert, so a
            // retry does not fail on a conflict. A refused request of either kind returns false.
            using var patchReq = BuildAuthRequest(HttpMethod.Patch, $"{Url}/rest/v1/friends?id=eq.{rowId}", patchJson,
                new[] { ("Prefer", "return=minimal") });
            using var patchResp = await Http.SendAsync(patchReq);
            // The mirrored row is written only after the status change succeeds, so a failed PATCH
            // leaves nothing new in the table.
            if (!patchResp.IsSuccessStatusCode) return false;

            // Insert reverse row (upsert)
            var insertJson = JsonSerializer.Serialize(new { user_id = SupabaseAuth.UserId, friend_id = friendId, status = "accepted" });
            using var insertReq = BuildAuthRequest(HttpMethod.Post, $"{Url}/rest/v1/friends", insertJson,
                new[] { ("Prefer", "resolution=merge-duplicates,return=minimal") });
            using var insertResp = await Http.SendAsync(insertReq);
            return insertResp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ---- RemoveFriend -----------------------------------------------------
    public static async Task RemoveFriendAsync(string friendId)
    {
        if (!SupabaseAuth.IsAuthenticated) return;
        try
        {
            var me = SupabaseAuth.UserId;
            // One DELETE with an or filter of two and groups removes both directions, so a pending
            // request either way is removed too. The caller gets no result either way.
            using var req = BuildAuthRequest(HttpMethod.Delete,
                $"{Url}/rest/v1/friends?or=(and(user_id.eq.{me},friend_id.eq.{friendId}),and(user_id.eq.{friendId},friend_id.eq.{me}))");
            await Http.SendAsync(req);
        }
        catch { }
    }

    // ---- GetFriendsAsync --------------------------------------------------
    public static async Task<FriendEntry[]> GetFriendsAsync()
    {
        if (!SupabaseAuth.IsAuthenticated) return Array.Empty<FriendEntry>();
        try
        {
            var me  = SupabaseAuth.UserId;
            // Fetches every row where the current user is on either side. Both profiles are
            // embedded through the two foreign keys: requester is the user_id profile, target the
            // friend_id profile.
            var url = $"{Url}/rest/v1/friends?or=(user_id.eq.{me},friend_id.eq.{me})"
                    + "&select=id,user_id,friend_id,status,requester:profiles!friends_user_id_fkey(display_name,unique_code),target:profiles!friends_friend_id_fkey(display_name,unique_code)";
            using var req  = BuildAuthRequest(HttpMethod.Get, url);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return Array.Empty<FriendEntry>();

            var rows = JsonSerializer.Deserialize<FriendRow[]>(await resp.Content.ReadAsStringAsync(), Opts);
            if (rows == null) return Array.Empty<FriendEntry>();

            // Entries are keyed by the other user's id, so the two mirrored rows of a friendship
            // collapse into one. An accepted row replaces a pending one; otherwise the first row
            // seen stays. For example, if A's row to me is pending and my row to A is accepted,
            // the accepted one wins in either order.
            var dict = new Dictionary<string, FriendEntry>();
            foreach (var row in rows)
            {
                // A row whose friend_id is the current user is incoming, so the other person is
                // its user_id and their profile is requester; otherwise the other person is
                // friend_id with the target profile.
                bool   incoming  = row.FriendId == me;
                string otherId   = incoming ? (row.UserId ?? "") : (row.FriendId ?? "");
                var    profile   = incoming ? row.Requester : row.Target;
                var entry = new FriendEntry(
                    row.Id ?? "",
                    otherId,
                    profile?.DisplayName ?? "Player",
                    profile?.UniqueCode  ?? "",
                    row.Status ?? "pending",
                    incoming
                );
                // If we already have an accepted entry for this person, keep it
                if (!dict.TryGetValue(otherId, out var existing) || (existing.Status != "accepted" && entry.Status == "accepted"))
                    dict[otherId] = entry;
            }
            // Incoming requests sort first (0), accepted friends next (1), outgoing requests last
            // (2), and each group is ordered by name. The status test comes first, so an accepted
            // incoming row lands in group 1.
            return dict.Values.OrderBy(f => f.Status == "accepted" ? 1 : (f.Incoming ? 0 : 2))
                              .ThenBy(f => f.Name).ToArray();
        }
        catch { return Array.Empty<FriendEntry>(); }
    }

    // ---- SendInviteAsync --------------------------------------------------
    public static async Task<bool> SendInviteAsync(string sessionId, string toUserId,
        string fromPlayerName, string boardId, int maxPlayers)
    {
        if (!SupabaseAuth.IsAuthenticated) return false;
        try
        {
            // The invite row stores the sender's chosen display name, board and player limit, with
            // status pending.
            var json = JsonSerializer.Serialize(new
            {
                session_id       = sessionId,
                from_user_id     = SupabaseAuth.UserId,
                to_user_id       = toUserId,
                from_player_name = fromPlayerName,
                board_id         = boardId,
                max_players      = maxPlayers,
                status           = "pending"
            });
            using var invReq = BuildAuthRequest(HttpMethod.Post, $"{Url}/rest/v1/game_invites",
                json, new[] { ("Prefer", "return=minimal") });
            // A refused invite insert returns false, and no push notification is sent for it.
            using var invResp = await Http.SendAsync(invReq);
            if (!invResp.IsSuccessStatusCode) return false;

            // Push via edge function
            var pushJson = JsonSerializer.Serialize(new
            {
                user_id = toUserId,
                title   = $"{fromPlayerName} wants to race!",
                body    = $"Tap to join — up to {maxPlayers} players",
                data    = new { session_id = sessionId }
            });
            // Asks the send-push-notification edge function to notify the invitee, with session_id
            // in the data payload.
            using var pushReq = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/functions/v1/send-push-notification", pushJson);
            using var pushResp = await Http.SendAsync(pushReq);
            // The push result is only logged; once the invite row exists the method returns true
            // whatever the push status.
            PlatformBridge.Log($"send-push-notification {(int)pushResp.StatusCode}: {await pushResp.Content.ReadAsStringAsync()}");
            return true;
        }
        catch { return false; }
    }

    // ---- GetPendingInvitesAsync -------------------------------------------
    public static async Task<GameInvite[]> GetPendingInvitesAsync()
    {
        if (!SupabaseAuth.IsAuthenticated) return Array.Empty<GameInvite>();
        try
        {
            // Asks for at most one invite, the oldest pending one addressed to the current user
            // (created_at ascending, limit=1), so the array holds zero or one entry.
            var url  = $"{Url}/rest/v1/game_invites?to_user_id=eq.{SupabaseAuth.UserId}&status=eq.pending&select=id,session_id,from_player_name,board_id,max_players&order=created_at.asc&limit=1";
            using var req  = BuildAuthRequest(HttpMethod.Get, url);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return Array.Empty<GameInvite>();

            var rows = JsonSerializer.Deserialize<InviteRow[]>(await resp.Content.ReadAsStringAsync(), Opts);
            if (rows == null) return Array.Empty<GameInvite>();
            // Missing text fields become empty strings, or "Player" for the sender name.
            return rows.Select(r => new GameInvite(r.Id ?? "", r.SessionId ?? "", r.FromPlayerName ?? "Player", r.BoardId ?? "", r.MaxPlayers))
                       .ToArray();
        }
        catch { return Array.Empty<GameInvite>(); }
    }

    // ---- RespondToInviteAsync ---------------------------------------------
    public static async Task RespondToInviteAsync(string inviteId, string status)
    {
        if (!SupabaseAuth.IsAuthenticated) return;
        try
        {
            // Serializes to a single status property holding the caller's text unchanged; the row
            // is chosen by its id.
            var json = JsonSerializer.Serialize(new { status });
            using var req = BuildAuthRequest(HttpMethod.Patch,
                $"{Url}/rest/v1/game_invites?id=eq.{inviteId}", json,
                new[] { ("Prefer", "return=minimal") });
            await Http.SendAsync(req);
        }
        catch { }
    }

    // ---- RegisterPushTokenAsync ------------------------------------------
    public static async Task RegisterPushTokenAsync(string token, string platform)
    {
        // A blank or whitespace token returns before any request is sent.
        if (!SupabaseAuth.IsAuthenticated || string.IsNullOrWhiteSpace(token)) return;
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                user_id    = SupabaseAuth.UserId,
                platform,
                token,
                updated_at = System.DateTime.UtcNow
            });
            // merge-duplicates makes the POST an upsert, so sending a row that conflicts with an
            // existing one updates it, including updated_at as the current UTC time. The outcome
            // and any exception message go only to the log.
            using var req = BuildAuthRequest(HttpMethod.Post, $"{Url}/rest/v1/push_tokens", json,
                new[] { ("Prefer", "resolution=merge-duplicates,return=minimal") });
            using var resp = await Http.SendAsync(req);
            PlatformBridge.Log(resp.IsSuccessStatusCode
                ? "push_tokens upsert ok"
                : $"push_tokens upsert failed {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync()}");
        }
        catch (System.Exception ex) { PlatformBridge.Log($"push_tokens upsert threw: {ex.Message}"); }
    }

    // ---- Helpers ----------------------------------------------------------
    private static string? TryExtractError(string json)
    {
        // Returns the message property if the body has one, else error, else null. A body that is
        // not JSON, whose root is not an object, or whose value is not a string also yields null.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("message", out var m)) return m.GetString();
            if (doc.RootElement.TryGetProperty("error",  out var e)) return e.GetString();
        }
        catch { }
        return null;
    }

    // ---- Row shapes -------------------------------------------------------
    private sealed class ProfileRow
    {
        [JsonPropertyName("id")]           public string? Id           { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName  { get; set; }
    }

    /// <summary>
    /// One friends row together with the requester and target profiles that the select aliases in
    /// GetFriendsAsync embed.
    /// </summary>
    private sealed class FriendRow
    {
        [JsonPropertyName("id")]         public string?       Id        { get; set; }
        [JsonPropertyName("user_id")]    public string?       UserId    { get; set; }
        [JsonPropertyName("friend_id")]  public string?       FriendId  { get; set; }
        [JsonPropertyName("status")]     public string?       Status    { get; set; }
        [JsonPropertyName("requester")]  public FriendProfile? Requester { get; set; }
        [JsonPropertyName("target")]     public FriendProfile? Target    { get; set; }
    }

    private sealed class FriendProfile
    {
        [JsonPropertyName("display_name")] public string? DisplayName  { get; set; }
        [JsonPropertyName("unique_code")]  public string? UniqueCode   { get; set; }
    }

    private sealed class InviteRow
    {
        [JsonPropertyName("id")]               public string? Id             { get; set; }
        [JsonPropertyName("session_id")]       public string? SessionId      { get; set; }
        [JsonPropertyName("from_player_name")] public string? FromPlayerName { get; set; }
        [JsonPropertyName("board_id")]         public string? BoardId        { get; set; }
        /// <summary>
        /// Stays 2 when the reply omits max_players.
        /// </summary>
        [JsonPropertyName("max_players")]      public int     MaxPlayers     { get; set; } = 2;
    }
}

/// <summary>
/// InviteId is the game_invites row id that RespondToInviteAsync filters on.
/// </summary>
public sealed record GameInvite(string InviteId, string SessionId, string FromPlayerName,
    string BoardId, int MaxPlayers);
