/*
 * Exercises the Unity alpha path against the local test portal: publishing a signed channel,
 * fetching and installing it the way the launcher does, refusing an older sequence, and working
 * out the start plan from the site phase or a cached one. Each test instance owns its own
 * temporary folder, disposed with the instance. PublishUnity writes a two-file build into that
 * folder and republishes the channel under the sequence it is given.
 */
using BRATEVIA.Stubs;

namespace EvreRia.Tests;

public sealed class UnityTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The same seeds give the same build bytes on every call, so only the sequence and the version
    /// string differ between publishes; sequence 3 gives version "0.3".
    /// </summary>
    private ChannelManifest PublishUnity(long sequence)
    {
        _tmp.Write("build/BRATEVIAUnity.exe", TestData.Random(400_000, 1));
        _tmp.Write("build/Data/world.bin", TestData.Random(1_500_000, 2));
        var at = Path.Combine(Portal.Folder, "updates", UnityAlphaClient.Channel);
        // Clearing the channel folder first leaves only this publish on the host, so a later
        // publish of sequence 2 replaces the manifest for sequence 3 instead of sitting beside it.
        if (Directory.Exists(at)) Directory.Delete(at, true);
        Directory.CreateDirectory(at);
        return ReleasePipeline.Publish(_tmp["build"], at, UnityAlphaClient.Channel, sequence, "0." + sequence, "BRATEVIAUnity.exe", Portal.Key);
    }

    [Fact]
    public async Task TheAlphaKeyCheckRefusesAndTellsAnOutageApart()
    {
        // A key of exactly KeyLength characters passes the shape check, yet the portal refuses it,
        // while a closed site must yield Unreachable rather than Refused.
        var key = new string('k', UnityAlphaClient.KeyLength);
        Assert.True(UnityAlphaClient.IsWellFormedKey(key));
        Assert.Equal(UnityAlphaClient.KeyCheck.Refused, (await UnityAlphaClient.CheckKeyAsync(Portal.Site, key, default)).check);
        Assert.Equal(UnityAlphaClient.KeyCheck.Unreachable, (await UnityAlphaClient.CheckKeyAsync(Portal.ClosedSite(), key, default)).check);
    }

    [Fact]
    public async Task TheUnityChannelIsFetchedAndInstalledAsTheLauncherDoesIt()
    {
        PublishUnity(3);
        var versionFolder = _tmp["version"];
        Directory.CreateDirectory(versionFolder);
        // The version folder is empty, so nothing has been accepted yet and sequence 3 is taken.
        var src = await UnityAlphaClient.FetchManifestAsync(UnityAlphaClient.AcceptedSequence(versionFolder));
        Assert.Equal((3L, Portal.Updates + "unity/"), (src!.Manifest.Sequence, src.BaseUrl));

        var root = UnityAlphaClient.InstallRoot(_tmp["game"]);
        var installer = new ChannelInstaller(root, src.Manifest, (c, ct) => UnityAlphaClient.FetchChunkAsync(src, c, ct), 12);
        var report = await installer.InstallAsync(false);
        // Recording the accepted sequence after the install is what makes the later sequence-2
        // manifest fail.
        UnityAlphaClient.SetAcceptedSequence(versionFolder, src.Manifest.Sequence);

        // The two files built are the executable and world.bin.
        Assert.Equal(2, report.FilesBuilt);
        Assert.True(ChannelInstaller.IsUpToDate(root, src.Manifest));
        Assert.Equal(File.ReadAllBytes(_tmp["build/Data/world.bin"]), File.ReadAllBytes(Path.Combine(root, "Data", "world.bin")));

        // An older channel, validly signed, is refused once a newer one was accepted.
        PublishUnity(2);
        // The accepted sequence is now 3, and the host offers 2, so the fetch throws even though
        // the signature checks out.
        await Assert.ThrowsAsync<InvalidDataException>(() => UnityAlphaClient.FetchManifestAsync(UnityAlphaClient.AcceptedSequence(versionFolder)));

        // A chunk the host lacks fails at once, without the retries an outage gets.
        var missing = new ChunkRef { H = new string('0', 64), S = 1, StoredSize = 1 };
        // The 1.5-second bound shows that the hash of 64 zeros, never published, failed without
        // any retry delay.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAsync<InvalidDataException>(() => UnityAlphaClient.FetchChunkAsync(src, missing, default));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1.5));
    }

    [Fact]
    public async Task ThePhaseComesFromTheSiteOrTheCache()
    {
        Assert.Equal(UnityPhase.Alpha, await UnityAccessCheck.FetchAsync(ManifestClient.Http, Portal.Site, default));
        // A path the site lacks still gives Alpha, but a closed site gives null.
        Assert.Equal(UnityPhase.Alpha, await UnityAccessCheck.FetchAsync(ManifestClient.Http, Portal.Site + "no-such-site", default));
        Assert.Null(await UnityAccessCheck.FetchAsync(ManifestClient.Http, Portal.ClosedSite(), default));

        // Parse trims the value and ignores case; an empty string, a non-object, a non-string
        // phase, an unknown name or malformed JSON each give null.
        Assert.Equal(UnityPhase.Beta, UnityAccessCheck.Parse("{\"phase\":\" Beta \"}"));
        Assert.Equal(UnityPhase.Alpha, UnityAccessCheck.Parse("{\"phase\":\"ALPHA\"}"));
        foreach (var json in new[] { "", "[]", "{\"phase\":1}", "{\"phase\":\"gamma\"}", "{not json" })
            Assert.Null(UnityAccessCheck.Parse(json));

        // A known site phase decides the plan. With no site answer, a cached Beta gives Beta, and
        // a cached Alpha gives AlphaKey only when the third argument is true. Any other case gives
        // CantReach.
        Assert.Equal(UnityAccessCheck.StartPlan.Beta, UnityAccessCheck.Plan(UnityPhase.Beta, UnityPhase.Alpha, false));
        Assert.Equal(UnityAccessCheck.StartPlan.AlphaKey, UnityAccessCheck.Plan(UnityPhase.Alpha, UnityPhase.Beta, false));
        Assert.Equal(UnityAccessCheck.StartPlan.Beta, UnityAccessCheck.Plan(null, UnityPhase.Beta, false));
        Assert.Equal(UnityAccessCheck.StartPlan.AlphaKey, UnityAccessCheck.Plan(null, UnityPhase.Alpha, true));
        Assert.Equal(UnityAccessCheck.StartPlan.CantReach, UnityAccessCheck.Plan(null, UnityPhase.Alpha, false));
        Assert.Equal(UnityAccessCheck.StartPlan.CantReach, UnityAccessCheck.Plan(null, null, true));

        // A fresh folder holds no cached phase. Once Beta is saved it loads back, and Decide falls
        // back to it when the site phase is null.
        Assert.Null(UnityAccessCheck.LoadCached(_tmp.Root));
        UnityAccessCheck.SaveCached(_tmp.Root, UnityPhase.Beta);
        Assert.Equal(UnityPhase.Beta, UnityAccessCheck.LoadCached(_tmp.Root));
        Assert.Equal(UnityPhase.Beta, UnityAccessCheck.Decide(null, UnityAccessCheck.LoadCached(_tmp.Root)));
    }
}
