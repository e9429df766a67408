using System.Security.Cryptography;

namespace BRATEVIA.Manifest;

/// <summary>
/// SHA-256 helpers shared by the manifest, the pack checks and the channel installer. Every hash
/// is written as lower-case hex; comparisons ignore case.
/// </summary>
public static class Hashing
{
    public static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>The hash of <paramref name="size"/> bytes at <paramref name="offset"/>; a range
    /// that runs past the end of the file throws EndOfStreamException.</summary>
    public static string Sha256Range(string path, long offset, uint size)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        fs.Position = offset;
        var buf = new byte[1 << 16];
        for (long left = size; left > 0;)
        {
            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n == 0) throw new EndOfStreamException($"{path}: {size} bytes at {offset} run past the end of the file");
            sha.AppendData(buf, 0, n);
            left -= n;
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    public static bool HexEquals(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
