using System.Security.Cryptography;
using BRATEVIA.Stubs;

namespace BRATEVIA.Manifest.Tests;

/// <summary>A channel published by the release-pipeline stand-in, read back and installed as the launcher does it.</summary>
public sealed class ChannelTests : IDisposable
{
    /// <summary>
    /// Generated once for the class; Publish signs with it and Load checks against its public half
    /// unless a test passes another key.
    /// </summary>
    private static readonly ManifestSigning.KeyPair Key = ManifestSigning.GenerateKeyPair();
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    private (ChannelManifest M, string Base) Publish(string source, long sequence, string channel = "unity")
    {
        // The channel and sequence are both in the folder name, so v1 and v2 of one channel land
        // in separate bases and an update reads only the new one.
        var at = _tmp[$"pub/{channel}{sequence}"];
        Directory.CreateDirectory(at);
        ReleasePipeline.Publish(_tmp[source], at, channel, sequence, "1." + sequence, "Game/Unity.exe", Key);
        // Reading back through LoadVerified, not using the returned object, makes every test also
        // check the signature and channel round trip.
        return (Load(at, channel), at);
    }

    private static ChannelManifest Load(string at, string channel, string? publicKeyPem = null) =>
        ChannelManifest.LoadVerified(File.ReadAllBytes(Path.Combine(at, "manifest.json")),
            File.ReadAllText(Path.Combine(at, "manifest.sig")), publicKeyPem ?? Key.PublicKeyPem, channel);

    private static ChannelInstaller Installer(string root, ChannelManifest m, string at) =>
        new(root, m, (c, ct) => File.ReadAllBytesAsync(Path.Combine(at, m.ChunkUrl(c)), ct));

