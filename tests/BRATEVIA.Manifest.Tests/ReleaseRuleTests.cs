/*
 * Unit tests for the manifest library's release rules: signing and loading a manifest, parsing it
 * and looking up entries, planning which updates apply, reading and validating a pack index,
 * fingerprinting Pack01, inspecting and extracting patch zips, and checking a server endpoint.
 * Each test builds its inputs in memory or in a temp folder and asserts on returned values,
 * problem texts or thrown exception types. Problem lists are compared by exact text where the
 * wording is the rule, and by substring otherwise.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BRATEVIA.Manifest.Tests;

public sealed class ManifestSigningTests
{
    /// <summary>
    /// Generated once for the class; a second pair made inside the test plays the part of a foreign
    /// key.
    /// </summary>
    private static readonly ManifestSigning.KeyPair Key = ManifestSigning.GenerateKeyPair();

    [Fact]
    public void OnlyTheExactSignedBytesOfTheKeyLoad()
    {
        var m = new UpdateManifest { Sequence = 9, KeyId = Key.KeyId, Publisher = "release" };
        var bytes = ManifestSigning.CanonicalBytes(m);
        var sig = ManifestSigning.Sign(bytes, Key.PrivateKeyPem);

        // A trailing newline on the signature is tolerated, and the verified manifest keeps the
        // signed sequence.
        Assert.Equal(9, ManifestSigning.LoadVerified(bytes, sig + "\n", Key.PublicKeyPem).Sequence);
        Assert.Equal("release", UpdateManifest.FromBytes(bytes).Publisher);
        // The canonical form holds no carriage return, so its bytes don't depend on the platform's
        // line endings.
        Assert.DoesNotContain((byte)'\r', bytes);

        var changed = (byte[])bytes.Clone();
        // Flipping one bit of the second-to-last byte fails verification, which throws rather than
        // returning null.
        changed[^2] ^= 1;
        Assert.Throws<CryptographicException>(() => ManifestSigning.LoadVerified(changed, sig, Key.PublicKeyPem));
        var other = ManifestSigning.GenerateKeyPair();
        Assert.Throws<CryptographicException>(() => ManifestSigning.LoadVerified(bytes, sig, other.PublicKeyPem));
        // Verify reports a malformed signature as false instead of throwing.
        Assert.False(ManifestSigning.Verify(bytes, "not base64!", Key.PublicKeyPem));

        // Signed with the right key, but naming another one.
        var wrongId = ManifestSigning.CanonicalBytes(new UpdateManifest { KeyId = other.KeyId });
        // LoadVerified also compares the manifest's KeyId with the key it is given, so a valid
        // signature alone is not enough.
        Assert.Throws<CryptographicException>(() => ManifestSigning.LoadVerified(wrongId, ManifestSigning.Sign(wrongId, Key.PrivateKeyPem), Key.PublicKeyPem));
        // KeyIdOf gives the same id when the PEM uses CRLF line endings.
        Assert.Equal(Key.KeyId, ManifestSigning.KeyIdOf(Key.PublicKeyPem.Replace("\n", "\r\n")));
    }
}

public sealed class UpdateManifestTests
{
    [Fact]
    public void FromBytesRefusesANewerSchemaAndNull()
    {
        // A schema above the current one is refused, and so is a JSON null document.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.FromJson("{\"schema\": 2}"));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.FromJson("null"));
        // Comments and a trailing comma are accepted, and a document without a schema field is
        // read as the current schema.
        Assert.Equal(UpdateManifest.CurrentSchema, UpdateManifest.FromJson("{/* old */ \"Sequence\": 3,}").Schema);
    }

    [Fact]
    public void FileAndLatestPatchLookUp()
    {
        var m = new UpdateManifest { Files = [new FileEntry { Path = "DATA/Pack01.hf", Size = 1 }] };
        Assert.Null(m.LatestPatch);
        // Lookup ignores case, a leading separator, and backslash versus slash.
        Assert.Same(m.Files[0], m.File(@"\DATA\Pack01.hf"));
        Assert.Same(m.Files[0], m.File("data/pack01.HF"));
        Assert.Null(m.File("DATA/Pack01.pf"));
        m.Patches = [new PatchEntry { Version = 4 }, new PatchEntry { Version = 7 }, new PatchEntry { Version = 5 }];
        // LatestPatch takes the highest Version, not the last listed: 4, 7, 5 gives 7.
        Assert.Equal(7, m.LatestPatch!.Version);
    }
}

