using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BRATEVIA.Manifest;

namespace EvreRia;

// ---- fetching ---------------------------------------------------------------

internal sealed class ManifestSource
{
    public UpdateManifest Manifest { get; }
    public string BaseUrl { get; }
    public ManifestSource(UpdateManifest m, string baseUrl) { Manifest = m; BaseUrl = baseUrl; }
    public string Url(string relative) => BaseUrl + relative.TrimStart('/');
}

internal static class ManifestClient
{
    private const string ProductionPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAeOCN950qznO8f+/WW4F9kKRiKsd\nNVYFC1SCTLDzBVjsOf4LzTOTLV0CsUgBGuWzfOJfw4zCn1/fBao6VrcYvA==\n-----END PUBLIC KEY-----\n";

    // The key the update manifest signature is checked against; a test build may override it.
    public static readonly string PublicKeyPem =
        TestOverrides.PublicKeyPem ?? ProductionPublicKeyPem;

    private static HttpClient CreateHttp()
    {
        var handler = DnsFallback.CreateHandler();
        handler.AutomaticDecompression = DecompressionMethods.All;
        // Single-stream downloads also use this client, so 30 minutes caps one whole file.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BRATEVIALauncher/" + 16);
        return http;
    }

    // The TLS endpoint is tried first, the plain http address after it as the fallback.
    // Both serve the same signed manifest. Test builds may override the list.
    public static readonly string[] Bases = TestOverrides.Bases
        ?? ["https://updates.example/download/",
            "http://updates.example/updates/"];

    public static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Bases are tried in order and the first one that verifies wins. A verification failure is
    /// remembered but does not stop the loop. The method throws when any base gave an unverifiable
    /// manifest and none succeeded, and it returns null only when every base was unreachable.
    /// </summary>
    public static async Task<ManifestSource?> FetchAsync(long acceptedSequence,
                                                         Action<string>? status = null)
    {
        Exception? invalid = null;
        foreach (var b in Bases)
        {
            try
            {
                status?.Invoke("Fetching update manifest from "
                               + new Uri(b).Host + "...");
                // One 20 s budget covers both the manifest and the signature request.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // The manifest is read as raw bytes so the signature is checked over exactly what
                // the server sent.
                var bytes = await Http.GetByteArrayAsync(b + "manifest.json", cts.Token);
                var sig = await Http.GetStringAsync(b + "manifest.sig", cts.Token);
                var m = ManifestSigning.LoadVerified(bytes, sig, PublicKeyPem);
                // Refuse a manifest older than the accepted `sequence`, so an old
                // (legitimately signed) copy cannot suppress new files.
                UpdatePlanner.EnsureNotReplayed(m, acceptedSequence);
                return new ManifestSource(m, b);
            }
            catch (HttpRequestException) { /* try next base */ }
            catch (TaskCanceledException) { /* timeout - try next base */ }
            catch (CryptographicException ex) { invalid = ex; }
            catch (InvalidDataException ex) { invalid = ex; }
        }
        // Unreachable is not the same as untrusted - the caller must be able to
        // tell these apart.
        if (invalid is not null)
            throw new InvalidDataException(
                "The update manifest could not be verified: " + invalid.Message);
        return null;
    }
}

// ---- files on the player's PC -----------------------------------------------

internal sealed class LocalVersionStore
{
    private readonly string _folder;

    public LocalVersionStore(string versionFolder)
    {
        _folder = versionFolder;
        Directory.CreateDirectory(_folder);
    }

    /// <summary>The applied patch version (0 when no version.txt exists).</summary>
    public int PatchVersion { get => ReadInt("version.txt"); set => Write("version.txt", value.ToString()); }

    /// <summary>The installed client version (client_version.txt).</summary>
    public int ExeVersion { get => ReadInt("client_version.txt"); set => Write("client_version.txt", value.ToString()); }

    /// <summary>
    /// The update manifest's accepted `sequence` - anything older is refused so a
    /// replayed signed manifest cannot suppress new files.
    /// </summary>
    public long AcceptedSequence { get => ReadLong("manifest_sequence.txt"); set => Write("manifest_sequence.txt", value.ToString()); }

    public string ReportPath => Path.Combine(_folder, "verify_report.txt");

