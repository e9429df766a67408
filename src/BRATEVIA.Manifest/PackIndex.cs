using System.Buffers.Binary;

namespace BRATEVIA.Manifest;

/// <summary>
/// One blob of Pack01.hf (<c>CPackFile::LoadIndexFile</c>: 8-byte header, then <c>Count × 24</c> bytes).
/// </summary>
public readonly record struct PackEntry(int Index, int Plag, uint Size, uint Alloc, uint Hash, long Offset)
{
    /// <summary>where the blob ENDS - past the end of the .pf means the blob is cut off</summary>
    public long End => Offset + Size;
}

public static class PackIndex
{
    public const uint SupportedVersion  = 0x10;
    public const int  HeaderSize        = 8;
    public const int  EntrySize         = 24;

    /// <summary><c>CCrc32::GetNameStringHash</c> — djb2 over the lower-cased <b>path</b>, skipping every <c>.</c>, <c>\</c> and <c>/</c></summary>
    public static uint Djb2(string path)
    {
        // Worked value: "a" hashes to 5381 × 33 + 97 = 177670. The arithmetic wraps modulo 2^32.
        // Because separators are skipped, "Data\Bin\a.bin" and "DataBina/bin" hash the same.
        uint h = 5381;
        foreach (var ch in path.ToLowerInvariant())
        {
            if (ch is '.' or '\\' or '/') continue;
            h = unchecked(h * 33 + ch);
        }
        return h;
    }

    public static List<PackEntry> Parse(ReadOnlySpan<byte> hf)
    {
        if (hf.Length < HeaderSize) throw new InvalidDataException("pack index is too short");
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(hf);
        int  count   = BinaryPrimitives.ReadInt32LittleEndian(hf[4..]);
        // Only version 0x10 is read; the row layout below assumes it.
        if (version != SupportedVersion)
            throw new InvalidDataException($"pack index version 0x{version:x} is not supported (expected 0x{SupportedVersion:x})");
        // Multiplying in long keeps a huge count from overflowing. For example, 100 entries need 8
        // + 100 × 24 = 2408 bytes. Bytes past the last entry are ignored.
        if (count < 0 || (long)HeaderSize + (long)count * EntrySize > hf.Length)
            throw new InvalidDataException($"pack index declares {count} entries but the file has {hf.Length} bytes");

        var list = new List<PackEntry>(count);
        for (int i = 0; i < count; i++)
        {
            // Row layout, all little-endian: plag at 0, size at 4, alloc at 8, name hash at 12,
            // 8-byte offset at 16.
            var e = hf.Slice(HeaderSize + i * EntrySize, EntrySize);
            list.Add(new PackEntry(
                Index:  i,
                Plag:   BinaryPrimitives.ReadInt32LittleEndian(e),
                Size:   BinaryPrimitives.ReadUInt32LittleEndian(e[4..]),
                Alloc:  BinaryPrimitives.ReadUInt32LittleEndian(e[8..]),
                Hash:   BinaryPrimitives.ReadUInt32LittleEndian(e[12..]),
                Offset: BinaryPrimitives.ReadInt64LittleEndian(e[16..])));
        }
        return list;
    }

    public static List<PackEntry> ParseFile(string hfPath) => Parse(File.ReadAllBytes(hfPath));

    /// <summary>
    /// The blobs this build actually opens. Validated against the official Pack01: every
    /// listed entry is loaded unconditionally at startup (CPackFile::LoadStringTable) or on
    /// the recorded load paths; the rest i.e. unreferenced blobs are unreachable by this build.
    /// </summary>
    public static readonly string[] RequiredPack03Bins =
    [
        @"Data\Bin\English\ItemList.bin",   @"Data\Bin\English\Digimon_List.bin", @"Data\Bin\English\DigimonEvo.bin",
        @"Data\Bin\English\Npc.bin",        @"Data\Bin\English\MapNpc.bin",       @"Data\Bin\English\Quest.bin",
        @"Data\Bin\English\Skill.bin",      @"Data\Bin\English\EffectList.bin",   @"Data\Bin\English\Tactics.bin",
    ];

    public static List<string> Validate(IReadOnlyList<PackEntry> entries, long pfLength,
                                        IEnumerable<string>? requiredPaths = null)
    {
        var problems = new List<string>();
        // An empty index returns this single problem and skips the EOF check.
        if (entries.Count == 0) { problems.Add("the index has no entries"); return problems; }

        long maxEnd = 0;
        foreach (var e in entries)
        {
            if (e.Size == 0) problems.Add($"entry {e.Index} (hash {e.Hash}) has size 0");
            if (e.Alloc < e.Size) problems.Add($"entry {e.Index} (hash {e.Hash}) alloc {e.Alloc} < size {e.Size}");
            if (e.Offset < 0 || e.End > pfLength)
                problems.Add($"entry {e.Index} (hash {e.Hash}) lies outside the .pf ({e.Offset}+{e.Size} > {pfLength})");
            // Out-of-range entries still count towards maxEnd, so the EOF check reports them too.
            maxEnd = Math.Max(maxEnd, e.End);
        }
        // The .pf has no size field; the client reads the last blob to EOF,
        // so the last blob must end exactly at the end of the file.
        if (maxEnd != pfLength)
            problems.Add($"the last blob ends at {maxEnd} but the .pf has {pfLength} bytes (the client reads the last blob to EOF)");

        if (requiredPaths is not null)
        {
            // Required files are matched by name hash alone, since the index stores no names.
            var hashes = new HashSet<uint>(entries.Select(e => e.Hash));
            foreach (var p in requiredPaths)
                if (!hashes.Contains(Djb2(p))) problems.Add("required file missing from the pack: " + p);
        }
        return problems;
    }

    public static PackEntry? Find(IEnumerable<PackEntry> entries, string path)
    {
        uint h = Djb2(path);
        // The first row with the hash wins; later rows with the same hash are never returned.
        foreach (var e in entries) if (e.Hash == h) return e;
        return null;
    }
}
