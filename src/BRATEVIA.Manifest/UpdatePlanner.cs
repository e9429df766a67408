namespace BRATEVIA.Manifest;

/// <summary>
/// Planning is pure: manifest + installed state in, plan out. No HTTP, no disk reads.
/// </summary>
public static class UpdatePlanner
{
    public static void EnsureNotReplayed(UpdateManifest m, long acceptedSequence)
    {
        // An equal sequence is accepted, so fetching the same manifest again still works; only
        // strictly older ones are refused.
        if (m.Sequence < acceptedSequence)
            throw new InvalidDataException(
                $"manifest sequence {m.Sequence} is older than the last accepted one ({acceptedSequence}) - refusing a replayed manifest");
    }

    /// <summary>
    /// What the next Update click would do. Patches come oldest first: a file changed twice means
    /// the newer zip wins, and that only works if the older one is applied first. A manifest whose
    /// sequence is older than the last accepted one is refused.
    /// </summary>
    public static UpdatePlan Plan(UpdateManifest m, LocalState local)
    {
        // Checked first, so a replayed manifest never produces a plan.
        EnsureNotReplayed(m, local.AcceptedSequence);
        bool launcherUpdate = m.Launcher != null && m.Launcher.Version > local.LauncherVersion;
        // Strictly newer only. With version 5 installed and patches 4, 6 and 7 listed, the plan is
        // 6 then 7. Duplicate versions are both kept, in manifest order.
        var patches = m.Patches.Where(p => p.Version > local.PatchVersion).OrderBy(p => p.Version).ToList();
        bool exeUpdate = m.Exe != null && m.Exe.Version > local.ExeVersion;
        return new UpdatePlan
        {
            LauncherUpdate = launcherUpdate,
            Launcher = launcherUpdate ? m.Launcher : null,
            Patches = patches,
            ExeUpdate = exeUpdate,
            Exe = exeUpdate ? m.Exe : null,
        };
    }

    /// <summary>
    /// A pack03 patch is superseded (skip extracting it) if any *later* pending patch also carries pack03.
    /// </summary>
    public static bool Pack03Superseded(IReadOnlyList<PatchEntry> pending, PatchEntry patch)
        => patch.Contents.Contains("Pack03") && pending.Any(p => p.Version > patch.Version && p.Contents.Contains("Pack03"));

    /// <summary>The newest pack03 patch in the catalogue.</summary>
    public static PatchEntry? LatestPack03Patch(UpdateManifest m)
        => m.Patches.Where(p => p.Contents.Contains("Pack03")).MaxBy(p => p.Version);
}
