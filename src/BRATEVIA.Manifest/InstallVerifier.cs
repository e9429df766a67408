namespace BRATEVIA.Manifest;

/// <summary>
/// Checks an installed game folder against the update manifest: every listed file by size and
/// SHA-256, and with the deep check the installed Pack01 pair against its fingerprint.
/// </summary>
public static class InstallVerifier
{
    public static VerifyReport Verify(string gameRoot, UpdateManifest m, bool deepDbCheck, Action<string>? progress = null)
    {
        var report = new VerifyReport();
        foreach (var f in m.Files)
        {
            progress?.Invoke(f.Path);
            var fi = new FileInfo(Path.Combine(gameRoot, f.Path));
            if (!fi.Exists)
                report.Issues.Add(new VerifyIssue(IssueKind.Missing, f.Path, "missing"));
            else if (fi.Length != f.Size)
                report.Issues.Add(new VerifyIssue(IssueKind.SizeMismatch, f.Path, $"{fi.Length} bytes, the official file has {f.Size}"));
            else if (!Hashing.HexEquals(Hashing.Sha256File(fi.FullName), f.Sha256))
                report.Issues.Add(new VerifyIssue(IssueKind.HashMismatch, f.Path, "content differs from the official file"));
        }
        // Pack01.Path names the .hf; the .pf lies beside it under the same name.
        if (deepDbCheck && !string.IsNullOrEmpty(m.Pack01.Path))
        {
            progress?.Invoke(m.Pack01.Path);
            var hf = Path.Combine(gameRoot, m.Pack01.Path);
            foreach (var problem in m.Pack01.Check(hf, Path.ChangeExtension(hf, ".pf")))
                report.Issues.Add(new VerifyIssue(IssueKind.Pack01, m.Pack01.Path, problem));
        }
        return report;
    }
}