    private void AssertSame(string source, string root, ChannelManifest m)
    {
        foreach (var f in m.Files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(_tmp[source], f.Path)), File.ReadAllBytes(Path.Combine(root, f.Path)));
    }

    [Fact]
    public async Task PublishedChannelInstallsIntoAnEmptyFolder()
    {
        _tmp.Write("v1/Game/Unity.exe", TestData.Random(700_000, 1));
        _tmp.Write("v1/Game/Data/level.bin", TestData.Random(3_000_000, 2));
        var (m, at) = Publish("v1", 1);
        var root = _tmp["install"];

        var report = await Installer(root, m, at).InstallAsync(fullVerify: false);

        AssertSame("v1", root, m);
        Assert.Equal((2, 0, 0), (report.FilesBuilt, report.FilesKept, report.FilesRemoved));
        // Into an empty folder nothing can be reused, so the download equals the whole
        // DownloadSize.
        Assert.Equal(ChannelInstaller.DownloadSize(m), report.BytesDownloaded);
        Assert.Equal("1.1", ChannelInstaller.LoadState(root)!.Version);
        Assert.Equal("Game/Unity.exe", ChannelInstaller.LoadState(root)!.Exe);
        Assert.True(ChannelInstaller.IsUpToDate(root, m));
        Assert.Equal(0, ChannelInstaller.EstimateBytesToGet(root, m));

        var again = await Installer(root, m, at).InstallAsync(fullVerify: false);
        // 0L matches the long BytesDownloaded; with a plain 0 the tuple types would differ and the
        // equality would fail.
        Assert.Equal((0, 2, 0L), (again.FilesBuilt, again.FilesKept, again.BytesDownloaded));
    }

    [Fact]
    public async Task AnUpdateDownloadsOnlyTheChunksThatChanged()
    {
        var old = TestData.Random(6_000_000, 3);
        _tmp.Write("v1/world.bin", old);
        // 100 bytes go in at offset 1000, well inside the first chunk of at least 262,144 bytes,
        // so the chunk boundaries realign within a chunk or two and most later chunks keep their
        // hashes.
        _tmp.Write("v2/world.bin", TestData.Insert(old, 1000, TestData.Random(100, 4)));
        // The estimate skips only whole files that are in place, so one file stays as it is.
        _tmp.Write("v1/sky.bin", TestData.Random(2_000_000, 11));
        _tmp.Write("v2/sky.bin", TestData.Random(2_000_000, 11));
        var (m1, at1) = Publish("v1", 1);
        var (m2, at2) = Publish("v2", 2);
        var root = _tmp["install"];
        await Installer(root, m1, at1).InstallAsync(false);
        Assert.False(ChannelInstaller.IsUpToDate(root, m2));
        Assert.True(ChannelInstaller.EstimateBytesToGet(root, m2) < ChannelInstaller.DownloadSize(m2));

        var report = await Installer(root, m2, at2).InstallAsync(false);

        AssertSame("v2", root, m2);
        Assert.Equal(1, report.FilesBuilt);
        Assert.Equal(1, report.FilesKept);
        // Only the changed chunks come over the wire; the unchanged ones come from the old
        // world.bin, hence more than half reused.
        Assert.True(report.BytesDownloaded < old.Length / 2);
        Assert.True(report.BytesReused > old.Length / 2);
        Assert.True(ChannelInstaller.IsUpToDate(root, m2));
    }

    [Fact]
    public async Task FullVerifyRebuildsADamagedFileAndRemovesStrays()
    {
        _tmp.Write("v1/a.bin", TestData.Random(500_000, 5));
        _tmp.Write("v1/b.bin", TestData.Random(500_000, 6));
        var (m, at) = Publish("v1", 1);
        var root = _tmp["install"];
        await Installer(root, m, at).InstallAsync(false);
        // Damaged behind the recorded stamp: only a full verify can notice.
        var a = Path.Combine(root, "a.bin");
        var stamp = File.GetLastWriteTimeUtc(a);
        // OpenWrite does not truncate, so this changes only the first byte and keeps the size the
        // state file recorded.
        using (var fs = File.OpenWrite(a)) fs.WriteByte(0x42);
        File.SetLastWriteTimeUtc(a, stamp);
        _tmp.Write("install/old/left.bin", [1, 2, 3]);
        Assert.True(ChannelInstaller.IsUpToDate(root, m));

        var report = await Installer(root, m, at).InstallAsync(fullVerify: true);

        AssertSame("v1", root, m);
        // a.bin is rebuilt, b.bin kept, and old/left.bin, which no manifest lists, is removed
        // together with its folder.
        Assert.Equal((1, 1, 1), (report.FilesBuilt, report.FilesKept, report.FilesRemoved));
        Assert.False(Directory.Exists(Path.Combine(root, "old")));
    }

    [Fact]
    public void LoadVerifiedAndDecodeRefuseWhatWasNotPublished()
    {
        _tmp.Write("v1/a.bin", TestData.Random(300_000, 7));
        var (m, at) = Publish("v1", 1);
        var bytes = File.ReadAllBytes(Path.Combine(at, "manifest.json"));
        var sig = File.ReadAllText(Path.Combine(at, "manifest.sig"));
        // Flipping one bit of the signed bytes must fail the signature before any parsing happens.
        bytes[^3] ^= 1;
        Assert.Throws<CryptographicException>(() => ChannelManifest.LoadVerified(bytes, sig, Key.PublicKeyPem, "unity"));
        Assert.Throws<CryptographicException>(() => Load(at, "unity", ManifestSigning.GenerateKeyPair().PublicKeyPem));
        // The signature is valid here; only the channel name differs, which gives
        // InvalidDataException rather than CryptographicException.
        Assert.Throws<InvalidDataException>(() => Load(at, "beta"));

        var c = m.Files[0].Chunks[0];
        var blob = File.ReadAllBytes(Path.Combine(at, m.ChunkUrl(c)));
        Assert.Equal(c.S, ChunkStore.Decode(blob, c).Length);
        // A truncated blob or random bytes must be refused, whether by zstd or by the size and
        // hash check.
        Assert.Throws<InvalidDataException>(() => ChunkStore.Decode(blob[..^10], c));
        Assert.Throws<InvalidDataException>(() => ChunkStore.Decode(TestData.Random(100, 8), c));
    }

    [Fact]
    public void ContentChunkerCutsByContent()
    {
        var data = TestData.Random(12_000_000, 9);
        var a = ContentChunker.CutFile(_tmp.Write("a.bin", data), null, default);
        var again = ContentChunker.CutFile(_tmp.Write("copy.bin", data), null, default);
        var b = ContentChunker.CutFile(_tmp.Write("b.bin", TestData.Insert(data, 6_000_000, TestData.Random(5000, 10))), null, default);

        // ChunkedFile's record equality would compare the Chunks lists by reference, so the lists
        // are compared element by element.
        Assert.Equal(a, again, (x, y) => x.Size == y.Size && x.Sha256 == y.Sha256 && x.Chunks.SequenceEqual(y.Chunks));
        Assert.Equal(Hashing.Sha256Hex(data), a.Sha256);
        // 12,000,000 bytes at the 4 MiB cap already force at least three chunks; more than four
        // shows that content boundaries are found.
        Assert.True(a.Chunks.Count > 4);
        // The last chunk is left out because it ends at end of file and may be shorter than
        // MinSize.
        Assert.All(a.Chunks.SkipLast(1), c => Assert.InRange(c.Size, ContentChunker.MinSize, ContentChunker.MaxSize));
        Assert.Equal(data.Length, a.Chunks.Sum(c => (long)c.Size));
        // Before the insertion the chunks are the same; after it, all but the one or two around it.
        var before = a.Chunks.TakeWhile(c => c.Offset + c.Size <= 6_000_000).ToList();
        Assert.Equal(before, b.Chunks.Take(before.Count));
        var changed = b.Chunks.Select(c => c.Sha256).Except(a.Chunks.Select(c => c.Sha256)).Count();
        Assert.InRange(changed, 1, 2);
        // Offsets after the insertion are shifted by 5000, so only the hash of the last chunk is
        // compared.
        Assert.Equal(a.Chunks[^1].Sha256, b.Chunks[^1].Sha256);
    }
}
