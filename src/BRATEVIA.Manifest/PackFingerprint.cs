using System.Text;

namespace BRATEVIA.Manifest;

/// <summary>
/// One sampled blob, identified by its name hash and size in the index.
/// </summary>
public sealed class PackSample
{
    public uint   Hash   { get; set; }
    public uint   Size   { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// What the release manifest records about the set of Pack01.hf/.pf that
/// was installed beside the generated files, so the launcher can tell an official pack
/// from a modified one without downloading the whole .pf.
/// </summary>
/// <remarks>
/// Two things are recorded instead of one whole-file hash:
/// `indexDigest` fingerprints the index (entry count, and sha256(hash:size) over the
/// hash-sorted rows) - tiny file, cheap to compare, exact. `samples` are a few blobs picked
/// DETERMINISTICALLY (a sparse spread across the hash-sorted index, plus the few largest rows),
/// hashed here, embedded in the manifest next to those hashes. The launcher recomputes the same
/// samples from the local .pf and compares. Anything that ever swaps bytes behind existing index
/// rows shows up; bytes nobody maps anything to do not, by definition. Deterministic so that
/// regenerating Pack01 does not reshuffle the sample set (and cost a manifest republish each time).
/// </remarks>
public sealed class PackFingerprint
{
    public const int DefaultSampleCount = 48;

    public string       Path        { get; set; } = "";
    public int          EntryCount  { get; set; }
    public int          SampleCount { get; set; }
    public string       IndexDigest { get; set; } = "";
    public List<PackSample> Samples { get; set; } = new();

    /// <summary>sha256 over "hash:size\n" lines, hash-sorted asc, size asc - offset excluded since rebuilds move blob bytes around</summary>
    public static string ComputeIndexDigest(IEnumerable<PackEntry> entries)
    {
        var sb = new StringBuilder();
        // Row order in the .hf doesn't affect the digest. Duplicate rows each add a line, so
        // duplicating a row changes it.
        foreach (var e in entries.OrderBy(x => x.Hash).ThenBy(x => x.Size))
            sb.Append(e.Hash).Append(':').Append(e.Size).Append('\n');
        return Hashing.Sha256Hex(Encoding.ASCII.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// deterministic sample rows: up to <paramref name="sampleCount"/> rows spread evenly across the hash-sorted index, PLUS the 4 largest rows by size. Duplicates dropped, order stable.
    /// </summary>
    public static List<PackEntry> ChooseSamples(IReadOnlyList<PackEntry> entries, int sampleCount)
    {
        // This uses the same ordering as ComputeIndexDigest, so the publisher and the launcher
        // pick identical rows from identical indexes.
        var sorted = entries.OrderBy(e => e.Hash).ThenBy(e => e.Size).ToList();
        var chosen = new List<PackEntry>();
        if (sorted.Count == 0) return chosen;

        // The index i × n / take spreads the picks evenly. For 1000 rows and 48 samples it picks
        // 0, 20, 41, 62 … 979. The long product avoids overflow, and when take equals the count
        // every row is chosen.
        int take = Math.Min(sampleCount, sorted.Count);
        for (int i = 0; i < take; i++)
            chosen.Add(sorted[(int)((long)i * sorted.Count / take)]);

        // This adds up to 4 more rows, so a fingerprint holds at most sampleCount + 4 samples (52
        // by default). Ties on size keep hash order because OrderByDescending is stable.
        foreach (var big in sorted.OrderByDescending(e => e.Size).Take(4))
            if (!chosen.Any(p => p.Hash == big.Hash && p.Size == big.Size))
                chosen.Add(big);
        return chosen;
    }

    /// <summary>build-time snapshot (publisher side): fingerprints the candidate Pack01 pair</summary>
    public static PackFingerprint Compute(string hfPath, string pfPath, string manifestPath, int sampleCount = DefaultSampleCount)
    {
        var entries = PackIndex.ParseFile(hfPath);
        // SampleCount is only recorded. Check compares against the stored Samples and never
        // re-chooses rows.
        var fp = new PackFingerprint
        {
            Path        = PathUtil.Normalize(manifestPath),
            EntryCount  = entries.Count,
            IndexDigest = ComputeIndexDigest(entries),
            SampleCount = sampleCount,
        };
        foreach (var e in ChooseSamples(entries, sampleCount))
            fp.Samples.Add(new PackSample { Hash = e.Hash, Size = e.Size, Sha256 = Hashing.Sha256Range(pfPath, e.Offset, e.Size) });
        return fp;
    }

    /// <summary>
    /// check a local .hf + .pf pair against this fingerprint without downloading the reference Pack01; an empty list means no mismatch was found (the index matches and every sampled blob matches)
    /// </summary>
    public List<string> Check(string hfPath, string pfPath)
    {
        var problems = new List<string>();
        if (!File.Exists(hfPath) || !File.Exists(pfPath)) { problems.Add("pack files are missing"); return problems; }

        List<PackEntry> entries;
        try { entries = PackIndex.ParseFile(hfPath); }
        catch (Exception e) { problems.Add("pack index unreadable: " + e.Message); return problems; }

        if (entries.Count != EntryCount)
            problems.Add($"the pack has {entries.Count} entries, the official one has {EntryCount}");
        if (!Hashing.HexEquals(ComputeIndexDigest(entries), IndexDigest))
            problems.Add("the pack index does not match the official pack (different files or sizes)");
        // Samples are hashed only once the index matches, since a different index makes the
        // sampled rows meaningless.
        if (problems.Count > 0) return problems;

        long pfLength = new FileInfo(pfPath).Length;
        var  index    = new Dictionary<(uint H, uint S), PackEntry>();
        // For duplicate (hash, size) rows, the first one in file order is kept. A sample is
        // located by that pair, not by its offset.
        foreach (var e in entries) index.TryAdd((e.Hash, e.Size), e);

        foreach (var s in Samples)
        {
            if (!index.TryGetValue((s.Hash, s.Size), out var e))
                { problems.Add($"sampled blob {s.Hash} is missing"); continue; }
            // The index digest leaves offsets out, so a matching index can still point past the
            // end of the .pf. This check keeps the hash from reading outside it.
            if (e.Offset < 0 || e.End > pfLength)
                { problems.Add($"sampled blob {s.Hash} lies outside the .pf"); continue; }
            // The publisher may have sampled any row of a duplicated pair, so each one is tried.
            if (!entries.Any(d => d.Hash == s.Hash && d.Size == s.Size && d.Offset >= 0 && d.End <= pfLength
                                  && Hashing.HexEquals(Hashing.Sha256Range(pfPath, d.Offset, d.Size), s.Sha256)))
                problems.Add($"sampled blob {s.Hash} ({s.Size} bytes) differs from the official one");
        }
        return problems;
    }
}
