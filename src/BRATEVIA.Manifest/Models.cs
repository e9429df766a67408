namespace BRATEVIA.Manifest;

/// <summary>
/// What is currently installed, so the next update can build a plan.
/// </summary>
public sealed record LocalState(int PatchVersion, int ExeVersion, int LauncherVersion, long AcceptedSequence);

/// <summary>
/// What the next Update click would do, given the manifest and what's installed.
/// </summary>
public sealed class UpdatePlan
{
    /// <summary>
    /// Plan sets this only together with a non-null Launcher.
    /// </summary>
    public bool LauncherUpdate { get; init; }
    public Artifact? Launcher { get; init; }

    /// <summary>Patches newer than what's installed, oldest first - applied in this order.</summary>
    public List<PatchEntry> Patches { get; init; } = [];

    /// <summary>The manifest's exe is newer than the installed <see cref="LocalState.ExeVersion"/>.</summary>
    public bool ExeUpdate { get; init; }
    /// <summary>
    /// Null unless ExeUpdate is set.
    /// </summary>
    public Artifact? Exe { get; init; }

    /// <summary>
    /// Looks only at the flags and the patch list, not at the artifacts.
    /// </summary>
    public bool Nothing => !LauncherUpdate && Patches.Count == 0 && !ExeUpdate;
}

/// <summary>One problem the verify step found.</summary>
public enum IssueKind { Missing, SizeMismatch, HashMismatch, Pack01 }

/// <summary>One problem the verify step found: what kind, which file, and a line for the player.</summary>
public sealed record VerifyIssue(IssueKind Kind, string Path, string Detail)
{
    public override string ToString() => $"{Path}: {Detail}";
}

/// <summary>What <see cref="InstallVerifier.Verify"/> found.</summary>
public sealed class VerifyReport
{
    public List<VerifyIssue> Issues { get; } = [];

    /// <summary>Every listed file matches; Pack01 problems don't count here.</summary>
    public bool FilesOk  => Issues.All(i => i.Kind == IssueKind.Pack01);
    public bool Pack01Ok => Issues.All(i => i.Kind != IssueKind.Pack01);
    public bool Ok       => Issues.Count == 0;
}