    /// <summary>
    /// The server the player last chose from the list (server.txt, "host:port").
    /// </summary>
    public ServerEndpoint? LastServer
    {
        get
        {
            var raw = Read("server.txt");
            // LastIndexOf keeps any colons in the host. A missing colon or an empty host yields
            // null.
            int colon = raw.LastIndexOf(':');
            if (colon <= 0) return null;
            if (!int.TryParse(raw.AsSpan(colon + 1), out int port)) return null;
            var e = new ServerEndpoint { Host = raw[..colon], Port = port };
            return e.Problem() is null ? e : null;
        }
        // Assigning null leaves server.txt as it is.
        set { if (value is not null) Write("server.txt", value.ToString()); }
    }

    public LocalState State(int launcherVersion) =>
        new(PatchVersion, ExeVersion, launcherVersion, AcceptedSequence);

    /// <summary>
    /// A missing or unparsable file reads as 0.
    /// </summary>
    private int ReadInt(string name) => int.TryParse(Read(name), out var v) ? v : 0;
    private long ReadLong(string name) => long.TryParse(Read(name), out var v) ? v : 0;
    private string Read(string name)
    {
        var p = Path.Combine(_folder, name);
        return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
    }
    private void Write(string name, string value) => File.WriteAllText(Path.Combine(_folder, name), value);
}

// ---- verified download ------------------------------------------------------

/// <summary>
/// Parallel HTTP range download: a piece work-queue with a fixed worker count,
/// stall + slow-speed re-asking per piece, and a size + SHA-256 gate before the
/// file is accepted. Falls back to one stream when the server gives no ranges.
/// </summary>
internal static class VerifiedDownload
{
    private const long ParallelMinSize = 4L * 1024 * 1024;
    private const int MinPieceSize = 512 * 1024;
    private const int MaxPieceSize = 2 * 1024 * 1024;
    private const int MaxConnections = 16;
    // A stream silent for this long is a dead stream - re-asked
    private const int StallMs = 6000;
    private const double SlowAfterSeconds = 8;
    private const double MinBytesPerSecond = 96.0 * 1024;
    private const int MaxAttemptsPerPiece = 10;             // per piece, not per file

