using System.ComponentModel;

namespace EvreRia.Tests;

public sealed class ServicesTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    private static byte[] PublishManifest(long sequence)
    {
        // Signed with the portal key, whose KeyId the manifest names, so it verifies.
        var m = new UpdateManifest { Sequence = sequence, KeyId = Portal.Key.KeyId, Server = new ServerEndpoint { Host = "127.0.0.1", Port = 7029 } };
        var bytes = ManifestSigning.CanonicalBytes(m);
        Portal.Write("updates/manifest.json", bytes);
        Portal.Write("updates/manifest.sig", System.Text.Encoding.ASCII.GetBytes(ManifestSigning.Sign(bytes, Portal.Key.PrivateKeyPem)));
        return bytes;
    }

    [Fact]
    public async Task ManifestClientFetchesOnlyASignedCurrentManifest()
    {
        var bytes = PublishManifest(5);
        // The argument is the last accepted sequence; 5 against a manifest of 5 is accepted.
        var source = await ManifestClient.FetchAsync(5);
        Assert.Equal((5L, Portal.Updates), (source!.Manifest.Sequence, source.BaseUrl));
        Assert.Equal("127.0.0.1:7029", source.Manifest.Server!.ToString());

        // A replayed manifest: validly signed, but older than the accepted one.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestClient.FetchAsync(6));

        // Changing a signed byte after signing makes verification fail, so the fetch throws.
        bytes[^5] ^= 1;
        Portal.Write("updates/manifest.json", bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestClient.FetchAsync(0));

        File.Delete(Path.Combine(Portal.Folder, "updates", "manifest.json"));
        // A missing manifest gives null instead of an exception.
        Assert.Null(await ManifestClient.FetchAsync(0));
    }

    [Fact]
    public async Task VerifiedDownloadAcceptsOnlyTheExpectedBytes()
    {
        var lines = new List<string>();
        // Log is static; each download writes its first line there, checked below in download
        // order.
        VerifiedDownload.Log = lines.Add;
        var big = TestData.Random(5_000_000, 1);
        var small = TestData.Random(100_000, 2);
        Portal.Write("files/big.bin", big);
        Portal.Write("files/small.bin", small);

        await VerifiedDownload.DownloadAsync(Portal.Site + "files/big.bin", _tmp["big.bin"], big.Length, Hashing.Sha256Hex(big));
        await VerifiedDownload.DownloadAsync(Portal.Site + "files/small.bin", _tmp["small.bin"], small.Length, Hashing.Sha256Hex(small));

        Assert.Equal(big, File.ReadAllBytes(_tmp["big.bin"]));
        Assert.Equal(small, File.ReadAllBytes(_tmp["small.bin"]));
        // The 5 MB file is fetched over 10 connections, the 100 kB one as a single stream.
        Assert.Contains("10 connections", lines[0]);
        Assert.Contains("(single stream)", lines[1]);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            VerifiedDownload.DownloadAsync(Portal.Site + "files/small.bin", _tmp["bad.bin"], small.Length, Hashing.Sha256Hex(big)));
        // A hash mismatch throws and leaves no bad.bin nor any partial file with that prefix.
        Assert.Empty(Directory.GetFiles(_tmp.Root, "bad.bin*"));
    }

    [Fact]
    public void LastServerIsReadOnlyWhenItNamesAUsableServer()
    {
        var store = new LocalVersionStore(_tmp.Root);
        Assert.Null(store.LastServer);
        store.LastServer = new ServerEndpoint { Host = "game-host.example", Port = 7029 };
        Assert.Equal("game-host.example:7029", store.LastServer!.ToString());
        store.LastServer = null;
        // Assigning null leaves the stored server in place.
        Assert.NotNull(store.LastServer);
        // Missing port, missing host, non-numeric port, a port above 65535 and a host with a space
        // each read back as null.
        foreach (var raw in new[] { "game-host.example", ":7029", "game-host.example:port", "game-host.example:70000", "a b:7029" })
        {
            // The store reads server.txt in its folder on each access, so rewriting the file
            // changes the result.
            File.WriteAllText(_tmp["server.txt"], raw);
            Assert.Null(store.LastServer);
        }
    }

    [Fact]
    public void IsVirusErrorFindsAnAntivirusRefusalAnywhereInTheChain()
    {
        // Inner exceptions are searched as well as the outer one; only the codes and exception
        // type asserted true here count as refusals.
        Assert.True(SafeFile.IsVirusError(new Win32Exception(225)));
        Assert.True(SafeFile.IsVirusError(new Exception("outer", new IOException("blocked", unchecked((int)0x800700E2)))));
        Assert.True(SafeFile.IsVirusError(new ArchiveToolBlockedException("blocked")));
        Assert.False(SafeFile.IsVirusError(new Win32Exception(5)));
        Assert.False(SafeFile.IsVirusError(new IOException("denied", unchecked((int)0x80070005))));
    }
}
