/*
 * Tests the patch installer end to end: extracting a zip into a temp game folder, running the
 * archive tool to import into Pack01, and removing the tool, Import folder and example script
 * afterwards. The archive tool is a shell script that logs its working folder and arguments, so
 * tests can see how it was run and how often. A zip with a forbidden entry must fail before
 * anything is written, and a pending cleanup list left in the version folder is replayed by
 * RetryPendingCleanup.
 */
using System.IO.Compression;

namespace EvreRia.Tests;

public sealed class PatchInstallerTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    private string Zip(params (string Name, byte[] Data)[] entries)
    {
        // A new name per call keeps the zips of one test apart.
        var path = _tmp[$"patch{Guid.NewGuid():N}.zip"];
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
            using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return path;
    }

    /// <summary>A stand-in archive tool: records where it ran and with what, then exits with the code given.</summary>
    private static string Tool(int exitCode) => $"echo \"$PWD|$*\" >> \"$PWD/tool_runs.txt\"\nexit {exitCode}";

    [Fact]
    public async Task APatchIsExtractedImportedAndCleanedUp()
    {
        var game = _tmp["game"];
        var versionFolder = _tmp["game/version"];
        // same.bin already holds the same bytes, so extraction lists it as unchanged instead of
        // written.
        _tmp.Write("game/Data/Bin/same.bin", [1, 2, 3]);
        var zip = Zip(("Data/Bin/same.bin", [1, 2, 3]), ("Data/Bin/new.bin", [4]),
                      ("Data/Pack03.hf", new byte[64]), ("Data/Pack03.pf", new byte[1 << 20]),
                      ("Data/Import/Pack01/item.bin", [5]), ("Data/ELVOFEN_Archive_Tool.exe", System.Text.Encoding.ASCII.GetBytes("#!/bin/sh\n" + Tool(0) + "\n")), ("Data/import_example.cmd", [6]));
        var log = new List<string>();

        // skipPack03 leaves both Pack03 files out, and written files come back in zip order.
        var extraction = PatchInstaller.Extract(zip, game, skipPack03: true, log.Add);

        Assert.Equal(["Data/Bin/same.bin"], extraction.Unchanged);
        Assert.Equal(["Data/Bin/new.bin", "Data/Import/Pack01/item.bin", "Data/ELVOFEN_Archive_Tool.exe", "Data/import_example.cmd"], extraction.Written);
        Assert.Equal(["Data/Import/Pack01/item.bin"], extraction.ImportFiles);
        Assert.True(extraction.HadImportExample);
        Assert.Equal(Path.Combine(game, "Data", "ELVOFEN_Archive_Tool.exe"), extraction.ArchiveTool);
        Assert.False(File.Exists(Path.Combine(game, "Data", "Pack03.pf")));
        Assert.Equal([4], File.ReadAllBytes(Path.Combine(game, "Data", "Bin", "new.bin")));

        // Marks the extracted tool rwxr-xr-x so the shell can run it outside Windows.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(extraction.ArchiveTool!, (UnixFileMode)0b111_101_101);
        await PatchInstaller.ImportIntoPack01Async(game, extraction, _ => { }, log.Add);
        var data = Path.Combine(game, "Data");
        // The tool ran once, from the Data folder, with -i Pack01.hf Import.
        Assert.Equal(data + "|-i Pack01.hf Import", File.ReadAllText(Path.Combine(data, "tool_runs.txt")).Trim());

        // Cleanup removes the import leftovers but keeps patched files, and leaves no pending
        // cleanup list behind.
        PatchInstaller.CleanupAfterPatch(game, extraction, versionFolder);
        Assert.False(Directory.Exists(Path.Combine(data, "Import")));
        Assert.False(File.Exists(extraction.ArchiveTool));
        Assert.False(File.Exists(Path.Combine(data, "import_example.cmd")));
        Assert.True(File.Exists(Path.Combine(data, "Bin", "new.bin")));
        Assert.False(File.Exists(Path.Combine(versionFolder, PatchInstaller.PendingCleanupFileName)));
    }

    [Fact]
    public void AZipWithAProblemIsRefusedBeforeAnythingIsWritten()
    {
        var zip = Zip(("Data/Bin/a.bin", [1]), ("BRATEVIA.exe", [2]));
        // The exe at the zip root breaks the outside-Data rule; the test then checks that not even
        // the allowed a.bin was written.
        var e = Assert.Throws<InvalidDataException>(() => PatchInstaller.Extract(zip, _tmp["game"], false, _ => { }));
        Assert.Contains("outside Data/", e.Message);
        Assert.False(Directory.Exists(_tmp["game/Data"]));
    }

    [Fact]
    public async Task AToolThatKeepsFailingThrowsAfterThreeTries()
    {
        var tool = Portal.Script(_tmp["game/Data/ELVOFEN_Archive_Tool.exe"], Tool(3));
        // Only the tool path is set, which is all the import step needs here.
        var extraction = new PatchExtraction { ArchiveTool = tool };

        var e = await Assert.ThrowsAsync<IOException>(() => PatchInstaller.ImportIntoPack01Async(_tmp["game"], extraction, _ => { }, _ => { }));

        Assert.Contains("exit code 3", e.Message);
        // Three logged runs: the tool is tried three times before the exit code is reported.
        Assert.Equal(3, File.ReadAllLines(_tmp["game/Data/tool_runs.txt"]).Length);
    }

    [Fact]
    public void RetryPendingCleanupRemovesWhatTheListNames()
    {
        _tmp.Write("game/Data/Import/Pack01/x.bin", [1]);
        _tmp.Write("game/Data/ELVOFEN_Archive_Tool.exe", [2]);
        // The list names paths relative to the game folder, one per line.
        _tmp.Write("game/version/" + PatchInstaller.PendingCleanupFileName, "Data/Import\nData/ELVOFEN_Archive_Tool.exe\n"u8.ToArray());

        PatchInstaller.RetryPendingCleanup(_tmp["game"], _tmp["game/version"]);

        Assert.False(Directory.Exists(_tmp["game/Data/Import"]));
        Assert.False(File.Exists(_tmp["game/Data/ELVOFEN_Archive_Tool.exe"]));
        Assert.False(File.Exists(_tmp["game/version/" + PatchInstaller.PendingCleanupFileName]));
    }
}