public sealed class UpdatePlannerTests
{
    private static PatchEntry Patch(int version, params string[] contents) => new() { Version = version, Contents = [.. contents] };

    [Fact]
    public void PlanKeepsNewerPatchesOldestFirstAndRefusesAReplay()
    {
        var m = new UpdateManifest { Sequence = 10, Patches = [Patch(7), Patch(4), Patch(6), Patch(5)] };
        m.Launcher.Version = 16;
        m.Exe.Version = 3;

        // Local patch 5 keeps only 6 and 7, sorted upward although the manifest lists 7, 4, 6, 5;
        // the launcher is already at 16 and the exe moves from 2 to 3. An accepted sequence equal
        // to the manifest's is not a replay.
        var plan = UpdatePlanner.Plan(m, new LocalState(PatchVersion: 5, ExeVersion: 2, LauncherVersion: 16, AcceptedSequence: 10));

        Assert.Equal([6, 7], plan.Patches.Select(p => p.Version));
        Assert.False(plan.LauncherUpdate);
        Assert.Null(plan.Launcher);
        Assert.Same(m.Exe, plan.Exe);
        Assert.True(UpdatePlanner.Plan(m, new LocalState(7, 3, 16, 0)).Nothing);
        // An accepted sequence of 11 is newer than the manifest's 10, so the manifest counts as a
        // replay.
        Assert.Throws<InvalidDataException>(() => UpdatePlanner.Plan(m, new LocalState(0, 0, 0, 11)));
    }

    [Fact]
    public void Pack03IsTakenFromTheNewestPatchThatCarriesIt()
    {
        List<PatchEntry> pending = [Patch(2, "Pack03", "Import"), Patch(3, "Files"), Patch(4, "Pack03")];
        // Patch 2's Pack03 is superseded by patch 4's; patch 4 holds the newest one, and patch 3
        // carries no Pack03 at all.
        Assert.True(UpdatePlanner.Pack03Superseded(pending, pending[0]));
        Assert.False(UpdatePlanner.Pack03Superseded(pending, pending[2]));
        Assert.False(UpdatePlanner.Pack03Superseded(pending, pending[1]));
        Assert.Same(pending[2], UpdatePlanner.LatestPack03Patch(new UpdateManifest { Patches = pending }));
        Assert.Null(UpdatePlanner.LatestPack03Patch(new UpdateManifest { Patches = [Patch(3, "Files")] }));
    }
}

public sealed class PackIndexTests
{
    [Fact]
    public void ParseReadsRowsAndRefusesABrokenIndex()
    {
        var (hf, _) = TestData.Pack(("Data/a.bin", new byte[10]), ("Data/b.bin", new byte[20]));
        var rows = PackIndex.Parse(hf);
        // Each row reads back as index, a zero field, two sizes, the path's Djb2 and the offset;
        // blobs sit back to back at 0 and 10.
        Assert.Equal([new PackEntry(0, 0, 10, 10, PackIndex.Djb2("Data/a.bin"), 0), new PackEntry(1, 0, 20, 20, PackIndex.Djb2("Data/b.bin"), 10)], rows);

        // Seven bytes can't hold the count at offset 4; dropping the last byte below leaves the
        // final row short.
        Assert.Throws<InvalidDataException>(() => PackIndex.Parse(hf.AsSpan(0, 7)));
        var version = (byte[])hf.Clone();
        // Byte 0 is the low byte of the little-endian version, so this changes the version number.
        version[0] = 0x11;
        Assert.Throws<InvalidDataException>(() => PackIndex.Parse(version));
        Assert.Throws<InvalidDataException>(() => PackIndex.Parse(hf.AsSpan(0, hf.Length - 1)));
    }

