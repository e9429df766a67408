using System.Security.Cryptography;
using ZstdSharp;

namespace BRATEVIA.Manifest;

/// <summary>One chunk of a file on disk: the SHA-256 hex of its bytes, where it starts, how long it is.</summary>
public sealed record ChunkSpan(string Sha256, long Offset, int Size);

/// <summary>A file cut into chunks: its size, the SHA-256 of the whole file, the chunks in order.</summary>
public sealed record ChunkedFile(long Size, string Sha256, List<ChunkSpan> Chunks);

/// <summary>
/// Content-defined chunking: a boundary falls where a rolling (gear) hash over the last 64 bytes
/// hits a pattern, never before <see cref="MinSize"/> and always at <see cref="MaxSize"/>. The
/// boundaries depend only on the bytes, so an insertion changes the chunks around it and the
/// later ones come out identical - which is what lets an update reuse the chunks of an older
/// version.
/// </summary>
public static class ContentChunker
{
    public const int MinSize    = 256 * 1024;
    /// <summary>the pattern hits once in 2^20 bytes, so chunks average MinSize + 1 MiB</summary>
    public const int TargetBits = 20;
    public const int MaxSize    = 4 * 1024 * 1024;

    /// <summary>Fixed pseudo-random values per byte (splitmix64 from a fixed seed): the same on every machine.</summary>
    private static readonly ulong[] Gear = MakeGear();

    private static ulong[] MakeGear()
    {
        var g = new ulong[256];
        ulong x = 0x9E3779B97F4A7C15;
        for (int i = 0; i < g.Length; i++)
        {
            ulong z = x += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            g[i] = z ^ (z >> 31);
        }
        return g;
    }

    /// <summary>Cuts the file; <paramref name="progress"/>, when given, gets the bytes read so far.</summary>
    public static ChunkedFile CutFile(string path, Action<long>? progress, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var chunk = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var chunks = new List<ChunkSpan>();
        var buf = new byte[1 << 20];
        long read = 0, start = 0;
        ulong h = 0;
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            whole.AppendData(buf, 0, n);
            int from = 0;
            for (int i = 0; i < n; i++)
            {
                h = (h << 1) + Gear[buf[i]];
                long len = read + i + 1 - start;
                // The top bits depend on all of the last 64 bytes.
                if (len < MinSize || (h >> (64 - TargetBits) != 0 && len < MaxSize)) continue;
                chunk.AppendData(buf, from, i + 1 - from);
                chunks.Add(new ChunkSpan(Convert.ToHexStringLower(chunk.GetHashAndReset()), start, (int)len));
                start = read + i + 1;
                from = i + 1;
            }
            chunk.AppendData(buf, from, n - from);
            read += n;
            progress?.Invoke(read);
        }
        if (read > start)
            chunks.Add(new ChunkSpan(Convert.ToHexStringLower(chunk.GetHashAndReset()), start, (int)(read - start)));
        return new ChunkedFile(read, Convert.ToHexStringLower(whole.GetHashAndReset()), chunks);
    }
}

/// <summary>Stored chunks: each is one zstd frame of the raw chunk bytes.</summary>
public static class ChunkStore
{
    /// <summary>The raw bytes of a stored blob; a blob that does not decompress, or whose bytes
    /// do not have the chunk's size and hash, is refused.</summary>
    public static byte[] Decode(byte[] blob, ChunkRef c)
    {
        byte[] raw;
        try
        {
            using var d = new Decompressor();
            raw = d.Unwrap(blob).ToArray();
        }
        catch (ZstdException e) { throw new InvalidDataException($"chunk {c.H}: not a zstd frame ({e.Message})", e); }
        if (raw.Length != c.S || !Hashing.HexEquals(Hashing.Sha256Hex(raw), c.H))
            throw new InvalidDataException($"chunk {c.H}: the decoded bytes do not match the manifest");
        return raw;
    }
}
