/*
 * Checks one shared JSON manifest for a newer release of an edition. Due says whether a check is
 * needed, LatestAsync downloads the manifest and hands it to Parse, which reads the entry under
 * the edition's key, and IsNewer compares the found version with the running one.
 */
using System.Net.Http;
using System.Text.Json;

namespace Diktat;

/// Asks the update manifest whether a newer build is out. One static manifest
/// holds both editions.
static class UpdateCheck
{
    public const string Url = "https://updates.example/update.json";
    public const string LiteKey = "privoscribe";
    public const string AiKey = "privoscribe-ai";

    static readonly TimeSpan Interval = TimeSpan.FromHours(20);

    /// <summary>
    /// True when no check is recorded or over 20 hours have passed; lastCheck is read as UTC, since
    /// it is subtracted from UtcNow.
    /// </summary>
    public static bool Due(DateTime? lastCheck) =>
        lastCheck is null || DateTime.UtcNow - lastCheck.Value > Interval;

    /// The latest version and download page, or null when the network or the
    /// manifest says nothing (offline, manifest missing) - up to date is
    /// indistinguishable from unreachable.
    public static async Task<(string Version, string Page)?> LatestAsync(string key, string current, CancellationToken ct)
    {
        try
        {
            // A timeout after 10 seconds surfaces as TaskCanceledException and ends in the null
            // result below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("Privoscribe", current));
            return Parse(await http.GetStringAsync(Url, ct), key);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Log.Info("update check: " + e.Message);
            return null;
        }
    }

    internal static (string Version, string Page)? Parse(string json, string key)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Object)
            return null;
        var version = e.TryGetProperty("version", out var v) ? v.GetString() : null;
        var page = e.TryGetProperty("page", out var p) && p.GetString() is { Length: > 0 } s ? s : "https://updates.example";
        return version is not null && Version.TryParse(version, out _) &&
            page.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? (version, page) : null;
    }

    /// <summary>
    /// Compares numerically, so "1.10" is newer than "1.9", where a string comparison would say
    /// otherwise.
    /// </summary>
    public static bool IsNewer(string? latest, string current) =>
        latest is not null && Version.TryParse(latest, out var a) && Version.TryParse(current, out var b) && a > b;

    public static void OpenPage(string page) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true });
}
