using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Json;

namespace EvreRia
{
    /// <summary>
    /// Sends recent client crash logs to the site: each DDMMYY_HHMMSS_crashlog.txt that holds a
    /// crash, the CriticalLog_DDMM_HHMMSS_* files from the same play session, and crash_log.txt.
    /// A file is sent again only when it has changed since it was last sent.
    /// </summary>
    public static class CrashReporter
    {
        private const string SentFile = "crash_reports_sent.txt";
        private const int MaxFiles = 20;
        private const int MaxChars = 200000;
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
        private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(30);

        private static readonly Regex CrashLogName =
            new Regex(@"^(\d{6})_(\d{6})_crashlog\.txt$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Fire-and-forget: every exception is swallowed. A failed run marks nothing as sent, so
        /// the same files come up again on the next start.
        /// </summary>
        public static void Start(string gameRoot, string versionFolder, string siteBaseUrl, string clientVersion)
        {
            Task.Run(async () =>
            {
                try { await RunAsync(gameRoot, versionFolder, siteBaseUrl, clientVersion); }
                catch { }
            });
        }

        private static async Task RunAsync(string gameRoot, string versionFolder, string siteBaseUrl, string clientVersion)
        {
            var sentPath = Path.Combine(versionFolder, SentFile);
            // One key per line. With no file yet, every qualifying log is a candidate.
            var sent = File.Exists(sentPath)
                ? new HashSet<string>(File.ReadAllLines(sentPath))
                : new HashSet<string>();

            var now = DateTime.UtcNow;
            var candidates = new List<FileInfo>();

            var dir = new DirectoryInfo(gameRoot);
            var logDir = Path.Combine(gameRoot, "log");

            foreach (var file in dir.GetFiles("*_crashlog.txt"))
            {
                var m = CrashLogName.Match(file.Name);
                if (!m.Success) continue;
                // Shared read: the logger may still hold the file.
                if (now - file.LastWriteTimeUtc > MaxAge || sent.Contains(Key(file)) || !ReadShared(file.FullName).Contains("CRASH TYPE")) continue;
                candidates.Add(file);

                // DDMMYY_HHMMSS_crashlog.txt pairs with CriticalLog_DDMM_HHMMSS_*.txt, same play session.
                var stamp = m.Groups[1].Value; // e.g. 050726
                // Example: 050726_143000_crashlog.txt gives the prefix CriticalLog_0507_143000_.
                // These critical logs get no age check of their own; they only come along with a
                // qualifying crash log.
                var prefix = "CriticalLog_" + stamp.Substring(0, 4) + "_" + m.Groups[2].Value + "_";
                if (Directory.Exists(logDir))
                    candidates.AddRange(new DirectoryInfo(logDir).GetFiles(prefix + "*.txt")
                                        .Where(f => !sent.Contains(Key(f))));
            }

            // Cumulative log: sent whenever it no longer matches what was sent.
            var cumulative = new FileInfo(Path.Combine(gameRoot, "crash_log.txt"));
            if (cumulative.Exists && cumulative.Length > 0
                && now - cumulative.LastWriteTimeUtc <= MaxAge && !sent.Contains(Key(cumulative)))
                candidates.Add(cumulative);

            // Nothing to send means no request is made and the sent file is left untouched.
            if (candidates.Count == 0) return;

            // Newest first, capped.
            var batch = candidates
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(MaxFiles)
                .ToList();

            var payload = new
            {
                machine = MachineId(),
                client_version = clientVersion,
                files = batch.Select(f =>
                {
                    var content = ReadShared(f.FullName);
                    // Example: 250000 characters drops the first 50000.
                    if (content.Length > MaxChars)
                        content = content.Substring(content.Length - MaxChars); // Keep the end.
                    return new { name = f.Name, modified_utc = f.LastWriteTimeUtc, content };
                }).ToList()
            };

            // The 30 s limit covers the whole post, including sending the body.
            using var cts = new CancellationTokenSource(UploadTimeout);
            using var resp = await ManifestClient.Http.PostAsJsonAsync(siteBaseUrl.TrimEnd('/') + "/api/crash-report", payload, cts.Token);
            // On a failed status nothing is marked sent, so the batch is retried on the next
            // start.
            if (!resp.IsSuccessStatusCode) return;

            // Only the batch is marked. Candidates beyond the 20 newest stay eligible while they
            // remain within 14 days.
            foreach (var f in batch) sent.Add(Key(f));
            // Keys are only ever added, never pruned, so the file grows over time.
            File.WriteAllLines(sentPath, sent.OrderBy(x => x));
        }

        /// <summary>Name|size|ticks: re-sent when a file changes (e.g. crash_log.txt grows after the first send).</summary>
        private static string Key(FileInfo f) => f.Name + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks;

        private static string ReadShared(string path)
        {
            // ReadWrite|Delete sharing lets the writer keep appending, or delete the file, while
            // it is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8, true);
            return sr.ReadToEnd();
        }

        /// <summary>Stable pseudonymous identifier per machine and user, hashed.</summary>
        private static string MachineId()
        {
            var raw = Environment.MachineName + "|" + Environment.UserName + "|BRATEVIA";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // The 64 hex characters are cut to the first 32 (128 bits). The raw machine and user
            // names are never sent.
            return Convert.ToHexString(hash).ToLowerInvariant()[..32];
        }
    }
}
