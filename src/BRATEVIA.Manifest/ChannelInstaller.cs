using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace BRATEVIA.Manifest;

/// <summary>
/// Lays a channel down in a folder: deletes what is no longer part of the channel, reuses every
/// chunk the folder already holds - whether the folder <i>is</i> the previous version of the
/// channel or just holds splinters of it (an older update, another channel) - and downloads, per
/// chunk, only what nothing local has. What arrives is verified per file and then exactly as
/// stored locally. An interruption leaves resumable state: the finished chunks still counted and
/// skipped, the unfinished file being assembled in <c>&lt;file&gt;.drwpart</c> with its journal of
/// finished chunks in <c>&lt;file&gt;.drwpart.done</c> (a <c>.done</c> line only lands after the write).
/// </summary>
public sealed class ChannelInstaller(
    string root,
    ChannelManifest m,
    Func<ChunkRef, CancellationToken, Task<byte[]>> fetchBlob,
    int parallel = 8)
{
    public const string StateFolder = ".bratevia";
    private const string PartSuffix = ".drwpart", DoneSuffix = ".drwpart.done";

    /// <summary>
    /// Normalized once, so every path built from it and every prefix comparison below starts from
    /// the same absolute form.
    /// </summary>
    private readonly string _root = Path.GetFullPath(root);
    private readonly ChannelManifest _m = m;
    private readonly Func<ChunkRef, CancellationToken, Task<byte[]>> _fetchBlob = fetchBlob;
    /// <summary>
    /// Zero or a negative count would make the download gate admit nothing, so it is raised to at
    /// least one worker.
    /// </summary>
    private readonly int _parallel = Math.Max(1, parallel);

    /// <summary>(done, total, what) in bytes of the files being built - for a progress bar.
    /// Called from the download workers: the callback must be thread-safe.</summary>
    public Action<long, long, string>? Progress { get; set; }

    /// <summary>One progress line (a short human message).</summary>
    public Action<string>? Log { get; set; }

    // The small text file next to the files - see ChannelInstallState.
    public static string StatePath(string root) => Path.Combine(root, StateFolder, "state.json");

    /// <summary>
    /// A missing, unreadable or malformed state file yields null, which callers treat as "nothing
    /// recorded": every file then gets hashed.
    /// </summary>
    public static ChannelInstallState? LoadState(string root)
    {
        try
        {
            string p = StatePath(root);
            return File.Exists(p) ? System.Text.Json.JsonSerializer.Deserialize<ChannelInstallState>(File.ReadAllBytes(p), ChannelManifest.JsonOptions) : null;
        }
        catch (Exception) { return null; }
    }

    private static void SaveState(string root, ChannelInstallState s)
    {
        string p = StatePath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // Written to a side file first and moved over the old one, so a reader sees either the
        // previous state or the new one, never half a file.
        File.WriteAllBytes(p + ".tmp", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(s, ChannelManifest.JsonOptions));
        File.Move(p + ".tmp", p, overwrite: true);
    }

    /// <summary>One file counts as installed when the recorded size, hash and write stamp match
    /// the file on disk and the channel's entry.</summary>
    private static bool Same(InstalledFile? i, ChannelFile f, FileInfo fi) =>
        i != null && fi.Exists && fi.Length == f.Size && i.Size == f.Size && Hashing.HexEquals(i.Sha256, f.Sha256) &&
        i.WriteTicks == fi.LastWriteTimeUtc.Ticks;

    private string Full(string rel) => InRoot(_root, rel);

    /// <summary>The absolute path of a channel file below <paramref name="root"/>; a path that
    /// would end up outside the folder is rejected.</summary>
    private static string InRoot(string root, string rel)
    {
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        string full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling from passing the prefix test: with root "C:\app",
        // "C:\app2\x" must not count as inside.
        string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(rel + ": the path points outside the channel folder");
        return full;
    }

    /// <summary>Everything the channel needs is already in the folder:
    /// nothing to download, nothing to change.</summary>
    public static bool IsUpToDate(string root, ChannelManifest m)
    {
        ChannelInstallState? s = LoadState(root);
        if (s == null || !string.Equals(s.Channel, m.Channel, StringComparison.OrdinalIgnoreCase))
            return false;
        Dictionary<string, InstalledFile> byPath = s.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (ChannelFile f in m.Files)
        {
            var fi = new FileInfo(InRoot(root, f.Path));
            if (!Same(byPath.GetValueOrDefault(f.Path), f, fi))
                return false;
        }
        return true;
    }

    /// <summary>Bytes the current on-disk folder cannot supply for <paramref name="m"/> - what
    /// the downloader has to fetch, ignoring resumable <c>.drwpart</c> leftovers of this exact
    /// build.</summary>
    public static long EstimateBytesToGet(string root, ChannelManifest m)
    {
        ChannelInstallState? s = LoadState(root);
        Dictionary<string, InstalledFile> byPath = s?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase) ?? [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ChannelFile f in m.Files)
        {
            var fi = new FileInfo(InRoot(root, f.Path));
            if (Same(byPath.GetValueOrDefault(f.Path), f, fi))
                continue;  // nothing on the wire
            foreach (ChunkRef c in f.Chunks)
                if (seen.Add(c.H)) total += c.StoredSize;  // de-duplicated, ignoring local copies
        }
        return total;
    }

    /// <summary>Bytes the downloader will fetch if <i>nothing</i> is on disk yet - the worst
    /// case, a fresh folder.</summary>
    public static long DownloadSize(ChannelManifest m) =>
        m.Files.SelectMany(f => f.Chunks).GroupBy(c => c.H, StringComparer.OrdinalIgnoreCase).Sum(g => g.First().StoredSize);

    public async Task<ChannelInstallReport> InstallAsync(bool fullVerify, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        Directory.CreateDirectory(_root);

        ChannelInstallState? state = LoadState(_root);
        var recorded = state?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase) ?? [];
        var newState = new ChannelInstallState
        {
            Channel = _m.Channel,
            Sequence = state?.Sequence ?? 0,
            Version = state?.Version ?? "",
        };
        var stateByPath = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);

        // -- Scan what the folder holds: chunk -> (file, offset) over every channel file on disk;
        //    a file that hashes like the target says is kept as it is ---------------------------
        var local = new ConcurrentDictionary<string, LocalChunk>();
        var toBuild = new List<ChannelFile>();
        long toBuildBytes = 0;

        foreach (ChannelFile f in _m.Files)
        {
            ct.ThrowIfCancellationRequested();
            string dest = Full(f.Path);
            var fi = new FileInfo(dest);
            InstalledFile? rec = recorded.GetValueOrDefault(f.Path);
            // With fullVerify the recorded stamps are ignored and every existing file is hashed.
            if (!fullVerify && Same(rec, f, fi))
            {
                stateByPath[f.Path] = rec!;
                AddKnownChunks(local, dest, f);
            }
            else
            {
                if (fi.Exists)
                {
                    Progress?.Invoke(0, 0, $"checking {f.Path}");
                    ChunkedFile cf = ContentChunker.CutFile(dest, null, ct);
                    if (cf.Size == f.Size && Hashing.HexEquals(cf.Sha256, f.Sha256))
                    {
                        // FileInfo caches its data, so it is refreshed before the write stamp is
                        // recorded.
                        fi.Refresh();
                        stateByPath[f.Path] = new InstalledFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256, WriteTicks = fi.LastWriteTimeUtc.Ticks };
                        AddKnownChunks(local, dest, f);
                        continue;
                    }
                    // A file that does not match its target still offers its chunks as sources;
                    // TryAdd keeps the first source seen for a hash.
                    foreach (ChunkSpan c in cf.Chunks)
                        local.TryAdd(c.Sha256, new LocalChunk(dest, c.Offset, c.Size));
                }
                toBuild.Add(f);
                toBuildBytes += f.Size;
            }
        }
        // Set before building, so every intermediate save below also lists the files kept as they
        // are.
        newState.Files = stateByPath.Values.ToList();

        // -- Other splinters in the folder (an older update, another channel): index those
        //    files too, so their chunks can be copied instead of downloaded --
        if (toBuild.Count > 0)
            foreach (string p in StrayFiles(includeParts: false))
            {
                ct.ThrowIfCancellationRequested();
                Progress?.Invoke(0, 0, $"checking {Path.GetRelativePath(_root, p)}");
                try
                {
                    foreach (ChunkSpan c in ContentChunker.CutFile(p, null, ct).Chunks)
                        local.TryAdd(c.Sha256, new LocalChunk(p, c.Offset, c.Size));
                }
                catch (IOException) { /* in use: stays a full download */ }
                catch (UnauthorizedAccessException) { }
            }

        // -- Room, roughly: the files to build, minus what their .drwpart leftovers already
        //    take up, plus a margin --
        if (toBuild.Count > 0)
        {
            // A .drwpart is preallocated to the full size, so a file with a leftover part counts
            // as already taking its room: a 100 MB file with a part adds 0, one without adds 100
            // MB.
            long freshEstimate = toBuild.Sum(f => f.Size - (File.Exists(Full(f.Path) + PartSuffix) ? new FileInfo(Full(f.Path) + PartSuffix).Length : 0));
            var drive = new DriveInfo(Path.GetPathRoot(_root)!);
            // A drive that is not ready skips the check; otherwise 512 MB of margin is required on
            // top of the estimate.
            if (drive.IsReady && drive.AvailableFreeSpace < freshEstimate + 512L * 1024 * 1024)
                throw new IOException($"not enough free space on {drive.Name}: {freshEstimate / 1048576:N0} MB needed, {drive.AvailableFreeSpace / 1048576:N0} MB free");
        }

        // -- Build what is missing or stale, one file at a time; a finished file is recorded and
        //    saved at once, an unfinished one is resumable ------------------------------------
        long done = 0, downloaded = 0, reused = 0;
        foreach (ChannelFile f in toBuild)
        {
            ct.ThrowIfCancellationRequested();
            (long d, long r) = await BuildFileAsync(f, local, () => done, bytes => Interlocked.Add(ref done, bytes), toBuildBytes, ct);
            downloaded += d;
            reused += r;
            var fi = new FileInfo(Full(f.Path));
            stateByPath[f.Path] = new InstalledFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256, WriteTicks = fi.LastWriteTimeUtc.Ticks };
            // The rebuilt file replaces older entries for its chunks, which may still point at
            // offsets of the content it just overwrote.
            AddKnownChunks(local, fi.FullName, f, replace: true);  // the rebuilt file becomes source for the next ones
            newState.Files = stateByPath.Values.ToList();
            SaveState(_root, newState);  // a finished file counts - saved at once
        }
        // Strays are removed only after every file is built, so their chunks stay available as
        // copy sources until then.
        int removed = RemoveStrays();
        newState.Sequence = _m.Sequence;
        newState.Version = _m.Version;
        newState.Exe = _m.Exe;
        // Every manifest file is either kept or built by now, so each path has an entry; the list
        // follows manifest order.
        newState.Files = _m.Files.Select(f => stateByPath[f.Path]).ToList();
        SaveState(_root, newState);
        Log?.Invoke($"{_m.Channel} {_m.Version}: {toBuild.Count} file(s) built, {_m.Files.Count - toBuild.Count} kept, {removed} removed, {downloaded / 1048576.0:0.0} MB downloaded, {reused / 1048576.0:0.0} MB reused in {sw.Elapsed.TotalSeconds:0} s");
        return new ChannelInstallReport(toBuild.Count, _m.Files.Count - toBuild.Count, removed, downloaded, reused, sw.Elapsed);
    }

    private sealed record LocalChunk(string File, long Offset, int Size);

    private static void AddKnownChunks(ConcurrentDictionary<string, LocalChunk> local, string path, ChannelFile f, bool replace = false)
    {
        // Offsets come from the manifest sizes alone, assuming the file on disk is laid out
        // exactly as its chunk list.
        long off = 0;
        foreach (ChunkRef c in f.Chunks)
        {
            if (replace) local[c.H] = new LocalChunk(path, off, c.S);
            else local.TryAdd(c.H, new LocalChunk(path, off, c.S));
            off += c.S;
        }
    }

    private async Task<(long downloaded, long reused)> BuildFileAsync(ChannelFile f, ConcurrentDictionary<string, LocalChunk> local,
        Func<long> doneSoFar, Action<long> addDone, long total, CancellationToken ct)
    {
        string dest = Full(f.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string part = dest + PartSuffix, journal = dest + DoneSuffix;

        var offsets = new long[f.Chunks.Count];
        // Chunk i starts at the sum of the sizes before it: sizes 10, 20, 5 give offsets 0, 10,
        // 30.
        for (int i = 1; i < offsets.Length; i++) offsets[i] = offsets[i - 1] + f.Chunks[i - 1].S;

        var finished = new HashSet<int>();
        // Resume only from a part of the full target size whose journal starts with the target
        // hash. A journal written for another build is ignored, and lines that are not valid chunk
        // indices are skipped.
        if (File.Exists(part) && File.Exists(journal) && new FileInfo(part).Length == f.Size)
        {
            string[] lines = File.ReadAllLines(journal);
            if (lines.Length > 0 && Hashing.HexEquals(lines[0], f.Sha256))
                foreach (string l in lines.Skip(1))
                    if (int.TryParse(l, out int i) && i >= 0 && i < offsets.Length) finished.Add(i);
        }
        if (finished.Count == 0)
        {
            // Preallocated to the final size so chunks can be written at their offsets in any
            // order.
            using (var fresh = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                fresh.SetLength(f.Size);
            // The first journal line ties the journal to this exact target hash.
            File.WriteAllText(journal, f.Sha256 + "\n");
        }
        else
            Log?.Invoke($"{f.Path}: resuming, {finished.Count}/{offsets.Length} chunks already there");

        long downloaded = 0, reused = 0;
        var journalLock = new object();
        // AutoFlush puts each index line on disk as soon as it is written; MarkDone is only called
        // after the chunk's bytes are written.
        var journalOut = new StreamWriter(new FileStream(journal, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
        try
        {
            using SafeFileHandle handle = File.OpenHandle(part, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous);
            void MarkDone(IEnumerable<int> idx, long bytes)
            {
                // The HashSet and the writer are shared by the parallel workers, hence the lock.
                lock (journalLock)
                    foreach (int i in idx)
                        if (finished.Add(i)) journalOut.WriteLine(i);
                addDone(bytes);
                Progress?.Invoke(doneSoFar(), total, f.Path);
            }
            // chunks finished by an earlier run count as done
            addDone(finished.Sum(i => (long)f.Chunks[i].S));

            // Chunks some other file already put on disk - splinters included (the previous
            // version of this one, anything else) - are copied over; the rest is downloaded.
            var groups = Enumerable.Range(0, offsets.Length)
                .Where(i => !finished.Contains(i))
                .GroupBy(i => f.Chunks[i].H, StringComparer.OrdinalIgnoreCase).ToList();
            var remote = new List<IGrouping<string, int>>();
            foreach (IGrouping<string, int> g in groups)
            {
                ct.ThrowIfCancellationRequested();
                ChunkRef c = f.Chunks[g.First()];
                // A source must match the expected size and must not be this file's own part,
                // whose bytes are still being assembled.
                if (local.TryGetValue(g.Key, out LocalChunk? src) && src.Size == c.S && !SamePath(src.File, part) &&
                    TryReadLocal(src, c.H) is byte[] mem)
                {
                    // A chunk repeated inside the file is read once and written at each of its
                    // offsets.
                    foreach (int i in g) await RandomAccess.WriteAsync(handle, mem, offsets[i], ct);
                    // Reused counts raw bytes for each occurrence; downloaded below counts stored
                    // blob bytes, once per distinct chunk.
                    reused += (long)c.S * g.Count();
                    MarkDone(g, (long)c.S * g.Count());
                }
                else
                    remote.Add(g);
            }
            using var gate = new SemaphoreSlim(_parallel);
            await Task.WhenAll(remote.Select(async g =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    ChunkRef c = f.Chunks[g.First()];
                    byte[] blob = await _fetchBlob(c, ct);
                    // Decoded before anything is written, so a bad blob never lands in the part.
                    byte[] raw = ChunkStore.Decode(blob, c);  // rejects a partial/corrupt blob
                    foreach (int i in g) await RandomAccess.WriteAsync(handle, raw, offsets[i], ct);
                    Interlocked.Add(ref downloaded, blob.Length);
                    MarkDone(g, (long)c.S * g.Count());
                }
                finally { gate.Release(); }
            }).ToList());
            // Flushed before hashing and moving, so the verified bytes are the ones that reach the
            // final file.
            RandomAccess.FlushToDisk(handle);
        }
        finally { await journalOut.DisposeAsync(); }

        Progress?.Invoke(doneSoFar(), total, "verifying " + f.Path);
        // On a mismatch both part and journal are deleted, so the next run starts this file fresh
        // instead of resuming from bad data.
        if (!Hashing.HexEquals(Hashing.Sha256File(part), f.Sha256))
        {
            TryDelete(part); TryDelete(journal);
            throw new InvalidDataException(f.Path + ": the assembled file does not match its SHA-256 - it was discarded, try again");
        }
        // The previous file is replaced only after the new one has verified.
        File.Move(part, dest, overwrite: true);
        TryDelete(journal);
        return (downloaded, reused);
    }

    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The bytes of a locally held chunk, or null if they are not there any more or no
    /// longer hash as expected (stale bookkeeping, a changed source) - the caller downloads.</summary>
    private static byte[]? TryReadLocal(LocalChunk src, string sha)
    {
        try
        {
            using var fs = new FileStream(src.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A source now shorter than the recorded span cannot supply the chunk.
            if (fs.Length < src.Offset + src.Size) return null;
            var data = new byte[src.Size];
            fs.Position = src.Offset;
            fs.ReadExactly(data);
            // Rehashed because the source may have changed since it was scanned.
            return Hashing.HexEquals(Hashing.Sha256Hex(data), sha) ? data : null;
        }
        catch (IOException) { return null; }   // in use by another process / gone meanwhile -> download
        catch (UnauthorizedAccessException) { return null; }
    }

    private List<string> StrayFiles(bool includeParts)
    {
        var channelFiles = new HashSet<string>(_m.Files.Select(f => Path.GetFullPath(Full(f.Path))), StringComparer.OrdinalIgnoreCase);
        // The trailing separator limits the exclusion to the state folder itself, not a sibling
        // whose name merely starts the same way.
        string state = Path.GetFullPath(Path.Combine(_root, StateFolder)) + Path.DirectorySeparatorChar;
        var stray = new List<string>();
        foreach (string p in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
        {
            string full = Path.GetFullPath(p);
            if (full.StartsWith(state, StringComparison.OrdinalIgnoreCase) || channelFiles.Contains(full)) continue;
            // Parts and journals are under construction, so they are never indexed as sources;
            // RemoveStrays passes true so they are deleted.
            if (!includeParts && (full.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase) || full.EndsWith(DoneSuffix, StringComparison.OrdinalIgnoreCase))) continue;
            stray.Add(full);
        }
        return stray;
    }

    private int RemoveStrays()
    {
        string state = Path.GetFullPath(Path.Combine(_root, StateFolder)) + Path.DirectorySeparatorChar;
        int removed = 0;
        foreach (string s in StrayFiles(includeParts: true))
            if (TryDelete(s)) removed++;
        // Longest paths first, so children are emptied and removed before their parents are
        // checked.
        foreach (string d in Directory.EnumerateDirectories(_root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            string full = Path.GetFullPath(d) + Path.DirectorySeparatorChar;
            if (full.StartsWith(state, StringComparison.OrdinalIgnoreCase)) continue;
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    private static bool TryDelete(string p)
    {
        try
        {
            if (File.Exists(p))
            {
                // Clears a read-only attribute that would otherwise make Delete fail.
                File.SetAttributes(p, FileAttributes.Normal);
                File.Delete(p);
                return true;
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return false;
    }
}
