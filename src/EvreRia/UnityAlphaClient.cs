using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BRATEVIA.Manifest;

namespace EvreRia;

/// <summary>A verified channel manifest together with the base it was fetched from.</summary>
internal sealed class ChannelSource
{
    public ChannelManifest Manifest { get; }
    public string BaseUrl { get; }

    public ChannelSource(ChannelManifest m, string baseUrl)
    {
        Manifest = m;
        BaseUrl = baseUrl;
    }

    public string ChunkUrl(ChunkRef c) => BaseUrl + Manifest.ChunkUrl(c);
}

/// <summary>
/// The alpha channel client. For the key check, Refused means the server
/// declined the key (400, 403, or an answer without "ok"); Unreachable means
/// the site couldn't be asked (timeout, DNS, proxy) and never blames the key.
/// </summary>
internal static class UnityAlphaClient
{
    public const string Channel = "unity";
    public const string InstallFolderName = "BRATEVIAUnity";
    /// <summary>
    /// A key is well formed only at exactly this length and only with ASCII letters, digits, '-'
    /// and '_'.
    /// </summary>
    public const int KeyLength = 43;

    // ---- install location and the stored key (DPAPI) ----
    private static string KeyPath(string versionFolder) => Path.Combine(versionFolder, "unity_alpha.key");
    private static string SequencePath(string versionFolder) => Path.Combine(versionFolder, "unity_sequence.txt");

    public static string InstallRoot(string gameRoot) => Path.Combine(gameRoot, InstallFolderName);

    public static bool IsWellFormedKey(string k) =>
        k != null && k.Length == KeyLength && k.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    public static string? LoadKey(string versionFolder)
    {
        try
        {
            var path = KeyPath(versionFolder);
            if (!File.Exists(path)) return null;
            // A file that won't decrypt for this user, or decrypts to a malformed key, ends up as
            // null through the catch or the shape check. It behaves like no stored key.
            var key = Encoding.ASCII.GetString(Dpapi.Unprotect(File.ReadAllBytes(path)));
            return IsWellFormedKey(key) ? key : null;
        }
        catch (Exception) { return null; } // unreadable store → treated as no key
    }

    public static void SaveKey(string versionFolder, string key)
    {
        Directory.CreateDirectory(versionFolder);
        // The key is encrypted for the current Windows user, so another account reading this file
        // gets null from LoadKey.
        File.WriteAllBytes(KeyPath(versionFolder), Dpapi.Protect(Encoding.ASCII.GetBytes(key)));
    }