    /// <summary>The client for range requests: raw bytes, one pooled connection per worker, no overall timeout.</summary>
    private static HttpClient CreateRangeHttp()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,   // raw bytes on disk
            MaxConnectionsPerServer = MaxConnections,  // one pooled socket per worker
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        DnsFallback.Use(handler);
        var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BRATEVIALauncher/" + MaxConnections);
        // Range workers ask for exactly HTTP/1.1.
        http.DefaultRequestVersion = HttpVersion.Version11;
        http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
        return http;
    }

    private static readonly HttpClient RangeHttp = CreateRangeHttp();

    /// <summary>Receives one line per finished download.</summary>
    public static Action<string>? Log;

    public static async Task DownloadAsync(string url, string dest, long expectedSize,
                                           string expectedSha256, Action<int>? progress = null,
                                           CancellationToken ct = default)
    {
        var part = dest + ".part";
        try { File.Delete(part); } catch { }
        var sw = Stopwatch.StartNew();
        string how = "single stream";
        bool done = false;
        // Files under 4 MiB always use a single stream.
        if (expectedSize >= ParallelMinSize)
        {
            try
            {
                (done, int conns, int asked) = await TryParallelAsync(url, part, expectedSize, progress, ct);
                how = done ? $"{conns} connections, {asked} piece(s) asked again"
                           : "no range support - single stream";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                how = "parallel failed (" + ex.Message + ") - single stream";
            }
        }
        if (!done)
        {
            // The partial parallel file is dropped before starting over from byte 0.
            try { File.Delete(part); } catch { }
            await SingleStreamAsync(url, part, expectedSize, progress, ct);
        }
        var info = new FileInfo(part);
        // The cheap size check runs before hashing and catches error pages and short bodies.
        if (info.Length != expectedSize)
        {
            try { File.Delete(part); } catch { }
            throw new InvalidDataException(
                $"downloaded {info.Length} bytes, the manifest says {expectedSize} (server error page or truncated download)");
        }
        if (!Hashing.HexEquals(Hashing.Sha256File(part), expectedSha256))
        {
            try { File.Delete(part); } catch { }
            throw new InvalidDataException(
                "SHA-256 of the download does not match the manifest - refusing to apply it");
        }
        // Only a file that passed both checks replaces `dest`, overwriting any existing copy.
        File.Move(part, dest, true);
        // The floor prevents dividing by zero on an instant download.
        double secs = Math.Max(0.001, sw.Elapsed.TotalSeconds);
        double mb = expectedSize / 1048576.0;
        Log?.Invoke($"download {Path.GetFileName(dest)}: {mb:0.0} MB in {secs:0.0} s = {mb / secs:0.00} MB/s ({how}) from {new Uri(url).Host}");
    }

    private static async Task SingleStreamAsync(string url, string part, long expectedSize,
                                                Action<int>? progress, CancellationToken ct)
    {
        using var resp = await ManifestClient.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Progress is only reported when the length is known and positive, and it is capped at
        // 100.
        var total = resp.Content.Headers.ContentLength ?? expectedSize;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(part, FileMode.Create, FileAccess.Write,
                                             FileShare.None, 1024 * 1024, true);
        var buf = new byte[1024 * 1024];
        long done = 0;
        int last = -1;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            if (total > 0)
            {
                int pct = (int)Math.Min(100, done * 100 / total);
                if (pct != last) { last = pct; progress?.Invoke(pct); }
            }
        }
    }

    /// <summary>
    /// N range connections pull pieces from a shared queue (self-balancing -
    /// the first finisher takes the next piece). A stalled, slow or failed piece
    /// is put back in the queue and asked again; a server that refuses ranges
    /// stops every worker so the caller falls back to a single stream.
    /// </summary>
    private static async Task<(bool Parallel, int Connections, int Reasked)> TryParallelAsync(
        string url, string part, long size, Action<int>? progress, CancellationToken ct)
    {
        // Pieces are about 1/32 of the file, clamped to 512 KiB..2 MiB. For 5,000,000 bytes,
        // 156,250 is raised to 524,288. For 100 MiB, 3.2 MiB is lowered to 2 MiB, giving 50 pieces
        // and 16 connections.
        int pieceSize = (int)Math.Clamp(size / 32, MinPieceSize, MaxPieceSize);
        // Ceiling division, so the last piece may be short: 5,000,000 bytes makes 10 pieces, the
        // last one 281,408 bytes.
        int pieces = (int)((size + pieceSize - 1) / pieceSize);
        int connections = Math.Min(MaxConnections, pieces);
        // The file is sized up front so every worker can write its piece at its own offset.
        // FileShare.ReadWrite lets each worker open its own handle.
        using (var create = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            create.SetLength(size);   // pieces land at their offset
        var queue = new ConcurrentQueue<int>(Enumerable.Range(0, pieces));
        var attempts = new int[pieces];
        long received = 0;
        int lastPct = -1;
        // `received` is shared across workers. Negative deltas from retries can move the
        // percentage down, and the clamp keeps it within 0..100.
        void Progress(long delta)
        {
            int pct = (int)Math.Clamp(Interlocked.Add(ref received, delta) * 100 / size, 0, 100);
            if (Interlocked.Exchange(ref lastPct, pct) != pct) progress?.Invoke(pct);
        }
        int reasked = 0;
        int noRanges = 0;   // server denies Range (unexpected answer) - not "nothing here"

        // `all` cancels every worker - on a range refusal or an unrecoverable piece.
        var all = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task Worker(int index)
        {
            // Each worker has its own handle and a 1-byte buffer, which turns FileStream buffering
            // off, so writes go straight to the seeked position.
            await using var fs = new FileStream(part, FileMode.Open, FileAccess.Write,
                                                FileShare.ReadWrite, 1, true);
            var buf = new byte[64 * 1024];
            while (!all.IsCancellationRequested && queue.TryDequeue(out int p))
            {
                long from = (long)p * pieceSize;
                // HTTP ranges are inclusive, so `to` is the last byte. For that last piece,
                // from=4,718,592, to=4,999,999, want=281,408.
                long to = Math.Min(size, from + pieceSize) - 1;
                long want = to - from + 1;
                long got = 0;
                long lastByteAt = Environment.TickCount64;
                var watch = Stopwatch.StartNew();
                using var piece = CancellationTokenSource.CreateLinkedTokenSource(all.Token);
                // This timer is checked every second and cancels only this piece's token, so one
                // dead stream is asked again without stopping the other workers. A stall is 6 s
                // with no byte. A slow stream is one whose average after 8 s is under 96 KiB/s,
                // i.e. under 768 KiB by then. A tick already running can still fire after the
                // piece token is disposed, which is why the cancel catches
                // ObjectDisposedException.
                using var timer = new Timer(_ =>
                {
                    long idle = Environment.TickCount64 - Interlocked.Read(ref lastByteAt);
                    double secs = watch.Elapsed.TotalSeconds;
                    bool tooSlow = secs > SlowAfterSeconds
                                   && Interlocked.Read(ref got) / secs < MinBytesPerSecond;
                    if (idle > StallMs || tooSlow)
                        try { piece.Cancel(); } catch (ObjectDisposedException) { }
                }, null, 1000, 1000);
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Range = new RangeHeaderValue(from, to);
                    using var resp = await RangeHttp.SendAsync(req,
                        HttpCompletionOption.ResponseHeadersRead, piece.Token);
                    // A 200 answer to a range request means the whole file is coming, so ranges
                    // are treated as unsupported. Error statuses throw HttpRequestException
                    // instead and count as an ordinary piece retry.
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                    {
                        if (resp.IsSuccessStatusCode)
                            throw new NoRangeSupportException(
                                $"answered {(int)resp.StatusCode} to a range request");
                        resp.EnsureSuccessStatusCode();
                    }
                    var range = resp.Content.Headers.ContentRange;
                    // The bytes are written at `from`, so any other range would land at the wrong
                    // offset. A Content-Range with an unknown total length is accepted; a
                    // differing known length is not.
                    if (range is null || range.From != from || range.To != to
                        || (range.Length.HasValue && range.Length.Value != size))
                        throw new NoRangeSupportException("unexpected Content-Range " + range?.ToString());
                    await using var src = await resp.Content.ReadAsStreamAsync(piece.Token);
                    fs.Position = from;
                    int n;
                    while ((n = await src.ReadAsync(buf, piece.Token)) > 0)
                    {
                        // An overlong body is a server error, not data: the piece is
                        // re-asked, it must never run past its own byte range.
                        if (got + n > want)
                            throw new InvalidDataException("piece longer than asked");
                        await fs.WriteAsync(buf.AsMemory(0, n), piece.Token);
                        Interlocked.Add(ref got, n);
                        Interlocked.Exchange(ref lastByteAt, Environment.TickCount64);
                        Progress(n);
                    }
                    if (got != want) throw new IOException("piece ended early");
                }
                catch (NoRangeSupportException)
                {
                    Interlocked.Exchange(ref noRanges, 1);
                    all.Cancel();
                    break;
                }
                catch (Exception) when (!all.IsCancellationRequested)
                {
                    // A retry downloads the piece again from `from`, so bytes already counted for
                    // this attempt are subtracted.
                    Progress(-Interlocked.Read(ref got));
                    // Attempts are counted per piece index across all workers. The 10th failure
                    // throws out of TryParallelAsync, and DownloadAsync then falls back to a
                    // single stream.
                    if (Interlocked.Increment(ref attempts[p]) >= MaxAttemptsPerPiece)
                        throw new IOException($"a piece of the file failed {MaxAttemptsPerPiece} times");
                    Interlocked.Increment(ref reasked);
                    queue.Enqueue(p);
                    // The worker that put the piece back keeps looping, so a re-queued piece is
                    // never left without a worker, even if the others have already exited.
                    continue;
                }
            }
        }

        try
        {
            var tasks = Enumerable.Range(0, connections).Select(a => Task.Run(()=>Worker(a))).ToArray();
            try
            {
                await Task.WhenAll(tasks);
            }
            catch
            {
                all.Cancel();   // unrecoverable piece - stop every worker
                // A range refusal is checked before cancellation, so it returns false for the
                // single-stream fallback instead of throwing.
                if (Volatile.Read(ref noRanges) == 1) return (false, connections, reasked);
                ct.ThrowIfCancellationRequested();
                throw;
            }
            if (Volatile.Read(ref noRanges) == 1) return (false, connections, reasked);
            ct.ThrowIfCancellationRequested();
            // Both checks are needed: every piece's bytes must have been counted, and nothing may
            // be waiting in the queue.
            if (Interlocked.Read(ref received) != size || !queue.IsEmpty)
                throw new IOException("the parallel download ended with pieces missing");
            return (true, connections, reasked);
        }
        finally
        {
            all.Dispose();
        }
    }

    private sealed class NoRangeSupportException(string m) : Exception(m);
}

