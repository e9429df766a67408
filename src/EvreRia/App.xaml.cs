/*
 * Decides at startup whether the app runs its normal UI or only a verification pass. With a
 * --verify argument, RunVerifyOnly fetches the published manifest and checks the install against
 * it. It writes the result to a report file, shows it in a message box and then shuts the app
 * down. Any exception thrown during startup is shown as full text, and the app then shuts down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace EvreRia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Verification only: checks the install, shows the result and exits without opening the main window.
                if (e.Args.Any(a => a.Equals("--verify", StringComparison.OrdinalIgnoreCase)))
                {
                    RunVerifyOnly();
                    // The return skips base.OnStartup, so only the verification runs.
                    Shutdown();
                    return;
                }
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                // RunVerifyOnly catches its own fetch and verify errors, so this mainly shows
                // exceptions from base.OnStartup, the report message box or its file write.
                MessageBox.Show(ex.ToString(), "WPF Startup Crash", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// --verify: fetch the manifest, check every file against it, write the result to the
        /// version folder's report file and show it.
        /// </summary>
        private static void RunVerifyOnly()
        {
            // The version store and the files checked are both located under the executable's
            // directory.
            var gameRoot = AppDomain.CurrentDomain.BaseDirectory;
            var versions = new LocalVersionStore(Path.Combine(gameRoot, "version"));

            string result;
            try
            {
                // Task.Run lets the fetch continue on pool threads, so blocking the UI thread with
                // GetResult does not wait on a continuation that needs that thread.
                var fetched = System.Threading.Tasks.Task.Run(() => ManifestClient.FetchAsync(versions.AcceptedSequence))
                                                          .GetAwaiter().GetResult();
                if (fetched == null)
                {
                    result = "Update server unreachable: no manifest to verify against.";
                }
                else
                {
                    var manifest = fetched.Manifest;
                    var report = BRATEVIA.Manifest.InstallVerifier.Verify(gameRoot, manifest, deepDbCheck: true);
                    // A manifest without a launcher section prints launcher v0.
                    result = $"Manifest {manifest.Sequence} ({manifest.GeneratedAt}) from {new Uri(fetched.BaseUrl).Host}\n" +
                             $"Published: patch v{manifest.Client.Version}, exe v{manifest.Client.ExeVersion}, launcher v{manifest.Launcher?.Version ?? 0}\n" +
                             $"Local:     patch v{versions.PatchVersion}, exe v{versions.ExeVersion}, launcher v{EvreRia.MainWindow.LauncherVersion}\n\n" +
                             (report.Ok ? "All files match the official ones."
                                        : "Problems:\n" + string.Join("\n", report.Issues.Select(i => " - " + i)));
                }
            }
            catch (Exception ex)
            {
                result = "Verification failed: " + ex.Message;
            }

            try
            {
                // The report file is overwritten each run, and a failed write is ignored so the
                // result is still shown.
                File.WriteAllText(versions.ReportPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " --verify\n" + result + "\n");
            }
            catch { }

            MessageBox.Show(result, "Digital Reboot World - verify", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
