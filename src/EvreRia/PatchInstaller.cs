using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using BRATEVIA.Manifest;

namespace EvreRia;

/// <summary>
/// Applies a downloaded patch zip to the game folder: checks and extracts it, runs the archive
/// tool that imports Data/Import into Pack01, and removes the tool and the import files after.
/// What can't be removed now is listed in the version folder and retried at the next start.
/// </summary>
internal static class PatchInstaller
{
    private const string ToolFileName = "ELVOFEN_Archive_Tool.exe";
    public const string PendingCleanupFileName = "pending_cleanup.txt";
    private const int ImportAttempts = 3;
    /// <summary>An archive tool left running by an earlier run is waited for this long at most.</summary>
    private static readonly TimeSpan StrayToolWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A zip the inspector finds a problem in is refused. Each entry is written under gameRoot
    /// through a sibling temp file unless the same content is already there; pack03 is left alone
    /// when a later patch carries it.
    /// </summary>
    public static PatchExtraction Extract(string zipPath, string gameRoot, bool skipPack03, Action<string> log)
    {
        var inspection = PatchZipInspector.Inspect(zipPath);
        if (!inspection.Ok)
            throw new InvalidDataException("the patch was refused: " + string.Join("; ", inspection.Problems));

        var root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var result = new PatchExtraction();
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var rel = PathUtil.Normalize(entry.FullName);
            if (rel.Length == 0 || rel.EndsWith('/')) continue;
            var lower = rel.ToLowerInvariant();
            if (skipPack03 && lower is PatchZipInspector.Pack03Hf or PatchZipInspector.Pack03Pf)
            {
                log(rel + ": skipped, a later patch carries pack03");
                continue;
            }
            var destination = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"zip entry escapes the game folder: {entry.FullName}");
            if (lower.StartsWith(PatchZipInspector.ImportPrefix)) result.ImportFiles.Add(rel);
            if (lower == PatchZipInspector.ImportExample) result.HadImportExample = true;
            if (lower == PatchZipInspector.ArchiveTool) result.ArchiveTool = destination;
            if (SafeFile.SameContent(entry, destination))
            {
                result.Unchanged.Add(rel);
                continue;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                SafeFile.ClearAttributes(destination);
                entry.ExtractToFile(destination + ".part", overwrite: true);
                File.Move(destination + ".part", destination, overwrite: true);
            }
            catch (Exception e) when (SafeFile.IsVirusError(e))
            {
                throw new ArchiveToolBlockedException($"a protection tool refused to let {rel} be written", e);
            }
            result.Written.Add(rel);
        }
        return result;
    }

    /// <summary>Waits, for a bounded time, while an archive tool of this game folder is still running.</summary>
    public static async Task WaitForStrayArchiveToolsAsync(string gameRoot, Action<string> status)
    {
        var tool = Path.GetFullPath(Path.Combine(gameRoot, "Data", ToolFileName));
        var deadline = DateTime.UtcNow + StrayToolWait;
        while (StrayToolRunning(tool) && DateTime.UtcNow < deadline)
        {
            status($"Waiting for an earlier {ToolFileName} to finish...");
            await Task.Delay(500);
        }
    }

    private static bool StrayToolRunning(string tool)
    {
        bool running = false;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(tool)))
        {
            // A process of another user can't be read; only one of this folder counts.
            try { running |= string.Equals(p.MainModule?.FileName, tool, StringComparison.OrdinalIgnoreCase); }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            finally { p.Dispose(); }
        }
        return running;
    }

    /// <summary>
    /// Runs the extracted tool as "-i Pack01.hf Import" in Data, up to three tries, its output
    /// logged. Still failing after the tries, it throws; a start refused by a protection tool
    /// throws ArchiveToolBlockedException.
    /// </summary>
    public static async Task ImportIntoPack01Async(string gameRoot, PatchExtraction extraction, Action<string> status, Action<string> log)
    {
        var tool = extraction.ArchiveTool ?? throw new InvalidDataException($"the patch has Import files but no {ToolFileName}");
        var psi = new ProcessStartInfo
        {
            FileName = tool,
            Arguments = "-i Pack01.hf Import",
            WorkingDirectory = Path.Combine(gameRoot, "Data"),
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        string failure = "";
        for (int attempt = 1; attempt <= ImportAttempts; attempt++)
        {
            if (attempt > 1) await Task.Delay(1500);
            status($"Updating Pack01.hf... (attempt {attempt}/{ImportAttempts})");
            try
            {
                using var process = Process.Start(psi) ?? throw new InvalidOperationException($"{ToolFileName} did not start");
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                log($"{ToolFileName} attempt {attempt}: exit code {process.ExitCode} {(await output).Trim()} {(await error).Trim()}".TrimEnd());
                if (process.ExitCode == 0) return;
                failure = "exit code " + process.ExitCode;
            }
            catch (Exception e) when (SafeFile.IsVirusError(e))
            {
                throw new ArchiveToolBlockedException($"a protection tool refused to start {ToolFileName}", e);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                failure = e.Message;
                log($"{ToolFileName} attempt {attempt}: {e.Message}");
            }
        }
        throw new IOException($"{ToolFileName} could not update Pack01.hf after {ImportAttempts} attempts ({failure})");
    }

    /// <summary>Removes Data/Import, the tool and the import example; what can't be removed is listed for the next start.</summary>
    public static void CleanupAfterPatch(string gameRoot, PatchExtraction? extraction, string versionFolder)
    {
        var data = Path.Combine(gameRoot, "Data");
        var left = new List<string>();
        if (!SafeFile.TryDeleteDirectory(Path.Combine(data, "Import"))) left.Add("Data/Import");
        if (!SafeFile.TryDelete(extraction?.ArchiveTool ?? Path.Combine(data, ToolFileName))) left.Add("Data/" + ToolFileName);
        var example = Path.GetFileName(PatchZipInspector.ImportExample);
        if (!SafeFile.TryDelete(Path.Combine(data, example))) left.Add("Data/" + example);
        if (left.Count > 0)
            WritePending(versionFolder, ReadPending(versionFolder).Union(left, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Removes what the list names and keeps in it only what still can't be removed.</summary>
    public static void RetryPendingCleanup(string gameRoot, string versionFolder)
    {
        var pending = ReadPending(versionFolder);
        if (pending.Count == 0) return;
        WritePending(versionFolder, pending.Where(rel =>
        {
            var full = Path.Combine(gameRoot, rel);
            return !(Directory.Exists(full) ? SafeFile.TryDeleteDirectory(full) : SafeFile.TryDelete(full));
        }));
    }

    private static List<string> ReadPending(string versionFolder)
    {
        var path = Path.Combine(versionFolder, PendingCleanupFileName);
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : [];
    }

    /// <summary>An empty list removes the file.</summary>
    private static void WritePending(string versionFolder, IEnumerable<string> paths)
    {
        var path = Path.Combine(versionFolder, PendingCleanupFileName);
        var list = paths.ToList();
        if (list.Count == 0) { SafeFile.TryDelete(path); return; }
        Directory.CreateDirectory(versionFolder);
        File.WriteAllLines(path, list);
    }
}