// ---- archive tools ----------------------------------------------------------

/// <summary>
/// A protection tool (antivirus, ransomware protection) refused to let a file be written.
/// </summary>
internal sealed class ArchiveToolBlockedException : Exception
{
    public ArchiveToolBlockedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Best-effort file helpers: deleting leftovers must never abort a patch.
/// </summary>
internal static class SafeFile
{
    /// <summary>
    /// Attributes stripped from a file the launcher owns, so the next delete or
    /// write is not refused with "Access denied".
    /// </summary>
    private const FileAttributes Sticky = FileAttributes.ReadOnly | FileAttributes.Hidden
                                          | FileAttributes.System;

    public static void ClearAttributes(string path)
    {
        try
        {
            var a = File.GetAttributes(path);
            if ((a & Sticky) == 0) return;
            var cleared = a & ~Sticky;
            // Normal stands for "no attributes" when nothing else remains.
            File.SetAttributes(path, cleared == 0 ? FileAttributes.Normal : cleared);
        }
        catch { /* keep going - the delete itself decides */ }
    }

    /// <summary>
    /// Delete a file the launcher owns, retrying while another process still holds it
    /// open (a virus scanner, for instance). Returns whether the file is gone.
    /// </summary>
    public static bool TryDelete(string path, int attempts = 4, int delayMs = 250)
    {
        if (string.IsNullOrEmpty(path)) return true;
        for (int i = 1; ; i++)
        {
            try
            {
                if (!File.Exists(path)) return true;
                ClearAttributes(path);
                File.Delete(path);
                // The file can still exist right after Delete while another process holds it open,
                // so it is checked again.
                if (!File.Exists(path)) return true;
            }
            catch { }
            // At most 4 tries with waits totalling 1.5 s. A null or empty path counts as already
            // gone.
            if (i >= attempts) return !File.Exists(path);
            Thread.Sleep(delayMs * i);   // 250, 500, 750 ms
        }
    }

