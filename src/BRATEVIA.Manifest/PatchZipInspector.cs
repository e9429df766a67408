namespace BRATEVIA.Manifest;

using System.IO.Compression;

/// <summary>
/// Reads a patch zip WITHOUT extracting it and checks it could not harm the game. It allows:
/// data/Pack03.hf+Pack03.pf (an atomic pair; a whole pack01 is refused), data/ELVOFEN_Archive_Tool.exe,
/// files under data/Import/Pack01/ (which need Data/ELVOFEN_Archive_Tool.exe next to them), and
/// ordinary Data/ files. It allows nothing executable.
///
/// Paths are normalised by hand, and every entry is checked to stay under Data/.
/// </summary>
public static class PatchZipInspector
{
    public const string Pack03Hf = "data/pack03.hf";
    public const string Pack03Pf = "data/pack03.pf";
    public const string ArchiveTool = "data/elvofen_archive_tool.exe";
    public const string ImportPrefix = "data/import/";

    /// <summary>The tool's helper .cmd; allowed beside the tool.</summary>
    public const string ImportExample = "data/import_example.cmd";
    /// <summary>
    /// Only checked after the allow-list branches, so the archive tool and the import example .cmd
    /// still pass, and files under data/import/ never reach this test.
    /// </summary>
    static readonly string[] ForbiddenExtensions = [".exe", ".dll", ".cmd", ".bat", ".ps1", ".vbs", ".js", ".msi", ".scr", ".com"];

    public static PatchInspection Inspect(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        return Inspect(archive.Entries.Select(e => (e.FullName, e.Length)));
    }

    public static PatchInspection Inspect(IEnumerable<(string FullName, long Length)> entries)
    {
        var insp = new PatchInspection();
        // Pair and presence rules need the whole zip, so these flags are only judged after the
        // loop.
        bool pack03hf = false, pack03pf = false, tool = false, import = false, files = false;
        foreach (var (fullName, length) in entries)
        {
            var path = PathUtil.Normalize(fullName);
            // Directory entries are never added to Entries, so a zip holding only folders is
            // reported as empty.
            if (path.EndsWith('/')) continue; // directory entry
            insp.Entries.Add(path);
            // Rules compare the lower-cased path so any casing in the zip matches, while messages
            // keep the path as written.
            var lower = path.ToLowerInvariant();
            // Traversal, drive and rooted paths are caught before the Data/ prefix test, and each
            // entry gets at most one problem from this chain.
            if (path.Contains("..") || path.Contains(':') || path.StartsWith('/'))
                insp.Problems.Add("path not allowed: " + path);
            else if (!lower.StartsWith("data/"))
                insp.Problems.Add("outside Data/: " + path + " (the game exe and the launcher are published separately)");
            else if (lower is "data/pack01.hf" or "data/pack01.pf")
                insp.Problems.Add("pack01 must never be shipped whole (" + path + "); use an Import folder");
            else if (lower == Pack03Hf) { pack03hf = true; if (length < 32) insp.Problems.Add("Pack03.hf is too small to be an index"); }
            else if (lower == Pack03Pf) { pack03pf = true; if (length < 1 << 20) insp.Problems.Add("Pack03.pf is too small to be the pack"); }
            else if (lower == ArchiveTool) tool = true;
            else if (lower == ImportExample) { /* shipped beside the tool */ }
            else if (lower.StartsWith(ImportPrefix))
            {
                // Only entries under data/import/pack01/ set the import flag; other import
                // subfolders are problems.
                if (!lower.StartsWith("data/import/pack01/"))
                    insp.Problems.Add("pack01 import files go under Data/Import/Pack01/ (the tool crashes on anything else): " + path);
                else
                    import = true;
            }
            else if (Path.GetExtension(lower) is { } ext && ForbiddenExtensions.Contains(ext))
                insp.Problems.Add("executable/script not allowed in a content patch: " + path);
            else files = true;
        }
        // Counts files only, since directory entries were skipped.
        if (insp.Entries.Count == 0) insp.Problems.Add("the zip is empty");
        if (pack03hf != pack03pf) insp.Problems.Add("Pack03.hf and Pack03.pf must be shipped together");
        if (import && !tool) insp.Problems.Add("Data/Import needs Data/ELVOFEN_Archive_Tool.exe next to it");
        if (tool && !import) insp.Problems.Add("Data/ELVOFEN_Archive_Tool.exe without a Data/Import folder does nothing");
        if (pack03hf && pack03pf) insp.Contents.Add("Pack03");
        if (import && tool) insp.Contents.Add("Import");
        if (files) insp.Contents.Add("Files");
        // A zip whose only file is the import example .cmd ends up here.
        if (insp.Contents.Count == 0 && insp.Problems.Count == 0) insp.Problems.Add("the zip has nothing to apply");
        return insp;
    }

    /// <summary>
    /// Unpacks the zip over the game folder entry by entry. Each entry must stay inside the target folder,
    /// or an exception is thrown. When skipPack03 is set, pack03 entries are left alone.
    /// Returns the relative paths that were written.
    /// </summary>
    public static List<string> ExtractTo(string zipPath, string targetRoot, bool skipPack03 = false)
    {
        // The trailing separator stops a sibling folder such as "GameOld" from passing the prefix
        // check against "Game".
        var rootPrefix = Path.GetFullPath(targetRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var written = new List<string>();
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var rel = PathUtil.Normalize(entry.FullName);
            if (rel.EndsWith('/') || rel.Length == 0) continue; // directory entries are created on demand
            var lower = rel.ToLowerInvariant();
            // Compared lower-cased, so pack03 entries in any casing are skipped.
            if (skipPack03 && (lower == Pack03Hf || lower == Pack03Pf)) continue;
            var destination = Path.GetFullPath(Path.Combine(rootPrefix, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Compared ignoring case, as Windows paths are.
            if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"zip entry escapes the target folder: {entry.FullName}");
            // write to a sibling temp and swap: a corrupt entry can't strand a half-written file under the live name
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A .part left behind by an earlier failed run is overwritten. If a later entry
            // throws, files already moved stay in place.
            var temp = destination + ".part";
            entry.ExtractToFile(temp, overwrite: true);
            File.Move(temp, destination, overwrite: true);
            written.Add(rel);
        }
        return written;
    }
}
