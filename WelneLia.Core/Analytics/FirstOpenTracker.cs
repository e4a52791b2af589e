using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelneLia.Core.Analytics;

/// <summary>
/// Fires a one-time "first open" heartbeat to the server on the very
/// first launch of the game on this machine. Subsequent launches are
/// skipped via a marker file in LocalAppData.
///
/// Best-effort only — any error is swallowed so a network or storage
/// hiccup never blocks the game from starting.
/// </summary>
public static class FirstOpenTracker
{
    /// <summary>
    /// One shared client for the process, reused across calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// The marker lives per user and machine, so a new user account or deleted folder counts as a
    /// first open again.
    /// </summary>
    private static readonly string FlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LASTimesTableGame",
        "firstopen.json");

    public static async Task TryRecordFirstOpenAsync(string platform)
    {
        try
        {
            // Only the file's presence is checked, not its contents.
            if (File.Exists(FlagPath)) return;

            // Serializes to an object with a single "platform" property holding the given string.
            var body = JsonSerializer.Serialize(new { platform });
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL") ?? "https://backend.example"}/functions/v1/record-game-first-open");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("apikey", "YOUR_API_KEY");

            // Any response status is accepted; only a thrown exception skips writing the marker,
            // so a failed connection retries next launch.
            await Http.SendAsync(req);

            // Write the flag regardless of the response code — we don't
            // want to retry forever and don't need a confirmation.
            Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!);
            File.WriteAllText(FlagPath, "{\"recorded\":true}");
        }
        catch
        {
            // Swallow — analytics never blocks gameplay.
        }
    }
}
