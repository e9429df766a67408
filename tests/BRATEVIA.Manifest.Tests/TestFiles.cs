/*
 * Test helpers: a temp folder that removes itself, seeded random bytes, and a builder for a pack
 * index and data pair in the layout PackIndex reads.
 */
using System.Buffers.Binary;

namespace BRATEVIA.Manifest.Tests;

/// <summary>A fresh folder under the temp folder, removed when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder with a bratevia- prefix.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("bratevia-").FullName;

    public string this[string rel] => Path.Combine(Root, rel);

    public string Write(string rel, byte[] data)
    {
        var p = this[rel];
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>
    /// An IOException while deleting is swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public static class TestData
{
    /// <summary>
    /// The same size and seed always give the same bytes, so failures reproduce.
    /// </summary>
    public static byte[] Random(int size, int seed)
    {
        var b = new byte[size];
        new Random(seed).NextBytes(b);
        return b;
    }

    public static byte[] Insert(byte[] data, int at, byte[] extra) => [.. data[..at], .. extra, .. data[at..]];

    /// <summary>A Pack01-style pair: a version 0x10 index with one row per blob, the blobs back to back.</summary>
    public static (byte[] Hf, byte[] Pf) Pack(params (string Path, byte[] Blob)[] blobs)
    {
        // Header holds the version at byte 0 and the row count at byte 4; in each row the first
        // four bytes stay zero, then come two copies of the blob length, the path's Djb2 and a
        // 64-bit offset.
        var hf = new byte[PackIndex.HeaderSize + blobs.Length * PackIndex.EntrySize];
        BinaryPrimitives.WriteUInt32LittleEndian(hf, PackIndex.SupportedVersion);
        BinaryPrimitives.WriteInt32LittleEndian(hf.AsSpan(4), blobs.Length);
        long offset = 0;
        for (int i = 0; i < blobs.Length; i++)
        {
            var row = hf.AsSpan(PackIndex.HeaderSize + i * PackIndex.EntrySize);
            BinaryPrimitives.WriteUInt32LittleEndian(row[4..], (uint)blobs[i].Blob.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(row[8..], (uint)blobs[i].Blob.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(row[12..], PackIndex.Djb2(blobs[i].Path));
            BinaryPrimitives.WriteInt64LittleEndian(row[16..], offset);
            // Offsets are running sums: blobs of 10 and 20 bytes sit at 0 and 10.
            offset += blobs[i].Blob.Length;
        }
        return (hf, blobs.SelectMany(b => b.Blob).ToArray());
    }
}
