/*
 * Handles sign-in, registration and session restore against a Supabase backend, then uses the
 * signed-in session for profile, purchase, family-code and cloud-progress calls. All state is
 * static: the tokens, user id and email are set only through ApplySession, which also writes the
 * refresh token to a local file so TryAutoLoginAsync can rebuild the session on a later start.
 * Every call made after sign-in goes through BuildAuthRequest, which adds the current access token
 * as a bearer header. Those calls first check IsAuthenticated, so one of the sign-in paths must
 * succeed before any of them does network work. Failures are turned into a false, null, empty or
 * error-message result rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WelneLia.Core.Auth;

/// <summary>
/// Result of a sign-in or registration; Error holds the server's message or a local fallback text
/// when Success is false.
/// </summary>
public sealed record AuthResult(bool Success, string? Error = null);
/// <summary>
/// One family code as shown to its owner; Redeemed is derived from whether the row has a
/// redeemed_by value.
/// </summary>
public sealed record FamilyCodeInfo(string Code, bool Redeemed, bool Revoked);

public static class SupabaseAuth
{
    /// <summary>
    /// Read once when the class is first used, so changing the environment variable later has no
    /// effect in a running process.
    /// </summary>
    internal static readonly string Url = Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL") ?? "https://game-backend.example";
    /// <summary>
    /// Sent as the apikey header on every request, including the ones that also carry a bearer
    /// token.
    /// </summary>
    internal const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

    /// <summary>
    /// A single shared client for the whole process; requests are built fresh per call and disposed
    /// by the caller.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// The file holds only the refresh token, email and user id; the access token is never written,
    /// so each new start must go through TryAutoLoginAsync to get one.
    /// </summary>
    private static readonly string AuthJsonPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalbeNo", "auth.json");

    public static string? AccessToken  { get; private set; }
    public static string? RefreshToken { get; private set; }
    public static string? UserId       { get; private set; }
    public static string? UserEmail    { get; private set; }
    /// <summary>
    /// Signed-in state depends only on the access token; UserId may still be an empty string if the
    /// server returned no user.
    /// </summary>
    public static bool IsAuthenticated => AccessToken != null;
    /// <summary>
    /// Only updated by a successful GetAccessLevelAsync, so it keeps its last value when a later
    /// lookup fails, and SignOut resets it.
    /// </summary>
    public static AccessLevel CachedAccessLevel { get; private set; } = AccessLevel.None;
    public static string? FriendCode { get; private set; }
    public static string? AgentId    { get; private set; }

    // ── Auto-login ─────────────────────────────────────────────────────────

    public static async Task<bool> TryAutoLoginAsync()
    {
        // Any exception, such as an unreadable file or malformed JSON, returns false but leaves
        // the stored file in place.
        try
        {
            if (!File.Exists(AuthJsonPath)) return false;
            var json   = File.ReadAllText(AuthJsonPath);
            var stored = JsonSerializer.Deserialize<StoredAuth>(json, Opts);
            // The file is written without the shared options, so its keys are PascalCase; the
            // case-insensitive Opts still match them here.
            if (stored?.RefreshToken == null) return false;

            var body = JsonSerializer.Serialize(new { refresh_token = stored.RefreshToken });
            using var req = BuildRequest(HttpMethod.Post,
                $"{Url}/auth/v1/token?grant_type=refresh_token", body);
            using var resp = await Http.SendAsync(req);
            // A rejected refresh token deletes the stored file so the next start does not retry
            // it.
            if (!resp.IsSuccessStatusCode) { ClearStoredAuth(); return false; }

            var session = JsonSerializer.Deserialize<SupabaseSession>(
                await resp.Content.ReadAsStringAsync(), Opts);
            if (session?.AccessToken == null) { ClearStoredAuth(); return false; }

            // The stored email wins over the one in the response, and ApplySession rewrites the
            // file with the new refresh token the server returns.
            ApplySession(session, stored.Email);
            return true;
        }
        catch { return false; }
    }

    // ── Login ──────────────────────────────────────────────────────────────

    public static async Task<AuthResult> SignInAsync(string email, string password)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { email, password });
            using var req = BuildRequest(HttpMethod.Post,
                $"{Url}/auth/v1/token?grant_type=password", body);
            using var resp = await Http.SendAsync(req);
            // The body is read before the status check so a failed response can still yield its
            // error text.
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // For example, a body of {"error_description":"Invalid login credentials"} returns
                // that text; a body with none of the known keys falls back to "Sign-in failed".
                var err = TryExtractError(text);
                return new AuthResult(false, err ?? "Sign-in failed");
            }

            var session = JsonSerializer.Deserialize<SupabaseSession>(text, Opts);
            if (session?.AccessToken == null)
                return new AuthResult(false, "No session returned");

            ApplySession(session, email);
            return new AuthResult(true);
        }
        catch (Exception ex)
        {
            // Network and parse exceptions surface as their message instead of propagating to the
            // caller.
            return new AuthResult(false, ex.Message);
        }
    }

    // ── Register (via game-register Edge Function) ─────────────────────────

    public static async Task<AuthResult> RegisterAsync(string displayName, string email, string password, string? agentCode = null)
    {
        try
        {
            // Serialized with default options, so a blank or whitespace agent code is sent as an
            // explicit JSON null, and a filled one has surrounding spaces trimmed.
            var body = JsonSerializer.Serialize(new
            {
                email,
                password,
                display_name = displayName,
                agent_code = string.IsNullOrWhiteSpace(agentCode) ? null : agentCode.Trim()
            });
            using var req = BuildRequest(HttpMethod.Post,
                $"{Url}/functions/v1/game-register", body);
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var err = TryExtractError(text);
                // This one server error code is replaced by a readable message; every other error
                // text is passed through unchanged.
                if (err == "invalid_agent_code")
                    return new AuthResult(false, "That agent code wasn't found - check it or leave it blank.");
                return new AuthResult(false, err ?? "Registration failed");
            }

            var result = JsonSerializer.Deserialize<RegisterResult>(text, Opts);
            if (result?.AccessToken == null)
                return new AuthResult(false, "Registration succeeded but no session");

            // Use the session returned by register to log in properly
            var session = new SupabaseSession
            {
                AccessToken  = result.AccessToken,
                RefreshToken = result.RefreshToken,
                User         = new SupabaseUser { Id = result.UserId ?? "", Email = email }
            };
            // Registration signs the user in directly, with no separate password grant; a missing
            // user id becomes an empty string.
            ApplySession(session, email);
            return new AuthResult(true);
        }
        catch (Exception ex)
        {
            return new AuthResult(false, ex.Message);
        }
    }

    // ── Get access level ───────────────────────────────────────────────────

    public static async Task<AccessLevel> GetAccessLevelAsync()
    {
        // Returns None without touching the cached values when nobody is signed in.
        if (!IsAuthenticated) return AccessLevel.None;
        try
        {
            using var req = BuildAuthRequest(HttpMethod.Get,
                $"{Url}/rest/v1/profiles?id=eq.{UserId}&select=tier,has_math_game_access,unique_code,agent_id");
            using var resp = await Http.SendAsync(req);
            // Non-success, an empty row set or an exception all return None but leave
            // CachedAccessLevel, FriendCode and AgentId as they were.
            if (!resp.IsSuccessStatusCode) return AccessLevel.None;

            var rows = JsonSerializer.Deserialize<ProfileRow[]>(
                await resp.Content.ReadAsStringAsync(), Opts);
            var profile = rows?.FirstOrDefault();
            if (profile == null) return AccessLevel.None;

            // Platinum tier takes precedence over the access flag; tier "gold" with
            // has_math_game_access true gives MathGameSubscriber, while a null flag gives None.
            var level = profile.Tier == "platinum"
                ? AccessLevel.Platinum
                : profile.HasMathGameAccess == true
                    ? AccessLevel.MathGameSubscriber
                    : AccessLevel.None;

            // The cache, friend code and agent id are only replaced together, after a profile row
            // was found.
            CachedAccessLevel = level;
            FriendCode        = profile.UniqueCode;
            AgentId           = profile.AgentId;
            return level;
        }
        catch { return AccessLevel.None; }
    }

    // ── Create checkout session URL (1:1 – Stripe Checkout) ─────────────────

    public static async Task<string?> GetCheckoutUrlAsync(string interval)
    {
        if (!IsAuthenticated) return null;
        try
        {
            // The interval string is forwarded as given; its accepted values are decided by the
            // server function.
            var body = JsonSerializer.Serialize(new { interval });
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/functions/v1/math-game-checkout", body);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var r = JsonSerializer.Deserialize<UrlResult>(await resp.Content.ReadAsStringAsync(), Opts);
            // Returns the "url" field of the response, or null when it is missing.
            return r?.CheckoutUrl;
        }
        catch { return null; }
    }

    // ── Create checkout session URL (Family pack – Stripe Checkout) ────────

    public static async Task<string?> GetFamilyCheckoutUrlAsync(int kids, string interval = "year")
    {
        if (!IsAuthenticated) return null;
        try
        {
            // Sends the number of children together with the interval, which defaults to "year".
            var body = JsonSerializer.Serialize(new { kids, interval });
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/functions/v1/math-game-family-checkout", body);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var r = JsonSerializer.Deserialize<UrlResult>(await resp.Content.ReadAsStringAsync(), Opts);
            return r?.CheckoutUrl;
        }
        catch { return null; }
    }

    // ── Redeem family code ──────────────────────────────────────────────────

    public static async Task<(bool Ok, string? Error)> RedeemFamilyCodeAsync(string code)
    {
        if (!IsAuthenticated) return (false, "Not signed in");
        try
        {
            var body = JsonSerializer.Serialize(new { code });
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/functions/v1/math-game-redeem-code", body);
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var err = TryExtractError(text);
                // The server's error text is preferred; the fixed message is used only when none
                // can be extracted.
                return (false, err ?? "That code didn't work.");
            }
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ── Family codes list (for parent dashboard) ────────────────────────────

    public static async Task<FamilyCodeInfo[]> GetFamilyCodesAsync()
    {
        if (!IsAuthenticated) return Array.Empty<FamilyCodeInfo>();
        try
        {
            using var req = BuildAuthRequest(HttpMethod.Get,
                $"{Url}/rest/v1/math_game_family_codes?owner_id=eq.{UserId}&select=code,redeemed_by,revoked&order=created_at");
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return Array.Empty<FamilyCodeInfo>();
            var rows = JsonSerializer.Deserialize<FamilyCodeRow[]>(
                await resp.Content.ReadAsStringAsync(), Opts) ?? Array.Empty<FamilyCodeRow>();
            // A null code becomes an empty string, and a code counts as redeemed whenever
            // redeemed_by holds any value.
            return rows.Select(r => new FamilyCodeInfo(r.Code ?? "", r.RedeemedBy != null, r.Revoked)).ToArray();
        }
        catch { return Array.Empty<FamilyCodeInfo>(); }
    }

    // ── Customer portal URL (manage / cancel subscription) ─────────────────

    public static async Task<string?> GetPortalUrlAsync()
    {
        if (!IsAuthenticated) return null;
        try
        {
            // The function is sent an empty JSON object; the user is identified by the bearer
            // token alone.
            var body = "{}";
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/functions/v1/stripe-portal", body);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var r = JsonSerializer.Deserialize<UrlResult>(await resp.Content.ReadAsStringAsync(), Opts);
            // PortalUrl reads the same "url" field as checkout responses.
            return r?.PortalUrl;
        }
        catch { return null; }
    }

    /// <summary>
    /// Tries the platform delegate first; if it is unset or throws, the shell opens the URL, and a
    /// shell failure is silently dropped.
    /// </summary>
    public static void OpenInBrowser(string url)
    {
        if (PlatformBridge.OpenUrl is { } bridge)
        {
            try { bridge(url); return; }
            catch { /* fall through */ }
        }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    /// <summary>Opens the URL through the platform's external opener, falling back to the shell.</summary>
    public static void OpenExternally(string url)
    {
        // Same fallback as OpenInBrowser, but through the separate external-opener delegate.
        if (PlatformBridge.OpenUrlExternally is { } bridge)
        {
            try { bridge(url); return; }
            catch { /* fall through */ }
        }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    // ── Sign out ───────────────────────────────────────────────────────────

    public static void SignOut()
    {
        // Only local state and the stored file are cleared; no request is sent to the server.
        UserEmail    = null;
        UserId       = null;
        RefreshToken = null;
        AccessToken  = null;
        CachedAccessLevel = AccessLevel.None;
        FriendCode   = null;
        AgentId      = null;
        ClearStoredAuth();
    }

    // ── Cloud progress sync ────────────────────────────────────────────────

    /// <summary>Push the current local snapshot up to Supabase (upsert).</summary>
    public static async Task<bool> SaveProgressAsync(ProgressSnapshot snap)
    {
        // Returns false when signed out; otherwise the result is whether the server accepted the
        // write.
        if (!IsAuthenticated) return false;
        try
        {
            // The caller's snapshot is modified in place, so it keeps this user id and timestamp
            // after the call.
            snap.UserId    = UserId!;
            snap.UpdatedAt = DateTime.UtcNow;

            // Opts drops null properties, so unset fields are left out of the upserted row.
            var json = JsonSerializer.Serialize(snap, Opts);
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/rest/v1/game_progress",
                json, [("Prefer", "resolution=merge-duplicates,return=minimal")]);
            using var resp = await Http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Append an XP ledger entry; failures are ignored.</summary>
    public static async Task AwardXpAsync(int amount, string category)
    {
        // Zero or negative amounts are dropped before any request is made.
        if (!IsAuthenticated || amount <= 0) return;
        try
        {
            // Append ledger
            var body = JsonSerializer.Serialize(new { player_id = UserId, user_id = UserId, amount, category });
            using var req = BuildAuthRequest(HttpMethod.Post,
                $"{Url}/rest/v1/xp_events", body,
                [("Prefer", "return=minimal")]);
            // The response status is not checked, so a rejected entry is lost just like an
            // exception.
            await Http.SendAsync(req);
        }
        catch { }
    }

    /// <summary>Load this user's progress from the cloud. Returns null if not found.</summary>
    public static async Task<ProgressSnapshot?> LoadProgressAsync()
    {
        if (!IsAuthenticated) return null;
        try
        {
            using var req = BuildAuthRequest(HttpMethod.Get,
                $"{Url}/rest/v1/game_progress?user_id=eq.{UserId}");
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var rows = JsonSerializer.Deserialize<ProgressSnapshot[]>(
                await resp.Content.ReadAsStringAsync(), Opts);
            // Null here means no progress row yet; the profile lookup below may still create a
            // snapshot.
            var snap = rows?.FirstOrDefault();
            // Also pull authoritative XP from the profile's xp_total
            using var profReq = BuildAuthRequest(HttpMethod.Get,
                $"{Url}/rest/v1/profiles?id=eq.{UserId}&select=xp_total");
            using var profResp = await Http.SendAsync(profReq);
            if (profResp.IsSuccessStatusCode)
            {
                var profs = JsonSerializer.Deserialize<XpTotalRow[]>(
                    await profResp.Content.ReadAsStringAsync(), Opts);
                // A missing profile row counts as 0 XP and overwrites the snapshot's TotalXp.
                int serverXp = profs?.FirstOrDefault()?.XpTotal ?? 0;
                // With no saved progress but a readable profile, a fresh snapshot holding only the
                // server XP is returned; if the profile request fails, the snapshot keeps its own
                // TotalXp.
                if (snap != null) snap.TotalXp = serverXp;
                else snap = new ProgressSnapshot { TotalXp = serverXp };
            }
            return snap;
        }
        catch { return null; }
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    private static HttpRequestMessage BuildRequest(HttpMethod method, string url,
                                                    string? body = null,
                                                    (string, string)[]? extraHeaders = null)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Add("apikey", AnonKey);
        if (body != null)
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        if (extraHeaders != null)
            foreach (var (k, v) in extraHeaders)
                req.Headers.TryAddWithoutValidation(k, v);
        return req;
    }

    private static HttpRequestMessage BuildAuthRequest(HttpMethod method, string url,
                                                        string? body = null,
                                                        (string, string)[]? extraHeaders = null)
    {
        var req = BuildRequest(method, url, body, extraHeaders);
        // Reads AccessToken at build time, so callers check IsAuthenticated first to avoid a
        // header with no token.
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        return req;
    }

    private static void ApplySession(SupabaseSession session, string? email)
    {
        AccessToken  = session.AccessToken;
        RefreshToken = session.RefreshToken;
        // A session without a user leaves UserId as an empty string, not null.
        UserId       = session.User?.Id ?? "";
        // The explicit email argument wins; the server's copy is used only when it is null.
        UserEmail    = email ?? session.User?.Email ?? "";
        PersistAuth();
    }

    private static void PersistAuth()
    {
        try
        {
            // Creates the application folder on first save; write failures are ignored, so
            // auto-login on the next start just fails.
            Directory.CreateDirectory(Path.GetDirectoryName(AuthJsonPath)!);
            var json = JsonSerializer.Serialize(new StoredAuth
            {
                RefreshToken = RefreshToken,
                Email        = UserEmail,
                UserId       = UserId
            });
            File.WriteAllText(AuthJsonPath, json);
        }
        catch { /* best effort */ }
    }

    private static void ClearStoredAuth()
    {
        // Missing files and delete errors are both ignored.
        try { if (File.Exists(AuthJsonPath)) File.Delete(AuthJsonPath); }
        catch { }
    }

    /// <summary>
    /// Looks for error_description, then message, then error, returning the first match; a non-JSON
    /// body or a non-string value makes it return null.
    /// </summary>
    private static string? TryExtractError(string json)
    {
        try
        {
            using var doc  = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error_description", out var e)) return e.GetString();
            if (doc.RootElement.TryGetProperty("message", out var m))           return m.GetString();
            if (doc.RootElement.TryGetProperty("error", out var err))           return err.GetString();
        }
        catch { }
        return null;
    }

    // ── DTOs ───────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class SupabaseSession
    {
        [JsonPropertyName("access_token")]  public string? AccessToken  { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("user")]          public SupabaseUser? User   { get; set; }
    }

    private sealed class SupabaseUser
    {
        [JsonPropertyName("id")]    public string Id    { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
    }

    private sealed class RegisterResult
    {
        [JsonPropertyName("access_token")]  public string? AccessToken  { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("user_id")]       public string? UserId       { get; set; }
    }

    private sealed class ProfileRow
    {
        [JsonPropertyName("tier")]                public string? Tier                   { get; set; }
        [JsonPropertyName("has_math_game_access")] public bool?  HasMathGameAccess      { get; set; }
        [JsonPropertyName("unique_code")]          public string? UniqueCode            { get; set; }
        [JsonPropertyName("agent_id")]             public string? AgentId               { get; set; }
    }

    private sealed class FamilyCodeRow
    {
        [JsonPropertyName("code")]        public string? Code        { get; set; }
        [JsonPropertyName("redeemed_by")] public string? RedeemedBy  { get; set; }
        [JsonPropertyName("revoked")]     public bool    Revoked     { get; set; }
    }

    private sealed class XpTotalRow
    {
        [JsonPropertyName("xp_total")] public int XpTotal { get; set; }
    }

    private sealed class UrlResult
    {
        [JsonPropertyName("url")]        public string? CheckoutUrl { get; set; }
        /// <summary>
        /// Ignored during (de)serialization; it only aliases CheckoutUrl so portal responses read
        /// naturally.
        /// </summary>
        [JsonIgnore]                     public string? PortalUrl   => CheckoutUrl;
    }

    /// <summary>
    /// Serialized without the shared options, so its property names are written as declared.
    /// </summary>
    private sealed class StoredAuth
    {
        public string? RefreshToken { get; set; }
        public string? Email        { get; set; }
        public string? UserId       { get; set; }
    }
}