    /// <summary>
    /// Delete a whole folder, retrying while something still holds it open.
    /// Best-effort, the contents go first.
    /// </summary>
    public static bool TryDeleteDirectory(string path, int attempts = 4, int delayMs = 250)
    {
        if (string.IsNullOrEmpty(path)) return true;

        for (int i = 1; ; i++)
        {
            try
            {
                if (!Directory.Exists(path)) return true;
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { ClearAttributes(file); File.Delete(file); } catch { }
                }
                // Longest paths first, so nested folders are removed before their parents.
                foreach (var dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                {
                    try { ClearAttributes(dir); Directory.Delete(dir); } catch { }
                }
                ClearAttributes(path);
                // This non-recursive delete throws if anything is left, which leads to another
                // try.
                Directory.Delete(path);
                if (!Directory.Exists(path)) return true;
            }
            catch { }
            if (i >= attempts) return !Directory.Exists(path);
            Thread.Sleep(delayMs * i);   // 250, 500, 750 ms
        }
    }

    /// <summary>
    /// True when the file on disk has the same length and SHA-256 as the archive entry -
    /// a matching length alone does not prove identical content.
    /// </summary>
    public static bool SameContent(System.IO.Compression.ZipArchiveEntry entry, string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // entry.Length is the uncompressed size. Any failure returns false, so the file is
            // treated as different.
            if (!fi.Exists || fi.Length != entry.Length) return false;
            byte[] inside;
            using (var s = entry.Open()) inside = SHA256.HashData(s);
            byte[] outside;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20))
                outside = SHA256.HashData(fs);
            return inside.AsSpan().SequenceEqual(outside);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when a failure is an antivirus refusal rather than a missing permission:
    /// ERROR_VIRUS_INFECTED (225) or ERROR_VIRUS_DELETED (226), anywhere in the
    /// inner-exception chain, or an already classified ArchiveToolBlockedException.
    /// </summary>
    public static bool IsVirusError(Exception ex)
    {
        for (var x = ex; x != null; x = x.InnerException)
        {
            if (x is ArchiveToolBlockedException) return true;   // already classified upstream
            uint hr = unchecked((uint)x.HResult);
            int code = x is System.ComponentModel.Win32Exception w ? w.NativeErrorCode
                     : (hr & 0xFFFF0000u) == 0x80070000u ? unchecked((int)(hr & 0xFFFF)) : 0;
            if (code == 225 || code == 226) return true;
        }
        return false;
    }
}

/// <summary>Result of extracting a patch archive.</summary>
internal sealed class PatchExtraction
{
    public List<string> Written { get; } = []; // files actually written
    public List<string> Unchanged { get; } = []; // already had the same content
    public List<string> ImportFiles { get; } = [];
    public bool HadImportExample { get; set; }
    public string? ArchiveTool { get; set; } // full path of the extracted archive tool
}
