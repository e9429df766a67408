/*
 * Checks that InstallVerifier.Verify checks each manifest file on disk by presence, size and
 * SHA-256, and checks the Pack01 pair against a stored fingerprint only when deepDbCheck is set.
 * One test takes a temp game folder from a clean install through three kinds of file damage and
 * then a changed pack byte.
 */
namespace BRATEVIA.Manifest.Tests;

public sealed class InstallVerifierTests : IDisposable
{
    private readonly TempFolder _game = new();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Writes the bytes into the game folder and returns a manifest entry that matches them, so
    /// every file starts out valid.
    /// </summary>
    private FileEntry Entry(string rel, byte[] data)
    {
        _game.Write(rel, data);
        return new FileEntry { Path = rel, Size = data.Length, Sha256 = Hashing.Sha256Hex(data) };
    }

    [Fact]
    public void FilesAreReportedByKindAndPack01Apart()
    {
        var m = new UpdateManifest();
        m.Files.AddRange([Entry("BRATEVIA.exe", [1, 2, 3]), Entry("Data/a.bin", [4, 5]), Entry("Data/b.bin", [6, 7]), Entry("Data/ok.bin", [8])]);
        var (hf, pf) = TestData.Pack(("Data/x.bin", TestData.Random(300, 1)), ("Data/y.bin", TestData.Random(200, 2)));
        _game.Write("Data/Pack01.hf", hf);
        var pfPath = _game.Write("Data/Pack01.pf", pf);
        m.Pack01 = PackFingerprint.Compute(_game["Data/Pack01.hf"], pfPath, "Data/Pack01.hf");
        var seen = new List<string>();

        Assert.True(InstallVerifier.Verify(_game.Root, m, deepDbCheck: true, seen.Add).Ok);
        Assert.Contains("Data/ok.bin", seen);

        File.Delete(_game["BRATEVIA.exe"]);
        // a.bin grows from 2 to 3 bytes while b.bin keeps 2 bytes with new content, giving one
        // size and one hash mismatch; issues come back in manifest order.
        _game.Write("Data/a.bin", [4, 5, 6]);
        _game.Write("Data/b.bin", [6, 8]);
        var report = InstallVerifier.Verify(_game.Root, m, deepDbCheck: false);
        Assert.Equal([(IssueKind.Missing, "BRATEVIA.exe"), (IssueKind.SizeMismatch, "Data/a.bin"), (IssueKind.HashMismatch, "Data/b.bin")],
                     report.Issues.Select(i => (i.Kind, i.Path)));
        Assert.False(report.FilesOk);
        Assert.StartsWith("Data/b.bin: ", report.Issues[2].ToString());

        m.Files.Clear();
        // Byte 10 lies inside x.bin, the first 300-byte blob, so only the deep check can notice
        // it.
        pf[10] ^= 0xFF;
        File.WriteAllBytes(pfPath, pf);
        Assert.True(InstallVerifier.Verify(_game.Root, m, deepDbCheck: false).Ok);
        var deep = InstallVerifier.Verify(_game.Root, m, deepDbCheck: true);
        Assert.Equal(IssueKind.Pack01, Assert.Single(deep.Issues).Kind);
        Assert.True(deep.FilesOk);
        Assert.False(deep.Pack01Ok);
        // An empty fingerprint path turns the pack check off even in deep mode.
        m.Pack01.Path = "";
        Assert.True(InstallVerifier.Verify(_game.Root, m, deepDbCheck: true).Ok);
    }
}