    [Fact]
    public void ValidateReportsEachBrokenRule()
    {
        var good = new PackEntry(0, 0, 10, 10, PackIndex.Djb2(PackIndex.RequiredPack03Bins[0]), 0);
        // One 10-byte blob at offset 0 in a 10-byte .pf, carrying the one required name, passes.
        Assert.Empty(PackIndex.Validate([good], 10, PackIndex.RequiredPack03Bins[..1]));
        Assert.Equal(["the index has no entries"], PackIndex.Validate([], 0));

        Assert.Contains(PackIndex.Validate([good with { Size = 0 }], 0), p => p.Contains("has size 0"));
        Assert.Contains(PackIndex.Validate([good with { Alloc = 5 }], 10), p => p.Contains("alloc 5 < size 10"));
        // Offset 5 plus size 10 ends at 15, past the 10-byte .pf.
        Assert.Contains(PackIndex.Validate([good with { Offset = 5 }], 10), p => p.Contains("lies outside the .pf"));
        // The .pf must end exactly where the last blob ends: 10 versus 12 here.
        Assert.Equal(["the last blob ends at 10 but the .pf has 12 bytes (the client reads the last blob to EOF)"], PackIndex.Validate([good], 12));
        Assert.Equal(["required file missing from the pack: " + PackIndex.RequiredPack03Bins[1]], PackIndex.Validate([good], 10, PackIndex.RequiredPack03Bins[..2]));
    }

    [Fact]
    public void Djb2SkipsSeparatorsAndFindTakesTheFirstRow()
    {
        // One djb2 step: 5381 × 33 + 'a' (97) = 177670.
        Assert.Equal(177670u, PackIndex.Djb2("a"));
        // Both separators are skipped, so both paths hash as DataBinabin; case is ignored as well.
        Assert.Equal(PackIndex.Djb2(@"Data\Bin\a.bin"), PackIndex.Djb2("DataBina/bin"));
        Assert.Equal(PackIndex.Djb2("DATA/A.BIN"), PackIndex.Djb2("data/a.bin"));
        var h = PackIndex.Djb2("Data/a.bin");
        PackEntry[] rows = [new(0, 0, 1, 1, 5, 0), new(1, 0, 2, 2, h, 1), new(2, 0, 3, 3, h, 3)];
        // Find matches by hash and returns the first of the two rows sharing it.
        Assert.Equal(1, PackIndex.Find(rows, "Data/a.bin")!.Value.Index);
        Assert.Null(PackIndex.Find(rows, "Data/b.bin"));
    }
}

public sealed class PackFingerprintTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void CheckFindsChangedBlobsIndexesAndMissingFiles()
    {
        // Sixty distinct blobs of 50 to 109 bytes, each from its own seed.
        var blobs = Enumerable.Range(0, 60).Select(i => ($"Data/f{i}.bin", TestData.Random(50 + i, i))).ToArray();
        var (hf, pf) = TestData.Pack(blobs);
        var hfPath = _tmp.Write("Pack01.hf", hf);
        var pfPath = _tmp.Write("Pack01.pf", pf);
        // The stored path drops the leading separator and turns backslashes into slashes.
        var fp = PackFingerprint.Compute(hfPath, pfPath, @"\Data\Pack01.hf");
        Assert.Equal(("Data/Pack01.hf", 60), (fp.Path, fp.EntryCount));
        Assert.Empty(fp.Check(hfPath, pfPath));

        // Flips the first byte of a blob the fingerprint samples, so the check must see it.
        var sampled = PackIndex.Parse(hf).First(e => e.Hash == fp.Samples[0].Hash);
        pf[sampled.Offset] ^= 0xFF;
        File.WriteAllBytes(pfPath, pf);
        Assert.Contains(fp.Check(hfPath, pfPath), p => p.Contains("differs from the official one"));

        var (otherHf, _) = TestData.Pack(blobs[..59]);
        File.WriteAllBytes(hfPath, otherHf);
        Assert.Contains("the pack has 59 entries, the official one has 60", fp.Check(hfPath, pfPath));

        File.Delete(pfPath);
        // With the .pf gone, that single message replaces every other check.
        Assert.Equal(["pack files are missing"], fp.Check(hfPath, pfPath));
    }
}