    public static void ForgetKey(string versionFolder)
    {
        try { File.Delete(KeyPath(versionFolder)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // ---- the site's verdict ----
    public enum KeyCheck { Ok, Refused, Unreachable }

    public static async Task<(KeyCheck check, string? username)> CheckKeyAsync(string siteBaseUrl, string key, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(new { key }), Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await ManifestClient.Http.PostAsync(siteBaseUrl.TrimEnd('/') + "/api/unity-alpha/check", content, ct);
            // Only these statuses are a verdict on the key. Other failing statuses count as
            // Unreachable, so an outage never tells the player the key is wrong.
            if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
                return (KeyCheck.Refused, null);
            if (!resp.IsSuccessStatusCode)
                return (KeyCheck.Unreachable, null);
            // A body that isn't JSON is treated as Unreachable, not Refused.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // "ok" must be JSON true. "true" as a string or 1 is refused.
            bool ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            string? username = doc.RootElement.TryGetProperty("username", out var nameEl) ? nameEl.GetString() : null;
            return (ok ? KeyCheck.Ok : KeyCheck.Refused, username);
        }
        catch (HttpRequestException) { return (KeyCheck.Unreachable, null); }
        catch (TaskCanceledException) { return (KeyCheck.Unreachable, null); }
        catch (JsonException) { return (KeyCheck.Unreachable, null); }
    }

    // ---- the published channel ----
    public static long AcceptedSequence(string versionFolder) =>
        long.TryParse(File.Exists(SequencePath(versionFolder)) ? File.ReadAllText(SequencePath(versionFolder)).Trim() : "", out long seq)
            ? seq
            : 0;

    /// <summary>
    /// AcceptedSequence reads this back. A missing or unparsable file reads as 0, which accepts any
    /// sequence.
    /// </summary>
    public static void SetAcceptedSequence(string versionFolder, long seq) =>
        File.WriteAllText(SequencePath(versionFolder), seq.ToString());

    /// <summary>
    /// The signed manifest from the first base that delivers a valid one. A
    /// failed signature or a sequence older than the accepted one moves on to
    /// the next base and is reported if no base succeeds; null when no base
    /// could be reached at all.
    /// </summary>
    public static async Task<ChannelSource?> FetchManifestAsync(long acceptedSequence)
    {
        // This holds the last verification failure. If every base only fails on the network it
        // stays null and the method returns null. If some base answered with something invalid,
        // the method throws.
        string? invalid = null;
        foreach (var root in ManifestClient.Bases)
        {
            var baseUrl = root + Channel + "/";
            try
            {
                // One 30 s budget covers both the manifest and its signature from the same base.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                byte[] manifestBytes = await ManifestClient.Http.GetByteArrayAsync(baseUrl + "manifest.json", cts.Token);
                string signature = await ManifestClient.Http.GetStringAsync(baseUrl + "manifest.sig", cts.Token);
                var manifest = ChannelManifest.LoadVerified(manifestBytes, signature, ManifestClient.PublicKeyPem, Channel);
                // An older manifest still carries a valid signature, so the sequence check is what
                // refuses it. An equal sequence is accepted.
                if (manifest.Sequence < acceptedSequence)
                    throw new InvalidDataException($"manifest sequence {manifest.Sequence} is older than the last accepted one ({acceptedSequence})");
                return new ChannelSource(manifest, baseUrl);
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (System.Security.Cryptography.CryptographicException e) { invalid = e.Message; }
            catch (InvalidDataException e) { invalid = e.Message; }
        }
        if (invalid != null)
            throw new InvalidDataException("The BRATEVIA Unity manifest could not be verified: " + invalid);
        return null;
    }

    private static readonly HttpClient ChunkHttp = CreateChunkHttp();

    private static HttpClient CreateChunkHttp()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None, // chunks are zstd frames - never let HttpClient expand them
            MaxConnectionsPerServer = 16,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(15)
        };
        DnsFallback.Use(handler);
        // There is no client-wide timeout because each attempt in FetchChunkAsync sets its own 45
        // s limit.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BRATEVIALauncher/" + 16);
        client.DefaultRequestVersion = HttpVersion.Version11;
        // Requests use HTTP/1.1 exactly, with no version negotiation. Parallel chunks therefore
        // spread over up to 16 connections per server.
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
        return client;
    }

    /// <summary>
    /// One chunk of the tree: up to 8 attempts with backoff, each capped at
    /// 45 s, the size checked against StoredSize. A 404 is typed: the published
    /// tree has no such chunk (a real problem), never dressed up as an outage.
    /// </summary>
    public static async Task<byte[]> FetchChunkAsync(ChannelSource src, ChunkRef c, CancellationToken ct)
    {
        var url = src.ChunkUrl(c);
        Exception? last = null;
        for (int attempt = 1; attempt <= 8; attempt++)
        {
            // Linked to the caller's token, so cancelling the download stops the attempt. The 45 s
            // limit applies to this attempt only.
            using var one = CancellationTokenSource.CreateLinkedTokenSource(ct);
            one.CancelAfter(TimeSpan.FromSeconds(45));
            try
            {
                using HttpResponseMessage resp = await ChunkHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, one.Token);
                // InvalidDataException is rethrown by the catch below, so a missing chunk fails at
                // once instead of using all 8 attempts.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    throw new InvalidDataException("the server does not have a piece of BRATEVIA Unity (" + c.H[..12] + ") - tell the staff");
                resp.EnsureSuccessStatusCode();
                byte[] stored = await resp.Content.ReadAsByteArrayAsync(one.Token);
                // A body of the wrong length is treated as a transient failure and retried.
                if (stored.Length != c.StoredSize)
                    throw new IOException($"chunk {c.H[..12]}: {stored.Length} bytes instead of {c.StoredSize}");
                return stored;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (InvalidDataException) { throw; }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException) { last = e; }
            // The waits are 2, 4, 6, 8, 10, 10, 10 and 10 s, which adds up to 60 s. The wait also
            // runs after the eighth failure, and it follows ct.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, attempt * 2)), ct);
        }
        throw new IOException("a piece of BRATEVIA Unity kept failing to download: " + last?.Message, last);
    }
}
