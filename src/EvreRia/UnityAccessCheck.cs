using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace EvreRia;

public enum UnityPhase
{
    Alpha,
    Beta
}

// =============================================================================
// The playtest gate.
//
// The site answers whether BRATEVIA Unity is open to everyone (beta) or still in
// alpha. Beta starts the channel directly; an alpha player goes through the
// alpha access key. The last answer is kept on this machine so a network miss
// can fall back on it.
// =============================================================================
internal static class UnityAccessCheck
{
    public enum StartPlan
    {
        /// <summary> Beta is open: start the beta channel. </summary>
        Beta,
        /// <summary> Alpha player: present the key form. </summary>
        AlphaKey,
        /// <summary> No usable answer: retry screen. </summary>
        CantReach
    }

    public const string Route = "/api/unity-access";
    public const string CacheFileName = "unity_phase.txt";
    public const string SiteHost = "launcher-site.example";

    /// <summary>Shown when the server can't be reached.</summary>
    public const string CantReachText =
        "Can't reach the BRATEVIA server (launcher-site.example). Check your internet/DNS (try DNS 1.1.1.1) and press retry.";

    /// <summary> The body of the answer. Unknown or missing → null. </summary>
    public static UnityPhase? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root must be an object with a string "phase". A null or numeric phase counts as
            // no answer.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("phase", out JsonElement phase)
                || phase.ValueKind != JsonValueKind.String)
                return null;
            // Trimmed and lower-cased, so " Beta " or "ALPHA" still count. Any other word gives
            // null rather than a guessed phase.
            return phase.GetString()?.Trim().ToLowerInvariant() switch
            {
                "beta" => UnityPhase.Beta,
                "alpha" => UnityPhase.Alpha,
                _ => null
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The site's answer. A site that doesn't know the route (404) defaults to
    /// alpha. Unreachable → null.
    /// </summary>
    public static async Task<UnityPhase?> FetchAsync(HttpClient http, string siteBaseUrl, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage resp = await http.GetAsync(siteBaseUrl.TrimEnd('/') + Route, ct);
            // A site without this route gets the restricted answer (alpha), not the retry screen.
            if (resp.StatusCode == HttpStatusCode.NotFound) return UnityPhase.Alpha;
            // Any other failing status is no answer, which lets Decide and Plan fall back on the
            // cached phase.
            if (!resp.IsSuccessStatusCode) return null;
            return Parse(await resp.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    /// <summary>Site answer first; a network miss falls back to the last answer this machine saw.</summary>
    public static UnityPhase? Decide(UnityPhase? fromSite, UnityPhase? cached) => fromSite ?? cached;

    /// <summary>
    /// The launcher's answer to "what does this player get". A site answer of
    /// beta starts beta, of alpha asks for the key. Without a site answer a
    /// cached beta starts beta, a cached alpha leads to the key only when a key
    /// is stored on this machine; everything else shows the retry screen.
    /// </summary>
    public static StartPlan Plan(UnityPhase? fromSite, UnityPhase? cached, bool hasStoredKey)
    {
        if (fromSite == UnityPhase.Beta) return StartPlan.Beta;
        if (fromSite == UnityPhase.Alpha) return StartPlan.AlphaKey;
        if (cached == UnityPhase.Beta) return StartPlan.Beta;
        // A cached alpha alone isn't enough offline. Without a stored key the player gets the
        // retry screen, not an empty key form.
        if (cached == UnityPhase.Alpha && hasStoredKey) return StartPlan.AlphaKey;
        return StartPlan.CantReach;
    }

    public static UnityPhase? LoadCached(string versionFolder)
    {
        try
        {
            var path = Path.Combine(versionFolder, CacheFileName);
            if (!File.Exists(path)) return null;
            // This only accepts the exact words Word writes. Anything else in the file counts as
            // no cache.
            return File.ReadAllText(path).Trim() switch { "beta" => UnityPhase.Beta, "alpha" => UnityPhase.Alpha, _ => null };
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void SaveCached(string versionFolder, UnityPhase phase)
    {
        try
        {
            Directory.CreateDirectory(versionFolder);
            // A failed save only loses the offline fallback for the next start.
            File.WriteAllText(Path.Combine(versionFolder, CacheFileName), Word(phase));
        }
        catch (IOException) { /* not worth a failed launch */ }
        catch (UnauthorizedAccessException) { }
    }

    public static string Word(UnityPhase phase) => phase == UnityPhase.Beta ? "beta" : "alpha";
    public static string Title(UnityPhase phase) => "BRATEVIA Unity (" + Word(phase) + ")";
}