public sealed class PatchZipInspectorTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    private static PatchInspection Inspect(params (string, long)[] entries) => PatchZipInspector.Inspect(entries);

    [Fact]
    public void InspectAllowsOnlyWhatAPatchMayCarry()
    {
        // Size-0 directory entries, lower-case data/Import paths, the archive tool and
        // import_example.cmd are all allowed; Contents lists kinds as Pack03, Import, Files.
        var ok = Inspect(("Data/Pack03.hf", 64), ("Data/Pack03.pf", 1 << 20), ("data/Import/Pack01/x.bin", 1),
                         ("Data/ELVOFEN_Archive_Tool.exe", 1), ("Data/import_example.cmd", 1), ("Data/", 0), ("Data/Bin/a.bin", 1));
        Assert.True(ok.Ok);
        Assert.Equal(["Pack03", "Import", "Files"], ok.Contents);

        Assert.Contains("path not allowed: Data/../x.bin", Inspect(("Data/../x.bin", 1)).Problems);
        Assert.Contains(Inspect(("BRATEVIA.exe", 1)).Problems, p => p.StartsWith("outside Data/"));
        Assert.Contains(Inspect(("Data/Pack01.pf", 1)).Problems, p => p.StartsWith("pack01 must never be shipped whole"));
        Assert.Contains(Inspect(("Data/run.bat", 1)).Problems, p => p.StartsWith("executable/script not allowed"));
        Assert.Contains("Data/ELVOFEN_Archive_Tool.exe without a Data/Import folder does nothing", Inspect(("Data/ELVOFEN_Archive_Tool.exe", 1)).Problems);
        Assert.Contains("Data/Import needs Data/ELVOFEN_Archive_Tool.exe next to it", Inspect(("Data/Import/Pack01/x.bin", 1)).Problems);
        Assert.Contains("Pack03.hf and Pack03.pf must be shipped together", Inspect(("Data/Pack03.hf", 64)).Problems);
        // A zip holding only a directory entry counts as empty.
        Assert.Equal(["the zip is empty"], Inspect(("Data/", 0)).Problems);
    }

    private string Zip(params string[] names)
    {
        // A new name per call, since one test may build several zips in the same folder.
        var path = _tmp[Guid.NewGuid().ToString("N") + ".zip"];
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
            using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.ASCII.GetBytes(name));
        return path;
    }

    [Fact]
    public void ExtractToStaysInsideTheFolderAndCanSkipPack03()
    {
        var game = _tmp["game"];
        // skipPack03 drops both Pack03 files, matched regardless of case, and only written paths
        // come back.
        Assert.Equal(["Data/Bin/a.bin"], PatchZipInspector.ExtractTo(Zip("Data/Bin/a.bin", "Data/PACK03.hf", "Data/Pack03.pf"), game, skipPack03: true));
        Assert.Equal("Data/Bin/a.bin", File.ReadAllText(Path.Combine(game, "Data", "Bin", "a.bin")));
        Assert.False(File.Exists(Path.Combine(game, "Data", "Pack03.pf")));

        // An entry climbing out of the game folder throws, and nothing appears beside that folder.
        Assert.Throws<InvalidDataException>(() => PatchZipInspector.ExtractTo(Zip("../gameOld/x.bin"), game));
        Assert.False(Directory.Exists(_tmp["gameOld"]));
    }
}

public sealed class ServerEndpointTests
{
    [Fact]
    public void ProblemNamesWhatCantBeShipped()
    {
        // Problem gives null for a usable endpoint, else one reason: blank host, a URL instead of
        // a host, or port 0 or 65536.
        Assert.Null(new ServerEndpoint { Host = "game-host.example", Port = 7029 }.Problem());
        Assert.Equal("host is empty", new ServerEndpoint { Host = " ", Port = 7029 }.Problem());
        Assert.Contains("is not an IPv4 address or DNS name", new ServerEndpoint { Host = "http://x", Port = 7029 }.Problem());
        Assert.Equal("port 0 is out of range", new ServerEndpoint { Host = "game-host.example" }.Problem());
        Assert.Equal("port 65536 is out of range", new ServerEndpoint { Host = "game-host.example", Port = 65536 }.Problem());
    }
}
