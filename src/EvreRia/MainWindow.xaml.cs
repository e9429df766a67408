/*
 * Drives the launcher window: at load it prepares local version state, fetches the update manifest
 * and may replace itself, then gates the Unity channel, where a site-decided phase and, in the
 * alpha phase, a stored key decide whether the channel may be installed, updated, repaired or
 * started. Unity work moves through a small state machine whose state, set mostly through
 * SetUnity, picks the main button's label and action and whether Start is enabled. Game, client
 * and launcher updates run either from the manifest with size- and hash-checked downloads or
 * through plain-text version markers, and the _isUpdating, _manifestUpdateRunning and _unityBusy
 * flags are checked so these do not overlap each other or a game start. A coliseum ranking panel
 * with a season countdown loads in the background alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvreRia.Arena.Models;
using EvreRia.Arena.Services;
using BRATEVIA.Manifest;
using Microsoft.Win32;

namespace EvreRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// States of the Unity panel. SetUnity maps each one to the main button's label, and
        /// UnityMain_Click maps it to an action. Locked means key entry is showing, Checking
        /// disables the main button, and Busy turns that button into Cancel.
        /// </summary>
        private enum UnityState { Locked, Checking, Offline, NeedsInstall, NeedsUpdate, Ready, Busy }
        private UnityState _unityState = UnityState.Locked;
        /// <summary>
        /// Key read from or saved to versionFolder. It is null whenever no key is stored or the
        /// site refused the stored one.
        /// </summary>
        private string? _unityKey;
        private ChannelSource? _unitySource;            // manifiesto del canal Unity ya buscado
        /// <summary>
        /// Set while an install or a game start runs. UnityInstallAsync and UnityStartAsync return
        /// at once while it is set, and repair and forget refuse to act.
        /// </summary>
        private bool _unityBusy;
        /// <summary>
        /// Cancellation source for the running install. A new one is created for each install, the
        /// Busy button cancels it, and the install's finally disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _unityCts;
        /// <summary>True once this session talked to the site and accepted the stored alpha key.</summary>
        private bool _unityKeyConfirmed;
        public const string ClosedTestingText = "Closed testing phase - an alpha key is required.";
        /// <summary>
        /// Phase last decided by RefreshUnityPhaseAsync. UnityBeta, UnityTitle and the Ready button
        /// label read it.
        /// </summary>
        private UnityPhase _unityPhase;

        /// <summary>
        /// Folder of the launcher executable, given a trailing backslash in the constructor. Game,
        /// patch and Unity paths are built from it.
        /// </summary>
        private readonly string gameRoot;
        /// <summary>
        /// gameRoot\version holds the local version markers, the key, the cached phase,
        /// update_log.txt and update.lock.
        /// </summary>
        private readonly string versionFolder;
        private readonly string localVersionPath;

        // ==================================================================
        // AL CONSTRUIR NUEVA VERSION DEL LAUNCHER: subir este numero
        public const int LauncherVersion = 16;
        // ==================================================================

        public const bool UnityOnly = true;
        /// <summary>
        /// Set when the manifest was refused or the launcher restarted itself for an update.
        /// MainWindow_Loaded then skips the Unity startup.
        /// </summary>
        private bool _bootStopped;
        private string? localClientVersionPath;
        /// <summary>
        /// Marked volatile and true while a game or client update runs. EnableStartButton clears
        /// it, so any SetUnity(Ready) clears it too. UnityInstallAsync, UnityStartAsync and
        /// StartButton_Click check it.
        /// </summary>
        private volatile bool _isUpdating = false;
        /// <summary>
        /// Created by the background ranking load and null until then; the ranking and countdown
        /// methods treat null as no data.
        /// </summary>
        private ArenaRankingService? _arenaService;
        private DispatcherTimer? _seasonTimer;
        /// <summary>
        /// End of the season shown by the countdown. The timer compares it with DateTime.UtcNow, so
        /// it is taken as UTC.
        /// </summary>
        private DateTime _currentSeasonEnd = DateTime.MinValue;
        private DateTime _seasonEndUtc;
        private DateTime _seasonEndLocal;

        /// <summary>
        /// Manifest fetched at startup, together with the base used to build download URLs. It is
        /// null when the fetch gave nothing.
        /// </summary>
        private ManifestSource? _source;
        /// <summary>
        /// Local version record holding the accepted sequence, patch and exe versions and the last
        /// server. It is created in InitializeLauncherAsync, or lazily by RunManifestUpdatesAsync.
        /// </summary>
        private LocalVersionStore? _versions;
        private FileStream? _updateLock;                 // bloqueo entre dos instancias del launcher
        /// <summary>
        /// Guards RunManifestUpdatesAsync against re-entry and keeps UnityStartAsync from closing
        /// the launcher while an update runs.
        /// </summary>
        private bool _manifestUpdateRunning;
        private Task? _pdbTask; // symbols update underway (may survive the message loop)
        private bool _gameStarting;
        /// <summary>
        /// Lets MainWindow_Loaded run its startup sequence once even if Loaded fires again.
        /// </summary>
        private bool _launcherInitStarted;

        private bool UnityBeta => _unityPhase == UnityPhase.Beta;

        /// <summary>Phase-specific words for the Unity surfaces.</summary>
        private string UnityTitle => UnityAccessCheck.Title(_unityPhase);

        /// <summary>
        /// Install folder of the Unity channel, derived from gameRoot by UnityAlphaClient.
        /// </summary>
        private string UnityRoot => UnityAlphaClient.InstallRoot(gameRoot);

        /// <summary>
        /// Asks the site for the current phase within 30 s, combines the answer with the phase
        /// cached by an earlier run, and returns the start plan. The cache is rewritten only when
        /// the site answered with a different value, so an offline start still sees the last known
        /// phase. When the plan is CantReach, the panel falls back to the generic title instead of
        /// a phase word.
        /// </summary>
        private async Task<UnityAccessCheck.StartPlan> RefreshUnityPhaseAsync()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var site = await UnityAccessCheck.FetchAsync(ManifestClient.Http, siteBaseUrl, cts.Token);
            var cached = UnityAccessCheck.LoadCached(versionFolder);
            var phase = UnityAccessCheck.Decide(site, cached);
            var plan = UnityAccessCheck.Plan(site, cached, UnityAlphaClient.LoadKey(versionFolder) != null);
            // An undecided phase becomes the enum's default value here, while the log line below
            // still reports it as unknown.
            _unityPhase = phase.GetValueOrDefault();
            if (site != null && site != cached) UnityAccessCheck.SaveCached(versionFolder, site.Value);
            UpdateLog($"unity phase: {(phase == null ? "unknown" : UnityAccessCheck.Word(phase.Value))} (site: {(site == null ? "no answer" : UnityAccessCheck.Word(site.Value))}) -> {plan}");
            ApplyUnityPhaseTexts(plan == UnityAccessCheck.StartPlan.CantReach ? null : _unityPhase);
            return plan;
        }

        /// <summary>
        /// Sets the panel heading in upper case and the link text to the phase title. A null phase
        /// gives the generic channel name instead.
        /// </summary>
        private void ApplyUnityPhaseTexts(UnityPhase? phase)
        {
            var name = phase == null ? "BRATEVIA Unity" : UnityAccessCheck.Title(phase.Value);
            UnityPanelTitle.Text = name.ToUpperInvariant();
            UnityLinkText.Text = name;
        }

        /// <summary>
        /// Used when the phase could not be decided. Confirmation is cleared, so the Retry button
        /// (Offline while unconfirmed) reruns the whole startup through UnityMain_Click.
        /// </summary>
        private void ShowCantReach()
        {
            _unityKeyConfirmed = false;
            UnityKeyPanel.Visibility = Visibility.Collapsed;
            UnityInstallPanel.Visibility = Visibility.Visible;
            SetUnity(UnityState.Offline, "Can't reach the BRATEVIA server (game-portal.example). Check your internet/DNS (try DNS 1.1.1.1) and press retry.");
        }

        /// <summary>
        /// Startup gate for the Unity-only launcher. The Beta plan needs no key, so the channel is
        /// treated as confirmed, refreshed and auto-installed. Otherwise the stored alpha key is
        /// checked against the site within 15 s. A refused key is deleted and key entry is shown.
        /// If the site is unreachable, an installed version may still start (Ready), but installs
        /// wait because confirmation stays false. Any other answer confirms the key, refreshes and
        /// auto-installs.
        /// </summary>
        private async Task UnityOnlyStartupAsync()
        {
            UnityPanel.Visibility = Visibility.Visible;
            UnityCloseButton.Visibility = Visibility.Collapsed;
            // Reset first, so a retry after a failed check cannot keep an earlier confirmation.
            _unityKeyConfirmed = false;

            var plan = await RefreshUnityPhaseAsync();
            if (plan == UnityAccessCheck.StartPlan.CantReach) { ShowCantReach(); return; }
            if (plan == UnityAccessCheck.StartPlan.Beta)
            {
                _unityKeyConfirmed = true; // site-confirmed: beta field
                UnityKeyPanel.Visibility = Visibility.Collapsed;
                UnityInstallPanel.Visibility = Visibility.Visible;
                await UnityRefreshAsync(null);
                await UnityAutoInstallAsync();
                return;
            }

            // Alpha field = the real tester gate.
            _unityKey = UnityAlphaClient.LoadKey(versionFolder);
            // With no stored key only the key entry panel is left, and nothing is fetched.
            if (_unityKey == null) { ShowClosedTesting(); return; }

            SetUnity(UnityState.Checking, "Checking your alpha key...");
            UnityKeyPanel.Visibility = Visibility.Collapsed;
            UnityInstallPanel.Visibility = Visibility.Visible;
            using var checkCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var (check, name) = await UnityAlphaClient.CheckKeyAsync(siteBaseUrl, _unityKey!, checkCts.Token);
            switch (check)
            {
                case UnityAlphaClient.KeyCheck.Refused:
                    // Deleting the stored key makes the next start ask for a key instead of
                    // checking the refused one again.
                    UnityAlphaClient.ForgetKey(versionFolder);
                    _unityKey = null;
                    UpdateLog("unity only: the site refused the stored key (no longer a tester) - key removed");
                    ShowClosedTesting();
                    MessageBox.Show(ClosedTestingText + "\n\nThe stored key is no longer valid (a new key was made on the site, or this account is not an alpha tester any more).", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                case UnityAlphaClient.KeyCheck.Unreachable:
                {
                    // Offline is not a ban: answer from what is already installed.
                    var onDisk = ChannelInstaller.LoadState(UnityRoot);
                    UpdateLog("unity only: the site did not answer the key check" + (onDisk != null ? " - the installed version may start" : ""));
                    SetUnity(onDisk != null ? UnityState.Ready : UnityState.Offline,
                        onDisk != null
                            ? $"The account site did not answer, so your alpha key could not be checked. Installed version {onDisk.Version} can start; updates wait for the next check."
                            : "The account site did not answer, so your alpha key could not be checked. Try again in a moment.");
                    return;
                }
                // Any other result, including Ok, confirms the key. The name returned by the check
                // is shown as the tester.
                default:
                    _unityKeyConfirmed = true;
                    await UnityRefreshAsync(name);
                    await UnityAutoInstallAsync();
                    return;
            }
        }

        /// <summary>
        /// Puts the window into the locked view: the Unity panel with key entry, the closed-testing
        /// text on the main status line, progress at zero and Start disabled.
        /// </summary>
        private void ShowClosedTesting()
        {
            UnityPanel.Visibility = Visibility.Visible;
            ShowUnityKeyEntry();
            StatusText.Text = ClosedTestingText;
            ProgressBarLauncher.Value = 0;
            DisableStartButton();
        }

        /// <summary>
        /// Starts an install or update without a click, but only once the key or beta phase is
        /// confirmed and a manifest is known. A fresh install first needs the manifest's total size
        /// plus 512 MiB free on the game drive: a 10 GiB channel needs 10.5 GiB. A drive whose free
        /// space cannot be read counts as 0 bytes, so the install then waits for the button.
        /// Updates skip the space check.
        /// </summary>
        private async Task UnityAutoInstallAsync()
        {
            if (!_unityKeyConfirmed || _unitySource == null) return;
            if (_unityState == UnityState.NeedsInstall)
            {
                long need = _unitySource.Manifest.TotalSize + 512L * 1024 * 1024;
                if (FreeSpace() < need)
                {
                    SetUnity(UnityState.NeedsInstall, $"Not enough free disk space for BRATEVIA Unity: {Gb(need)} needed, {Gb(FreeSpace())} free on {Path.GetPathRoot(gameRoot)}. Free some space, then press Install.");
                    return;
                }
            }
            if (_unityState is UnityState.NeedsInstall or UnityState.NeedsUpdate)
                await UnityInstallAsync(false);
        }

        /// <summary>Launch target as a path inside <see cref="UnityRoot"/> (nested exe path safe). Manifest wins, local state backs it, then the old default.</summary>
        private string UnityExeRelative
            => Path.Combine("BRATEVIAUnity", (_unitySource?.Manifest.Exe ?? ChannelInstaller.LoadState(UnityRoot)?.Exe ?? "BRATEVIAUnity.exe").Replace('/', '\\'));

        /// <summary>Field tester startup: if this account already has a stored key, check it quietly and show the Unity panel.</summary>
        private async Task UnityAlphaStartupAsync()
        {
            // Runs only for an account with a stored key. Without one, the panel stays hidden and
            // nothing is fetched.
            _unityKey = UnityAlphaClient.LoadKey(versionFolder);
            if (_unityKey == null) return;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var (check, name) = await UnityAlphaClient.CheckKeyAsync(siteBaseUrl, _unityKey, cts.Token);
            if (check == UnityAlphaClient.KeyCheck.Refused)
            {
                // A key the site no longer recognises (new key, revoked account) must not block the classic game.
                UnityAlphaClient.ForgetKey(versionFolder);
                _unityKey = null;
                UpdateLog("unity alpha: the site refused the stored key (no longer a tester) - key removed");
                return;
            }
            // Unreachable keeps the key and shows the panel without a tester name; only Ok passes
            // the name on.
            UnityPanel.Visibility = Visibility.Visible;
            await UnityRefreshAsync(check == UnityAlphaClient.KeyCheck.Ok ? name : null);
        }

        /// <summary>Toggle the Unity panel.</summary>
        private void UnityAlpha_Click(object sender, RoutedEventArgs e)
        {
            // Toggles visibility. When the panel opens, a missing key is reloaded from disk and,
            // if still missing, key entry is shown. A Locked panel that has a key starts a refresh
            // without awaiting it.
            UnityPanel.Visibility = UnityPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (UnityPanel.Visibility != Visibility.Visible) return;
            if (_unityKey == null) _unityKey = UnityAlphaClient.LoadKey(versionFolder);
            if (_unityKey == null) ShowUnityKeyEntry();
            else if (_unityState == UnityState.Locked) _ = UnityRefreshAsync(null);
        }

        private void UnityClose_Click(object sender, RoutedEventArgs e)
        {
            UnityPanel.Visibility = Visibility.Collapsed;
        }

        private void UnityKeyPage_Click(object sender, RoutedEventArgs e) => OpenSite("/account/alpha");

        /// <summary>
        /// Changes only the state field and the two panels. The button, progress and Start button
        /// are left to the caller; ShowClosedTesting disables Start.
        /// </summary>
        private void ShowUnityKeyEntry()
        {
            _unityState = UnityState.Locked;
            UnityKeyPanel.Visibility = Visibility.Visible;
            UnityInstallPanel.Visibility = Visibility.Collapsed;
            UnityKeyBox.Focus();
        }

        /// <summary>
        /// Key entry. A shape check runs locally before any network call, and the button stays
        /// disabled while the site checks the key within 20 s. A key is saved only when the site
        /// answered and did not refuse it. Confirmation is set before the refresh so the
        /// auto-install that follows can run.
        /// </summary>
        private async void UnityUnlock_Click(object sender, RoutedEventArgs e)
        {
            var key = UnityKeyBox.Text.Trim();
            if (!UnityAlphaClient.IsWellFormedKey(key))
            {
                MessageBox.Show("That is not a launcher key. Copy the whole key from your account page (BRATEVIA Unity alpha) and paste it here.", "BRATEVIA Unity (alpha)", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UnityUnlockButton.IsEnabled = false;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var (check, name) = await UnityAlphaClient.CheckKeyAsync(siteBaseUrl, key, cts.Token);
                if (check == UnityAlphaClient.KeyCheck.Refused)
                {
                    MessageBox.Show("This key is not valid, or this account is not a BRATEVIA Unity alpha tester.\n\nIf you made a new key on the site, the old one stopped working: paste the new one.", "BRATEVIA Unity (alpha)", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (check == UnityAlphaClient.KeyCheck.Unreachable)
                {
                    MessageBox.Show("The account site did not answer. Check your connection and try again.", "BRATEVIA Unity (alpha)", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                UnityAlphaClient.SaveKey(versionFolder, key);
                _unityKey = key;
                _unityKeyConfirmed = true;
                UnityKeyBox.Clear();
                UpdateLog("unity alpha: key accepted for " + name);
                await UnityRefreshAsync(name);
                await UnityAutoInstallAsync();
            }
            finally { UnityUnlockButton.IsEnabled = true; }
        }

        /// <summary>
        /// Fetches the channel manifest, passing the last accepted sequence to the fetch; a refusal
        /// arrives as InvalidDataException and leaves the panel Offline. With no manifest, the
        /// installed state decides between Ready and Offline. With a manifest: up to date gives
        /// Ready, no installed state gives NeedsInstall with download and disk sizes, and otherwise
        /// NeedsUpdate with the estimated bytes to fetch.
        /// </summary>
        private async Task UnityRefreshAsync(string? user)
        {
            UnityKeyPanel.Visibility = Visibility.Collapsed;
            UnityInstallPanel.Visibility = Visibility.Visible;
            SetUnity(UnityState.Checking, "Checking for BRATEVIA Unity updates...");
            try
            {
                _unitySource = await UnityAlphaClient.FetchManifestAsync(UnityAlphaClient.AcceptedSequence(versionFolder));
            }
            catch (InvalidDataException refusal)
            {
                _unitySource = null;
                UpdateLog("unity alpha: " + refusal.Message);
                SetUnity(UnityState.Offline, refusal.Message + " Ask the staff on Discord.");
                return;
            }
            var who = user != null ? "Alpha tester: " + user + ". " : "";
            var installed = ChannelInstaller.LoadState(UnityRoot);
            // A null manifest is treated as the server not answering, not as an error.
            if (_unitySource == null)
            {
                SetUnity(installed != null ? UnityState.Ready : UnityState.Offline,
                    who + (installed != null
                        ? "Update server not reachable - installed version " + installed.Version + "."
                        : "BRATEVIA Unity is not available right now. Try again later."));
                return;
            }
            var m = _unitySource.Manifest;
            if (ChannelInstaller.IsUpToDate(UnityRoot, m))
            {
                SetUnity(UnityState.Ready, who + "Version " + m.Version + " - up to date.");
                return;
            }
            // Runs on the thread pool so the estimate does not block the UI thread. The figure is
            // used only in the update message.
            long inPlace = await Task.Run(() => ChannelInstaller.EstimateBytesToGet(UnityRoot, m));
            if (installed == null)
                SetUnity(UnityState.NeedsInstall, $"{who}Version {m.Version}: {Gb(ChannelInstaller.DownloadSize(m))} to download, {Gb(m.TotalSize)} on the disk ({Gb(FreeSpace())} free).");
            else
                SetUnity(UnityState.NeedsUpdate, $"{who}Update {installed.Version} → {m.Version}: at most {Gb(inPlace)} to download (only what changed).");
        }

        /// <summary>
        /// Sizes below 1 GiB are shown as whole MiB and larger ones in GiB with one decimal.
        /// 524,288,000 bytes gives "500 MB" and 2,684,354,560 bytes gives "2.5 GB".
        /// </summary>
        private static string Gb(long bytes) => bytes < 1L << 30 ? $"{bytes / (1024.0 * 1024):0} MB" : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";

        /// <summary>
        /// Free bytes on the drive that holds gameRoot, or 0 when the drive cannot be read, which
        /// makes any space check fail.
        /// </summary>
        private long FreeSpace()
        {
            try { return new DriveInfo(Path.GetPathRoot(gameRoot)!).AvailableFreeSpace; }
            catch { return 0; }
        }

        /// <summary>
        /// Ties the Unity state to the UI: the main button's label and enablement, the repair link,
        /// both progress bars and the main status line. Busy leaves both bars where the install
        /// progress callback put them. Any other state sets them to 100 for Ready and to 0
        /// otherwise. Ready enables Start and every other state disables it; EnableStartButton also
        /// clears _isUpdating.
        /// </summary>
        private void SetUnity(UnityState state, string text)
        {
            _unityState = state;
            UnityStatusText.Text = text;
            UnityMainButton.Content = state switch
            {
                UnityState.NeedsInstall => "Install BRATEVIA Unity",
                UnityState.NeedsUpdate => "Update BRATEVIA Unity",
                UnityState.Ready => "Start Unity (" + UnityAccessCheck.Word(_unityPhase) + ")",
                UnityState.Busy => "Cancel",
                UnityState.Offline => "Retry",
                _ => "Checking...",
            };
            UnityMainButton.IsEnabled = state != UnityState.Checking;
            UnityRepairLink.IsEnabled = state is UnityState.Ready or UnityState.NeedsUpdate;
            if (state is not UnityState.Busy) UnityProgress.Value = state == UnityState.Ready ? 100 : 0;
            // La barra y la línea de estado principales siguen el progreso mientras Unity se instala.
            StatusText.Text = text;
            if (state is not UnityState.Busy) ProgressBarLauncher.Value = UnityProgress.Value;
            if (state == UnityState.Ready) EnableStartButton(); else DisableStartButton();
        }

        /// <summary>Clic en el botón grande (estado actual).</summary>
        private async void UnityMain_Click(object sender, RoutedEventArgs e)
        {
            // Busy cancels the install. Offline reruns the full startup when nothing is confirmed,
            // and otherwise only refreshes the manifest. NeedsInstall and NeedsUpdate install only
            // after confirmation. Ready starts the game. Locked and Checking do nothing.
            switch (_unityState)
            {
                case UnityState.Busy: _unityCts?.Cancel(); break;
                case UnityState.Offline when !_unityKeyConfirmed: await UnityOnlyStartupAsync(); break;
                case UnityState.Offline: await UnityRefreshAsync(null); break;
                case UnityState.NeedsInstall:
                case UnityState.NeedsUpdate:
                    if (!_unityKeyConfirmed)
                    {
                        // Unknown phase -> ask the site first (see UnityOnlyStartupAsync).
                        await UnityOnlyStartupAsync();
                        break;
                    }
                    await UnityInstallAsync(false);
                    break;
                case UnityState.Ready: await UnityStartAsync(); break;
            }
        }

        /// <summary>Re-verificación completa de toda la carpeta del canal.</summary>
        private async void UnityRepair_Click(object sender, RoutedEventArgs e)
        {
            if (_unityBusy || _unitySource == null) return; // a cold start retry (no manifest yet) belongs to UnityMain_Click (the offline panel)
            await UnityInstallAsync(true);
        }

        /// <summary>Quita lo del lanzador de Unity.</summary>
        private async void UnityForget_Click(object sender, RoutedEventArgs e)
        {
            // Refused while an install or a start is running (_unityBusy).
            if (_unityBusy) { MessageBox.Show("Wait for the download to stop first (Cancel).", UnityTitle); return; }
            if (UnityBeta)
            {
                // Beta field has no key - forget just means removing the installed set.
                if (MessageBox.Show("Delete the installed BRATEVIA Unity files (" + UnityRoot + ")?\n\nThe launcher downloads them again when you press Install.", UnityTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Deletion runs on the thread pool. A failure is reported and the refresh still
                // runs, so the panel shows what is left on disk.
                try { await Task.Run(() => { if (Directory.Exists(UnityRoot)) Directory.Delete(UnityRoot, recursive: true); }); }
                catch (Exception ex) { MessageBox.Show("Some files could not be deleted (is BRATEVIA Unity still open?): " + ex.Message, UnityTitle); }
                await UnityRefreshAsync(null);
                return;
            }
            // Yes forgets the key and deletes the files, No only forgets the key, and Cancel does
            // nothing. Yes and No both end in the closed-testing view.
            var r = MessageBox.Show("Remove BRATEVIA Unity (alpha) from this launcher?\n\nYes = forget the key and delete the installed files (" + UnityRoot + ").\nNo = only forget the key (keep the files).", UnityTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return;
            UnityAlphaClient.ForgetKey(versionFolder);
            _unityKey = null;
            _unityKeyConfirmed = false;
            if (r == MessageBoxResult.Yes)
                try { await Task.Run(() => { if (Directory.Exists(UnityRoot)) Directory.Delete(UnityRoot, recursive: true); }); }
                catch (Exception ex) { MessageBox.Show("Some files could not be deleted (is BRATEVIA Unity still open?): " + ex.Message, UnityTitle); }
            ShowClosedTesting();
        }

        /// <summary>Descarga e instala el canal activo. <paramref name="fullVerify"/> fuerza un hash de todo lo que hay en disco.</summary>
        private async Task UnityInstallAsync(bool fullVerify)
        {
            // Checks in order: already busy or no manifest, a regular game update running, and the
            // channel exe running. The exe is matched by process name, taken from the manifest's
            // Exe without its extension.
            if (_unityBusy || _unitySource == null) return;
            if (_isUpdating) { MessageBox.Show("Wait for the regular game update to finish first.", UnityTitle, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_unitySource.Manifest.Exe)).Length > 0)
            { MessageBox.Show("Close BRATEVIA Unity first: its files cannot be updated while it runs.", UnityTitle, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // From here on _unityBusy stays set until the finally block, and every return below
            // passes through it.
            _unityBusy = true;
            _unityCts = new CancellationTokenSource();
            var src = _unitySource;   // vivo durante toda la descarga (el refresco podría sustituir _unitySource)
            var m = src.Manifest;
            SetUnity(UnityState.Busy, fullVerify ? "Checking every file..." : "Preparing...");
            var clock = Stopwatch.StartNew();
            FileStream? stateLock = null;
            try
            {
                Directory.CreateDirectory(Path.Combine(UnityRoot, ".bratevia"));
                // install.lock inside the channel folder is opened exclusively with DeleteOnClose.
                // A second launcher window gets an IOException and stops, and the file disappears
                // when finally disposes the stream.
                try { stateLock = new FileStream(Path.Combine(UnityRoot, ".bratevia", "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException) { SetUnity(UnityState.NeedsUpdate, "Another launcher window is already installing BRATEVIA Unity."); return; }

                // The installer rebuilds the channel from the manifest, fetching each chunk from
                // the captured source; its log lines go to update_log.txt.
                var installer = new ChannelInstaller(UnityRoot, m, (c, ct) => UnityAlphaClient.FetchChunkAsync(src, c, ct), 12)
                {
                    Log = UpdateLog,
                };
                // lastUi is shared with the progress callback, which runs off the UI thread inside
                // Task.Run, so it is read and written through Interlocked.
                long lastUi = 0;
                installer.Progress = (done, total, file) =>
                {
                    long now = Environment.TickCount64;
                    // Drops reports that arrive within 250 ms of the last one shown. A report with
                    // done reaching total always passes, so the bar ends on its final value.
                    if (now - Interlocked.Read(ref lastUi) < 250 && done < total) return;  // ~4 refrescos de la UI por segundo
                    Interlocked.Exchange(ref lastUi, now);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (total > 0)
                        {
                            // The percentage is capped at 100. Speed is bytes written divided by
                            // elapsed seconds, with at least 1 s: 300 MiB after 60 s shows 5.0
                            // MB/s.
                            UnityProgress.Value = Math.Min(100, done * 100.0 / total);
                            var secs = Math.Max(1.0, clock.Elapsed.TotalSeconds);
                            UnityStatusText.Text = $"Installing {Gb(done)} of {Gb(total)}  ({done / secs / (1024.0 * 1024):0.0} MB/s written)  {ShortName(file)}";
                        }
                        else UnityStatusText.Text = ShortName(file);
                        ProgressBarLauncher.Value = UnityProgress.Value;  // la línea principal sigue la descarga
                        StatusText.Text = UnityStatusText.Text;
                    }));
                };
                var report = await Task.Run(() => installer.InstallAsync(fullVerify, _unityCts!.Token));
                // The accepted sequence is stored only after a complete install, so a cancelled or
                // failed run does not mark its manifest as installed.
                UnityAlphaClient.SetAcceptedSequence(versionFolder, m.Sequence);
                UpdateLog($"unity alpha {m.Version}: {report.FilesBuilt} built, {report.FilesKept} kept, {report.FilesRemoved} removed, {report.BytesDownloaded / 1048576.0:0.0} MB downloaded, {report.BytesReused / 1048576.0:0.0} MB reused, {report.Took.TotalSeconds:0} s");
                // A FilesBuilt of 0 means nothing had to be rebuilt.
                SetUnity(UnityState.Ready, report.FilesBuilt == 0 ? "Version " + m.Version + " - all files checked, nothing to fix." : $"Version {m.Version} installed ({Gb(report.BytesDownloaded)} downloaded).");
            }
            catch (OperationCanceledException)
            {
                // Cancel and failures both leave NeedsUpdate, so the main button starts another
                // install pass.
                SetUnity(UnityState.NeedsUpdate, "Stopped. Press the button again to continue where it stopped.");
            }
            catch (Exception ex)
            {
                UpdateLog("unity alpha install failed: " + ex);
                SetUnity(UnityState.NeedsUpdate, "Could not finish: " + ex.Message + "  Press the button again to continue.");
            }
            finally
            {
                stateLock?.Dispose();
                _unityBusy = false;
                _unityCts?.Dispose();
                _unityCts = null;
            }
        }

        /// <summary>
        /// Keeps status lines short. Names of up to 48 characters pass through; longer ones become
        /// "..." plus their last 45 characters, 48 in total.
        /// </summary>
        private static string ShortName(string file) => file.Length <= 48 ? file : "..." + file[^45..];

        /// <summary>Abre BRATEVIAUnity.exe con la resolución de servidor y el ticket web propios del canal.</summary>
        private async Task UnityStartAsync()
        {
            // Start flow: pick a server from the manifest and local versions, then fetch a login
            // ticket within 15 s; if that fails, ask whether to start without one. The exe is
            // started with a 20 s limit. One second later the launcher exits unless an update is
            // running. If the symbols download is still going, the window hides first and waits
            // for it for at most 15 minutes.
            if (_unityBusy) return;
            _unityBusy = true;
            UnityMainButton.IsEnabled = false;
            try
            {
                var (server, from) = GameLauncher.PickServer(_source?.Manifest, _versions);
                UnityStatusText.Text = "Getting a login ticket...";
                string? ticket = null;
                try
                {
                    using var ticketCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    ticket = await GameLauncher.FetchTicketAsync(siteBaseUrl, ticketCts.Token);
                }
                catch (Exception ticketFailure)
                {
                    // A missing ticket only warns. The user can still start, and declining returns
                    // the panel to Ready.
                    if (MessageBox.Show("Could not get a login ticket from the server:\n" + ticketFailure.Message + "\n\nWithout it the login will most likely be refused. Start BRATEVIA Unity anyway?",
                            UnityTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    { SetUnity(UnityState.Ready, "Start cancelled: no login ticket."); return; }
                }
                UpdateLog($"unity alpha: starting {UnityExeRelative} (server {server} from {from})");
                await GameLauncher.StartAsync(gameRoot, server, ticket,
                    s => { UnityStatusText.Text = s; StatusText.Text = s; },
                    TimeSpan.FromSeconds(20), UnityExeRelative);
                UnityStatusText.Text = "BRATEVIA Unity started.";
                StatusText.Text = "BRATEVIA Unity started.";
                await Task.Delay(1000);
                // While any update is still running, the launcher stays open after starting the
                // game.
                if (!_isUpdating && !_manifestUpdateRunning)
                {
                    if (_pdbTask != null && !_pdbTask.IsCompleted)
                    {
                        Hide();
                        // The window hides so only the game is visible while the symbols finish,
                        // with a 15-minute cap before shutdown.
                        await Task.WhenAny(_pdbTask, Task.Delay(TimeSpan.FromMinutes(15)));
                    }
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                SetUnity(UnityState.Ready, "Failed to start: " + ex.Message);
                MessageBox.Show(ex.Message, UnityTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _unityBusy = false;
                // The main button is re-enabled only if the state is still Ready; the failure path
                // above also sets Ready.
                if (_unityState == UnityState.Ready) UnityMainButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fixed endpoints for the marker-file update paths, the ranking panel and the launcher
        /// self-update that runs without a manifest entry.
        /// </summary>
        private readonly string remoteVersionUrl = "http://game-portal.example/updates/version.txt";
        private readonly string updatesBaseUrl = "https://game-portal.example/updates/";
        private readonly string remoteClientVersionUrl = "http://game-portal.example/updates/cliente/client_version.txt";
        private readonly string remoteClientExeUrl = "https://game-portal.example/updates/cliente/BRATEVIA.exe";
        private readonly string remoteClientPdbUrl = "http://game-portal.example/updates/cliente/BRATEVIA.pdb";
        private readonly string remoteArenaRankingUrl = "http://game-portal.example/data/arena_ranking.json";
        private readonly string remoteLauncherVersionUrl = "https://game-portal.example/updates/launcher/launcher_version.txt";
        private readonly string remoteLauncherExeUrl = "https://game-portal.example/updates/launcher/DMLauncher.exe";
        private readonly string remoteLauncherShaUrl = "https://game-portal.example/updates/launcher/DMLauncher.exe.sha256";
        /// <summary>
        /// TestOverrides.Site, when set, replaces the site base used for key checks, phase,
        /// tickets, crash reports and browser links.
        /// </summary>
        private readonly string siteBaseUrl = TestOverrides.Site ?? "https://game-portal.example";
        /// <summary>
        /// Serialises UpdateLog, which is called from the UI thread and from background installer
        /// work.
        /// </summary>
        private static readonly object UpdateLogLock = new();

        /// <summary>
        /// XAML failures are shown and rethrown, since no control exists yet to report them in.
        /// Paths are rooted at the launcher's base directory and the UI gets its initial locked
        /// look; no network work happens here.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "XAML initialization failed", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }

            gameRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Trailing backslash guaranteed; the antivirus message trims it again for display.
            if (!gameRoot.EndsWith("\\"))
                gameRoot += "\\";

            versionFolder = Path.Combine(gameRoot, "version");
            localVersionPath = Path.Combine(versionFolder, "version.txt");
            localClientVersionPath = Path.Combine(versionFolder, "client_version.txt");

            // Valores iniciales de UI antes de procesar
            StartButton.IsEnabled = false;
            StartButton.Opacity = 0.6;
            ProgressBarLauncher.Value = 0;
            StatusText.Text = "Starting launcher...";
            SeasonTimerText.Text = "Loading season...";
            RankingList.ItemsSource = null;
        }

        /// <summary>
        /// Resets the ranking header to Weekly and the main status line before startup work begins.
        /// </summary>
        private void ResetInitialStatus()
        {
            UpdateRankingTitle("Weekly");
            ProgressBarLauncher.Value = 0;
            StatusText.Text = "Initializing launcher...";
        }

        // Carga el Ranking del Coliseo en segundo plano.
        private async Task LoadArenaRankingInBackgroundAsync()
        {
            // This runs through Task.Run, so the service is created off the UI thread and every
            // control update is marshalled through the dispatcher. Weekly (type 1) is the initial
            // view; any failure only stops the countdown and shows a placeholder.
            try
            {
                _arenaService = new ArenaRankingService(remoteArenaRankingUrl);

                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateRankingTitle("Weekly");
                    LoadArenaRanking(1);
                    LoadSeasonTime(1);
                });
            }
            catch
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    SeasonTimerText.Text = "Loading Data...";
                    _seasonTimer?.Stop();
                });
            }
        }

        /// <summary>
        /// Startup order: UI reset, ranking load in the background, removal of files left by an
        /// earlier self-update, the local version store, a retry of cleanup an earlier patch left
        /// pending, the crash reporter, the manifest fetch, then the launcher self-update. A
        /// refused manifest or a started self-update sets _bootStopped, so the Unity startup does
        /// not run; other failures are only shown.
        /// </summary>
        private async Task InitializeLauncherAsync()
        {
            // Routes DNS fallback logging into update_log.txt unless something already set a
            // logger.
            if (DnsFallback.Log == null) DnsFallback.Log = UpdateLog;
            try
            {
                await Dispatcher.InvokeAsync(ResetInitialStatus); // UI setup
                await Task.Delay(150);
                _ = Task.Run(LoadArenaRankingInBackgroundAsync);

                // Runs on the UI thread: the method is entered from the dispatcher in
                // MainWindow_Loaded, so code after each await resumes there.
                ProgressBarLauncher.Value = 10;
                StatusText.Text = "Preparing environment...";
                await Task.Delay(200);

                CleanupOldLauncherFiles();

                _versions = new LocalVersionStore(versionFolder);
                await Task.Run(() => PatchInstaller.RetryPendingCleanup(gameRoot, versionFolder));

                // Crash reports carry "v<n>" only once an exe version has been recorded; otherwise
                // the value is null.
                string? exeVer = _versions.ExeVersion > 0 ? "v" + _versions.ExeVersion : null;
                CrashReporter.Start(gameRoot, versionFolder, siteBaseUrl, exeVer);

                try
                {
                    _source = await ManifestClient.FetchAsync(_versions.AcceptedSequence, s => StatusText.Text = s);
                    // El último servidor sin problemas que nos dio el manifiesto.
                    var saved = _source?.Manifest.Server;
                    // This manifest's server is kept as the last good server only when Problem()
                    // reports nothing for it.
                    if (saved != null && saved.Problem() == null) _versions.LastServer = saved;
                }
                catch (InvalidDataException refusal)
                {
                    StatusText.Text = "Update server refused: " + refusal.Message;
                    MessageBox.Show(refusal.Message + "\n\nThe launcher will not update or start the game until the server publishes a valid manifest. Ask the staff on Discord.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Error);
                    _bootStopped = true;
                    return;
                }
                if (await SelfUpdateIfNeededAsync()) _bootStopped = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Initialization failed: " + ex.Message;
                MessageBox.Show(ex.ToString(), "Initialization failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marker-file update path: compare version.txt with the remote marker, apply each missing
        /// patch in order, then update the client exe. A local 3 and a remote 5 apply patches 4 and
        /// 5, reported as [1/2] and [2/2]. A missing local file or a failed download lands in the
        /// catch, which clears _isUpdating but leaves Start disabled. Success enables Start.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                _isUpdating = true;
                DisableStartButton();
                ProgressBarLauncher.Value = 45;
                StatusText.Text = "Fetching remote version...";

                int localVersion = 0;
                int remoteVersion = 0;
                // Unparsable content gives 0, so every patch from 1 up is applied.
                int.TryParse(File.ReadAllText(localVersionPath).Trim(), out localVersion);
                using (var client = new System.Net.WebClient())
                {
                    int.TryParse((await client.DownloadStringTaskAsync(remoteVersionUrl)).Trim(), out remoteVersion);
                }
                await Task.Delay(500);

                ProgressBarLauncher.Value = 55;
                StatusText.Text = "Comparing versions...";

                if (remoteVersion > localVersion)
                {
                    ProgressBarLauncher.Value = 60;
                    StatusText.Text = $"Updates found! Applying patches {localVersion + 1} → {remoteVersion}";
                    int totalPatches = remoteVersion - localVersion;
                    int currentPatch = 0;
                    for (int patchVersion = localVersion + 1; patchVersion <= remoteVersion; patchVersion++)
                    {
                        currentPatch++;
                        // DownloadAndApplyPatch rethrows, so the first failing patch ends the loop
                        // and later patches are not tried.
                        await DownloadAndApplyPatch(patchVersion, currentPatch, totalPatches);
                    }
                    await UpdateClientExeIfNeeded();
                    ProgressBarLauncher.Value = 100;
                    StatusText.Text = "All updates complete!";
                    EnableStartButton();
                    return;
                }

                await UpdateClientExeIfNeeded();
                await Task.Delay(500);
                ProgressBarLauncher.Value = 100;
                StatusText.Text = "Game is up to date.";
                EnableStartButton();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Update check failed: " + ex.Message;
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Manifest update path. Under the cross-instance lock it applies the planned patches in
        /// order, recording each version as it completes, replaces the exe if planned, then
        /// verifies and repairs the files. The accepted sequence is stored only after verification
        /// passes, and the symbols download starts at most once per session. Every exit, early
        /// returns included, releases the lock and clears both running flags in finally.
        /// </summary>
        private async Task RunManifestUpdatesAsync(ManifestSource src)
        {
            var m = src.Manifest;
            var versions = _versions ??= new LocalVersionStore(versionFolder);
            // Re-entry guard. It is set before any await, so a second call made while the first
            // runs returns here.
            if (_manifestUpdateRunning) return;
            _manifestUpdateRunning = true;
            if (VerifiedDownload.Log == null) VerifiedDownload.Log = UpdateLog;
            try
            {
                _isUpdating = true;
                DisableStartButton();
                if (!TryTakeUpdateLock())
                {
                    StatusText.Text = "Another launcher window is already updating the game.";
                    MessageBox.Show("Another GarnoVo World launcher is already updating this game folder.\n\nClose this window and use the other one.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var plan = UpdatePlanner.Plan(m, versions.State(LauncherVersion));
                int total = plan.Patches.Count;
                int current = 0;
                foreach (var patch in plan.Patches)
                {
                    current++;
                    // When Pack03Superseded reports that the plan replaces this patch's Pack03
                    // content, that content is skipped. A patch holding nothing else is marked
                    // applied without being downloaded.
                    bool skipPack03 = UpdatePlanner.Pack03Superseded(plan.Patches, patch);
                    if (skipPack03 && patch.Contents.All(c => c == "Pack03"))
                    {
                        versions.PatchVersion = patch.Version;
                        continue;
                    }
                    await ApplyPatchFromManifestAsync(src, patch, skipPack03, current, total);
                    // Recorded per patch rather than at the end, so completed patches stay
                    // recorded if a later one fails.
                    versions.PatchVersion = patch.Version;
                }

                if (plan.ExeUpdate && plan.Exe != null)
                    await UpdateExeFromManifestAsync(src, plan.Exe, m.Pdb);

                // A failed verification returns without storing the sequence and leaves Start
                // disabled; VerifyInstallationAsync has already informed the user.
                if (!await VerifyInstallationAsync(src, true)) return;

                versions.AcceptedSequence = m.Sequence;
                ProgressBarLauncher.Value = 100;
                StatusText.Text = plan.Nothing ? "Game is up to date (files verified)." : "All updates complete (files verified).";
                EnableStartButton();
                // Only the first successful run starts the symbols task, and UnityStartAsync may
                // wait on it before exiting.
                if (_pdbTask == null)
                    _pdbTask = UpdatePdbInBackgroundAsync(src, m.Pdb, StatusText.Text);
            }
            catch (Exception ex) when (SafeFile.IsVirusError(ex))
            {
                // Antivirus blocks get their own message with exclusion steps; every other failure
                // gets the generic message below.
                UpdateLog("antivirus block: " + ex);
                StatusText.Text = "Update blocked by the antivirus (ELVOFEN_Archive_Tool.exe).";
                MessageBox.Show("Your antivirus blocked ELVOFEN_Archive_Tool.exe, the small tool that installs this update into Data\\pack01 (it comes with the update and is removed when the update ends).\n\nDetails: " + ex.Message
                    + "\n\nTo fix it:\n1. Add the game folder to the antivirus exclusions:\n      " + gameRoot.TrimEnd('\\')
                    + "\n   (Windows Security > Virus & threat protection > Manage settings > Exclusions > Add an exclusion > Folder)\n2. If it was quarantined, open Protection history and choose Restore / Allow on device.\n3. Open the launcher again.",
                    "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                UpdateLog("update failed: " + ex);
                StatusText.Text = "Update failed: " + ex.Message;
                MessageBox.Show("The update could not be completed:\n\n" + ex.Message + "\n\nCheck your connection and open the launcher again. If it keeps failing, use Repair.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _updateLock?.Dispose();
                _updateLock = null;
                _manifestUpdateRunning = false;
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Optional symbols download. It is skipped when the manifest lists none or the local file
        /// already matches size and SHA-256; size is compared first so a file of the wrong size is
        /// not hashed. The file downloads to .new and is then moved over the target. Failures are
        /// only logged, and the status line goes back to doneText unless a game start or an update
        /// has taken it over.
        /// </summary>
        private async Task UpdatePdbInBackgroundAsync(ManifestSource src, Artifact? pdb, string doneText)
        {
            if (pdb == null) return;
            var target = Path.Combine(gameRoot, "BRATEVIA.pdb");
            try
            {
                var existing = new FileInfo(target);
                bool current = existing.Exists && existing.Length == pdb.Size;
                if (current)
                    current = await Task.Run(() => Hashing.HexEquals(Hashing.Sha256File(target), pdb.Sha256));
                if (current) return;

                var temp = Path.Combine(gameRoot, "BRATEVIA.pdb.new");
                await VerifiedDownload.DownloadAsync(src.Url(pdb.File), temp, pdb.Size, pdb.Sha256, pct =>
                    Dispatcher.Invoke(() =>
                    {
                        if (!_gameStarting && !_isUpdating) StatusText.Text = $"{doneText} Crash symbols: {pct}%";
                    }), default);
                // The overwriting move replaces the old file in one step, after VerifiedDownload
                // was given the expected size and hash.
                File.Move(temp, target, true);
            }
            catch (Exception ex)
            {
                UpdateLog("crash symbols (optional) not updated: " + ex.Message);
            }
            finally
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!_gameStarting && !_isUpdating) StatusText.Text = doneText;
                });
            }
        }

        /// <summary>
        /// Opens versionFolder/update.lock exclusively with DeleteOnClose and keeps it in
        /// _updateLock until RunManifestUpdatesAsync's finally disposes it. Already holding it
        /// counts as success. An IOException, such as another launcher holding the file, returns
        /// false. Any other exception returns true, so the update goes ahead without the lock.
        /// </summary>
        private bool TryTakeUpdateLock()
        {
            if (_updateLock != null) return true;
            try
            {
                Directory.CreateDirectory(versionFolder);
                _updateLock = new FileStream(Path.Combine(versionFolder, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                return true;
            }
            catch (IOException) { return false; }
            catch { return true; }
        }

        /// <summary>
        /// Downloads one patch archive into gameRoot with its expected size and hash, then extracts
        /// it, optionally without Pack03. When the patch has Import content, it first waits for
        /// leftover archive tools and then imports into pack01. The finally deletes the archive and
        /// runs post-patch cleanup even when extraction or import threw, passing a null extraction
        /// if extraction never finished.
        /// </summary>
        private async Task ApplyPatchFromManifestAsync(ManifestSource src, PatchEntry patch, bool skipPack03, int current, int total)
        {
            var local = Path.Combine(gameRoot, patch.File);
            StatusText.Text = $"[{current}/{total}] Downloading patch {patch.Version}...";
            ProgressBarLauncher.Value = 0;
            await VerifiedDownload.DownloadAsync(src.Url(patch.File), local, patch.Size, patch.Sha256, pct =>
                Dispatcher.Invoke(() =>
                {
                    ProgressBarLauncher.Value = pct;
                    StatusText.Text = $"[{current}/{total}] Downloading patch {patch.Version}... {pct}%";
                }), default);

            // Marshals each message to the UI thread so PatchInstaller can report from any thread.
            Action<string> status = s => Dispatcher.Invoke(() => StatusText.Text = s);
            bool hasImport = patch.Contents.Contains("Import");
            PatchExtraction? extraction = null;
            try
            {
                if (hasImport)
                    await PatchInstaller.WaitForStrayArchiveToolsAsync(gameRoot, status);

                StatusText.Text = $"[{current}/{total}] Extracting patch {patch.Version}...";
                ProgressBarLauncher.Value = 80;
                extraction = await Task.Run(() => PatchInstaller.Extract(local, gameRoot, skipPack03, UpdateLog));
                UpdateLog($"patch {patch.Version}: {extraction.Written.Count} file(s) written, {extraction.Unchanged.Count} already identical"
                    + (extraction.ArchiveTool != null ? ", tool " + Path.GetFileName(extraction.ArchiveTool) : ""));

                if (hasImport)
                {
                    ProgressBarLauncher.Value = 90;
                    await PatchInstaller.ImportIntoPack01Async(gameRoot, extraction, status, s => UpdateLog($"patch {patch.Version}: {s}"));
                }
            }
            finally
            {
                // Copied to a local before the lambda, so the cleanup uses the value as it stands
                // here.
                var done = extraction;
                await Task.Run(() =>
                {
                    SafeFile.TryDelete(local, 2, 250);
                    PatchInstaller.CleanupAfterPatch(gameRoot, done, versionFolder);
                });
            }

            ProgressBarLauncher.Value = 100;
            StatusText.Text = $"Patch {patch.Version} applied.";
        }

        /// <summary>
        /// Appends a timestamped line, tagged with the launcher version, to
        /// versionFolder/update_log.txt. Once the file passes 256 KiB it is moved to
        /// update_log.txt.old, replacing any earlier one, so at most two logs exist. IO errors are
        /// swallowed so logging cannot break an update.
        /// </summary>
        private void UpdateLog(string line)
        {
            lock (UpdateLogLock)
            {
                try
                {
                    Directory.CreateDirectory(versionFolder);
                    var path = Path.Combine(versionFolder, "update_log.txt");
                    if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                        File.Move(path, path + ".old", true);
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{LauncherVersion} {line}{Environment.NewLine}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces BRATEVIA.exe through a three-file swap: the download, with size and hash given,
        /// lands in .exe.new, the current exe moves to .exe.old, .new moves into place, and .old is
        /// deleted. If a move fails and the target is gone, the backup is moved back, the temp file
        /// is removed and an IOException is thrown. The exe version is recorded only after the swap
        /// succeeds.
        /// </summary>
        private async Task UpdateExeFromManifestAsync(ManifestSource src, Artifact exe, Artifact? pdb)
        {
            string targetExe = Path.Combine(gameRoot, "BRATEVIA.exe");
            string tempExe = Path.Combine(gameRoot, "BRATEVIA.exe.new");
            string backupExe = Path.Combine(gameRoot, "BRATEVIA.exe.old");

            StatusText.Text = $"Downloading game client v{exe.Version}...";
            ProgressBarLauncher.Value = 0;
            await VerifiedDownload.DownloadAsync(src.Url(exe.File), tempExe, exe.Size, exe.Sha256, pct =>
                Dispatcher.Invoke(() =>
                {
                    ProgressBarLauncher.Value = pct;
                    StatusText.Text = $"Downloading game client v{exe.Version}... {pct}%";
                }), default);

            try
            {
                if (File.Exists(backupExe)) File.Delete(backupExe);
                if (File.Exists(targetExe)) File.Move(targetExe, backupExe);
                File.Move(tempExe, targetExe);
                try { File.Delete(backupExe); } catch { }
            }
            catch (Exception ex)
            {
                if (!File.Exists(targetExe) && File.Exists(backupExe))
                {
                    try { File.Move(backupExe, targetExe); } catch { }
                }
                try { File.Delete(tempExe); } catch { }
                throw new IOException("could not replace BRATEVIA.exe (is the game running?): " + ex.Message);
            }

            _versions!.ExeVersion = exe.Version;
            StatusText.Text = $"Game client updated to v{exe.Version}.";
        }

        /// <summary>
        /// Verifies the install against the manifest and writes the result to the report file. With
        /// repair set, mismatches under Data/Pack03 re-apply the newest Pack03 patch and a
        /// mismatched BRATEVIA.exe is downloaded again. One more verification then runs with repair
        /// off, so at most one repair pass happens. Remaining file problems block only when the
        /// manifest enforces files. pack01 problems block when enforced and otherwise show a
        /// warning for 1.5 s. Returns false only when it blocks.
        /// </summary>
        private async Task<bool> VerifyInstallationAsync(ManifestSource src, bool repair)
        {
            var m = src.Manifest;
            StatusText.Text = "Verifying game files...";
            ProgressBarLauncher.Value = 0;
            var report = await Task.Run(() => InstallVerifier.Verify(gameRoot, m, true,
                p => Dispatcher.Invoke(() => StatusText.Text = "Verifying " + p + "...")));

            try
            {
                // Writing the report is best effort; a failure there does not affect the result.
                File.WriteAllText(_versions!.ReportPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} launcher v{LauncherVersion} manifest {m.Sequence}\n"
                    + (report.Ok ? "OK\n" : string.Join("\n", report.Issues) + "\n"));
            }
            catch { }

            if (!report.FilesOk && repair)
            {
                StatusText.Text = "Game files differ from the official ones - repairing...";
                var pack03 = UpdatePlanner.LatestPack03Patch(m);
                if (pack03 != null && report.Issues.Any(i => i.Path.StartsWith("Data/Pack03", StringComparison.OrdinalIgnoreCase)))
                    await ApplyPatchFromManifestAsync(src, pack03, false, 1, 1);
                if (m.Exe != null && report.Issues.Any(i => i.Path.Equals("BRATEVIA.exe", StringComparison.OrdinalIgnoreCase)))
                    await UpdateExeFromManifestAsync(src, m.Exe, m.Pdb);
                return await VerifyInstallationAsync(src, false);
            }

            if (!report.FilesOk && m.Enforce.Files)
            {
                // pack01 issues are left out here because the check below handles them.
                var list = string.Join("\n", report.Issues.Where(i => i.Kind != IssueKind.Pack01).Select(i => " - " + i.Path + ": " + i.Detail));
                StatusText.Text = "Game files could not be repaired.";
                MessageBox.Show("These game files do not match the official ones and could not be repaired:\n\n" + list + "\n\nReinstall the client from the site, or ask for help on Discord.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!report.Pack01Ok)
            {
                var list = string.Join("\n", report.Issues.Where(i => i.Kind == IssueKind.Pack01).Select(i => " - " + i.Detail));
                if (m.Enforce.Pack01)
                {
                    StatusText.Text = "Data\\pack01 is not the official one.";
                    MessageBox.Show("Your Data\\pack01 does not match the official game files:\n\n" + list + "\n\nUse Repair (it re-applies every pack01 update). If it still fails, this pack01 comes from another game version or was modified: reinstall the client from the site.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                StatusText.Text = "Warning: Data\\pack01 differs from the official one.";
                await Task.Delay(1500);
            }
            return true;
        }

        /// <summary>
        /// Launcher exe path: the process path, else the main module's file, else DMLauncher.exe in
        /// the base directory.
        /// </summary>
        private static string? LauncherExePath => Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DMLauncher.exe");

        /// <summary>Borra restos de actualizaciones anteriores del launcher.</summary>
        private void CleanupOldLauncherFiles()
        {
            // Removes the files an earlier self-update leaves behind: the old exe, a leftover .new
            // exe and the swap script. Each file is deleted separately, so one locked file does
            // not stop the others, and nothing is reported.
            try
            {
                var dir = Path.GetDirectoryName(LauncherExePath) ?? gameRoot;
                foreach (var name in new[] { "DMLauncher.exe.old", "DMLauncher.exe.new", "launcher_update.cmd" })
                {
                    var file = Path.Combine(dir, name);
                    if (File.Exists(file))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Comprueba si hay una versión más nueva de este propio launcher. Si la hay, la descarga, la cambia con .old
        /// y se reinicia por sí solo. Devuelve <c>true</c> si arrancó la nueva versión (el juego no se llega a lanzar).</summary>
        private async Task<bool> SelfUpdateIfNeededAsync()
        {
            // Self-update. When the manifest has a launcher entry, a higher version downloads to
            // DMLauncher.exe.new with the manifest's size and hash. Otherwise a plain version file
            // is read, and the exe must be at least 20 MiB and match a SHA-256 taken from the
            // .sha256 file, whose first token must be 64 characters. A generated cmd script then
            // waits for this process to exit, swaps the exe through .old and starts the new one.
            // Returning true means the app is shutting down; any failure deletes .new and the
            // current launcher continues.
            var exePath = LauncherExePath;
            var dir = Path.GetDirectoryName(exePath) ?? gameRoot;
            var newExe = Path.Combine(dir, "DMLauncher.exe.new");
            try
            {
                var launcher = _source?.Manifest.Launcher;
                int newest;
                if (launcher != null)
                {
                    newest = launcher.Version;
                    // Equal or lower versions are ignored, so a manifest entry cannot downgrade
                    // the launcher.
                    if (newest <= LauncherVersion) return false;
                    StatusText.Text = $"Updating launcher (v{LauncherVersion} → v{newest})...";
                    ProgressBarLauncher.Value = 0;
                    try { File.Delete(newExe); } catch { }
                    await VerifiedDownload.DownloadAsync(_source!.Url(launcher.File), newExe, launcher.Size, launcher.Sha256, pct =>
                        Dispatcher.Invoke(() => { ProgressBarLauncher.Value = pct; StatusText.Text = $"Downloading launcher v{newest}... {pct}%"; }), default);
                }
                else
                {
                    using var wc = new System.Net.WebClient();
                    string remote;
                    try
                    {
                        remote = await wc.DownloadStringTaskAsync(remoteLauncherVersionUrl);
                    }
                    catch { return false; /* sin red o no existe todavía: se queda la versión actual */ }
                    if (!int.TryParse(remote.Trim(), out newest) || newest <= LauncherVersion) return false;
                    StatusText.Text = $"Updating launcher (v{LauncherVersion} → v{newest})...";
                    ProgressBarLauncher.Value = 0;
                    wc.DownloadProgressChanged += (_, e) =>
                    {
                        ProgressBarLauncher.Value = e.ProgressPercentage;
                        StatusText.Text = $"Downloading launcher v{newest}... {e.ProgressPercentage}%";
                    };
                    try { File.Delete(newExe); } catch { }
                    await wc.DownloadFileTaskAsync(new Uri(remoteLauncherExeUrl), newExe);

                    var downloaded = new FileInfo(newExe);
                    if (!downloaded.Exists || downloaded.Length < 20L * 1024 * 1024)
                        throw new InvalidDataException("downloaded file is too small");

                    string? expected = null;
                    try
                    {
                        var shaLine = await wc.DownloadStringTaskAsync(remoteLauncherShaUrl);
                        // Only the first space-separated token counts, lower-cased, so a bare hash
                        // and a "hash filename" line both work.
                        expected = shaLine.Trim().Split(' ')[0].ToLowerInvariant();
                    }
                    catch { }
                    if (string.IsNullOrEmpty(expected) || expected.Length != 64)
                        throw new InvalidDataException("sha256 of the new launcher is not available");
                    {
                        string actual;
                        using (var sha = SHA256.Create())
                        using (var stream = File.OpenRead(newExe))
                            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        if (actual != expected) throw new InvalidDataException("sha256 mismatch");
                    }
                }
                var exeName = Path.GetFileName(exePath);
                var script = Path.Combine(dir, "launcher_update.cmd");
                int myPid = Environment.ProcessId;
                var cmd = new StringBuilder();
                cmd.AppendLine("@echo off");
                cmd.AppendLine("cd /d \"" + dir + "\"");
                cmd.AppendLine(":wait");
                cmd.AppendLine("timeout /t 1 /nobreak >nul");
                // Polls once a second until no process with this PID is listed, so the exe is no
                // longer in use when it is moved.
                cmd.AppendLine("tasklist /fi \"PID eq " + myPid + "\" 2>nul | find \"" + myPid + "\" >nul && goto wait");
                cmd.AppendLine("if exist \"" + exeName + ".old\" del /f /q \"" + exeName + ".old\"");
                cmd.AppendLine("move /y \"" + exeName + "\" \"" + exeName + ".old\" >nul");
                cmd.AppendLine("move /y \"DMLauncher.exe.new\" \"" + exeName + "\" >nul");
                cmd.AppendLine("start \"\" \"" + exeName + "\"");
                File.WriteAllText(script, cmd.ToString(), Encoding.ASCII);

                StatusText.Text = "Restarting with the new launcher...";
                await Task.Delay(600);
                // A hidden cmd process runs the script, and the launcher then shuts down, which
                // ends the script's wait loop.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
                await Dispatcher.InvokeAsync(() => Application.Current.Shutdown());
                return true;
            }
            catch (Exception reason)
            {
                try { File.Delete(newExe); } catch { }
                // Una actualización del launcher que falla (sin red, antivirus, archivo bloqueado) no impide jugar.
                StatusText.Text = "Launcher update skipped: " + reason.Message;
                await Task.Delay(1500);
                return false;
            }
        }

        /// <summary>Actualiza SOLO el cliente del juego (BRATEVIA.exe) usando la marca separada client_version.txt.</summary>
        private async Task UpdateClientExeIfNeeded()
        {
            // Marker-file client update. It compares version/client_version.txt with the remote
            // marker and replaces BRATEVIA.exe through the .new/.old swap. An unreachable or
            // unparsable remote marker skips the update, and an up-to-date client still gets the
            // pdb if it is missing. A download under 1 MiB is discarded. The local marker is
            // written only after the exe swap, so a failed swap is tried again on the next run.
            // Errors go to the status line and are not thrown.
            try
            {
                int localClientVersion = 0;
                int remoteClientVersion;

                // 1. Leer versión local DEL CLIENTE
                if (File.Exists(localClientVersionPath))
                {
                    // A missing or unparsable local marker leaves 0, so any positive remote
                    // version triggers an update.
                    int.TryParse(File.ReadAllText(localClientVersionPath).Trim(), out localClientVersion);
                }

                using var client = new System.Net.WebClient();

                // 2. Obtener versión remota del cliente
                string remoteStr;
                try
                {
                    remoteStr = await client.DownloadStringTaskAsync(remoteClientVersionUrl);
                }
                catch
                {
                    return; // Si falla la marca, no actualizar el cliente por seguridad
                }

                if (!int.TryParse(remoteStr.Trim(), out remoteClientVersion))
                {
                    return;
                }

                if (remoteClientVersion <= localClientVersion)
                {
                    // El exe está al día, pero el pdb puede faltar: se descarga si falta
                    if (!File.Exists(Path.Combine(gameRoot, "BRATEVIA.pdb")))
                    {
                        await TryDownloadClientPdb(client);
                    }
                    return;
                }

                StatusText.Text = $"Updating game client (v{localClientVersion} → v{remoteClientVersion})...";
                ProgressBarLauncher.Value = 0;

                string targetExe = Path.Combine(gameRoot, "BRATEVIA.exe");
                string tempExe = Path.Combine(gameRoot, "BRATEVIA.exe.new");
                string backupExe = Path.Combine(gameRoot, "BRATEVIA.exe.old");

                client.DownloadProgressChanged += (s, e) =>
                {
                    ProgressBarLauncher.Value = e.ProgressPercentage;
                    StatusText.Text = $"Downloading game client v{remoteClientVersion}... {e.ProgressPercentage}%";
                };

                // 3. Descargar a archivo temporal
                await client.DownloadFileTaskAsync(new Uri(remoteClientExeUrl), tempExe);

                // Verificar que el archivo descargado sea válido
                FileInfo downloadedExe = new FileInfo(tempExe);
                if (!downloadedExe.Exists || downloadedExe.Length < 1048576)
                {
                    try { File.Delete(tempExe); } catch { }
                    StatusText.Text = "Client update failed: downloaded file is invalid.";
                    await Task.Delay(1500);
                    return;
                }

                // 4. Reemplazo atómico del EJECUTABLE
                try
                {
                    if (File.Exists(backupExe)) File.Delete(backupExe);
                    if (File.Exists(targetExe)) File.Move(targetExe, backupExe);

                    File.Move(tempExe, targetExe);

                    try { File.Delete(backupExe); } catch { }
                }
                catch (Exception exReplace)
                {
                    if (!File.Exists(targetExe) && File.Exists(backupExe))
                    {
                        try { File.Move(backupExe, targetExe); } catch { }
                    }
                    try { File.Delete(tempExe); } catch { }
                    StatusText.Text = "Client update failed: " + exReplace.Message + " (is the game running?)";
                    await Task.Delay(2000);
                    return;
                }

                // 5. Descargar el PDB del cliente
                await TryDownloadClientPdb(client);

                Directory.CreateDirectory(versionFolder);
                File.WriteAllText(localClientVersionPath!, remoteClientVersion.ToString());

                ProgressBarLauncher.Value = 100;
                StatusText.Text = $"Game client updated to v{remoteClientVersion}!";
                await Task.Delay(1000);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Client update error: " + ex.Message;
                await Task.Delay(1500);
            }
        }

        /// <summary>
        /// Downloads BRATEVIA.pdb to .pdb.new and swaps it in through .pdb.old only when it is
        /// larger than 1 MiB; a smaller file is deleted. Any failure is swallowed after an attempt
        /// to remove the temp file, since the symbols are optional.
        /// </summary>
        private async Task TryDownloadClientPdb(System.Net.WebClient client)
        {
            try
            {
                string targetPdb = Path.Combine(gameRoot, "BRATEVIA.pdb");
                string tempPdb = Path.Combine(gameRoot, "BRATEVIA.pdb.new");
                string backupPdb = Path.Combine(gameRoot, "BRATEVIA.pdb.old");

                client.DownloadProgressChanged += (s, e) =>
                {
                    ProgressBarLauncher.Value = e.ProgressPercentage;
                    StatusText.Text = $"Downloading debug symbols (BRATEVIA.pdb)... {e.ProgressPercentage}%";
                };

                await client.DownloadFileTaskAsync(new Uri(remoteClientPdbUrl), tempPdb);

                var downloaded = new FileInfo(tempPdb);
                if (downloaded.Exists && downloaded.Length > 1048576)
                {
                    if (File.Exists(backupPdb)) File.Delete(backupPdb);
                    if (File.Exists(targetPdb)) File.Move(targetPdb, backupPdb);
                    File.Move(tempPdb, targetPdb);
                    try { File.Delete(backupPdb); } catch { }
                    StatusText.Text = "Debug symbols (BRATEVIA.pdb) updated.";
                    await Task.Delay(800);
                    return;
                }
                try { File.Delete(tempPdb); } catch { }
            }
            catch
            {
                try { File.Delete(Path.Combine(gameRoot, "BRATEVIA.pdb.new")); } catch { }
            }
        }

        /// <summary>
        /// Imports Data/Import into Pack01.hf with the archive tool when both are present. It waits
        /// up to 5 s, in 500 ms steps, for the tool file to be free, plus one more second, then
        /// runs the tool up to three times, 1.5 s apart, until it exits with 0. The Import folder
        /// and the tool are deleted afterwards whether or not the import succeeded; a failure only
        /// changes the status text.
        /// </summary>
        private async Task UpdatePack01IfNeeded()
        {
            try
            {
                string dataPath = Path.Combine(gameRoot, "Data");
                string toolPath = Path.Combine(dataPath, "ELVOFEN_Archive_Tool.exe");
                string importPath = Path.Combine(dataPath, "Import");

                if (File.Exists(toolPath) && Directory.Exists(importPath))
                {
                    StatusText.Text = "Preparing to update Pack01.hf...";
                    for (int waitTime = 0; IsFileLocked(toolPath) && waitTime < 5000; waitTime += 500)
                        await Task.Delay(500);
                    await Task.Delay(1000);

                    var psi = new ProcessStartInfo
                    {
                        FileName = toolPath,
                        Arguments = "-i Pack01.hf Import",
                        WorkingDirectory = dataPath,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    bool success = false;
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            StatusText.Text = $"Updating Pack01.hf... (Attempt {attempt}/3)";
                            using var process = Process.Start(psi);
                            if (process == null) throw new Exception("Failed to start process.");
                            // Both redirected streams are read to the end before waiting for exit,
                            // so the tool cannot stall on a full output pipe.
                            await process.StandardOutput.ReadToEndAsync();
                            string error = await process.StandardError.ReadToEndAsync();
                            await process.WaitForExitAsync();
                            if (process.ExitCode == 0)
                            {
                                success = true;
                                break;
                            }
                            // Tool errors go to the console only; the status line shows just the
                            // final outcome.
                            Console.WriteLine("[Pack01] Error: " + error);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[Pack01] Exception on attempt {attempt}: {ex.Message}");
                        }
                        await Task.Delay(1500);
                    }

                    StatusText.Text = success ? "Pack01 updated successfully!" : "Warning: Pack01 update may have failed.";
                    TryDeleteDirectory(importPath);
                    TryDeleteFile(toolPath);
                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Pack01 update error: " + ex.Message;
            }
        }

        /// <summary>
        /// True when the file cannot be opened exclusively for read and write. OpenOrCreate would
        /// create a missing file, so the caller checks that it exists first.
        /// </summary>
        private static bool IsFileLocked(string path)
        {
            try
            {
                using (File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch
            {
                return true;
            }
        }

        private static void TryDeleteFile(string path) => SafeFile.TryDelete(path, 4, 250);

        private static void TryDeleteDirectory(string path) => SafeFile.TryDeleteDirectory(path, 4, 250);

        /// <summary>
        /// Marker-file patch. It probes for patch_&lt;n&gt;.zip and falls back to .rar when the zip
        /// cannot be opened, downloads the archive into gameRoot, and extracts it (zip in-process,
        /// rar through WinRAR). A failed extraction is retried once after 1 s; if it still fails,
        /// an exception ends the caller's loop. On success the Pack01 import runs, version.txt is
        /// set to n, and the archive, Import folder and tool are removed on a best-effort basis.
        /// </summary>
        private async Task DownloadAndApplyPatch(int newVersion, int currentPatch, int totalPatches)
        {
            string zipName = $"patch_{newVersion}.zip";
            string rarName = $"patch_{newVersion}.rar";
            string zipUrl = updatesBaseUrl + zipName;
            string rarUrl = updatesBaseUrl + rarName;
            string zipLocal = Path.Combine(gameRoot, zipName);
            string rarLocal = Path.Combine(gameRoot, rarName);
            string patchUrl = zipUrl;
            string patchToUseLocal = zipLocal;
            bool isRar = false;

            try
            {
                using (var probe = new System.Net.WebClient())
                {
                    try
                    {
                        // Any failure to open the zip, not only a missing file, switches to the
                        // rar name.
                        probe.OpenRead(zipUrl).Dispose();
                    }
                    catch
                    {
                        patchUrl = rarUrl;
                        patchToUseLocal = rarLocal;
                        isRar = true;
                    }
                }

                StatusText.Text = $"[{currentPatch}/{totalPatches}] Downloading patch {newVersion}...";
                ProgressBarLauncher.Value = 0;
                using (var client = new System.Net.WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        ProgressBarLauncher.Value = e.ProgressPercentage;
                        StatusText.Text = $"[{currentPatch}/{totalPatches}] Downloading patch {newVersion}... {e.ProgressPercentage}%";
                    };
                    await client.DownloadFileTaskAsync(new Uri(patchUrl), patchToUseLocal);
                }
                await Task.Delay(2000);

                string dataPath = Path.Combine(gameRoot, "Data");
                StatusText.Text = "Preparing files for update...";
                ProgressBarLauncher.Value = 50;
                await Task.Delay(500);

                StatusText.Text = $"Extracting patch {newVersion}...";
                ProgressBarLauncher.Value = 80;

                bool extracted = false;
                try
                {
                    if (isRar)
                    {
                        string winRar = FindWinRARPath();
                        if (string.IsNullOrEmpty(winRar) || !File.Exists(winRar))
                            throw new Exception("WinRAR not found! Please install WinRAR to extract .rar patches.");
                        // Runs WinRAR's x command into gameRoot; a non-zero exit code counts as
                        // failure.
                        var rar = Process.Start(new ProcessStartInfo
                        {
                            FileName = winRar,
                            Arguments = $"x -ibck -inul -y \"{patchToUseLocal}\" \"{gameRoot}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false
                        })!;
                        rar.WaitForExit();
                        if (rar.ExitCode != 0)
                            throw new Exception($"WinRAR exited with code {rar.ExitCode}.");
                    }
                    else
                    {
                        ZipFile.ExtractToDirectory(patchToUseLocal, gameRoot, true);
                    }
                    extracted = true;
                }
                catch (Exception ex)
                {
                    StatusText.Text = "Extraction failed: " + ex.Message;
                    extracted = false;
                }

                if (!extracted)
                {
                    StatusText.Text = "Retrying extraction...";
                    await Task.Delay(1000);
                    try
                    {
                        if (isRar)
                        {
                            string winRar = FindWinRARPath();
                            if (!string.IsNullOrEmpty(winRar) && File.Exists(winRar))
                            {
                                var rar = Process.Start(new ProcessStartInfo
                                {
                                    FileName = winRar,
                                    Arguments = $"x -ibck -inul -y \"{patchToUseLocal}\" \"{gameRoot}\"",
                                    CreateNoWindow = true,
                                    UseShellExecute = false
                                })!;
                                rar.WaitForExit();
                                extracted = rar.ExitCode == 0;
                            }
                        }
                        else
                        {
                            ZipFile.ExtractToDirectory(patchToUseLocal, gameRoot, true);
                            extracted = true;
                        }
                    }
                    catch { }
                }

                // A patch that could not be extracted is not recorded as applied.
                if (!extracted) throw new Exception($"patch {newVersion} could not be extracted.");
                await UpdatePack01IfNeeded();
                await Task.Delay(1000);
                // Written only after extraction and import, so a stop before this point applies
                // the patch again on the next run.
                File.WriteAllText(localVersionPath, newVersion.ToString());

                try
                {
                    if (File.Exists(patchToUseLocal)) File.Delete(patchToUseLocal);
                    string importPath = Path.Combine(dataPath, "Import");
                    string toolPath = Path.Combine(dataPath, "ELVOFEN_Archive_Tool.exe");
                    await Task.Delay(800);
                    if (Directory.Exists(importPath)) Directory.Delete(importPath, true);
                    if (File.Exists(toolPath)) File.Delete(toolPath);
                }
                catch { }

                ProgressBarLauncher.Value = 100;
                StatusText.Text = $"Patch {newVersion} applied successfully!";
                await Task.Delay(600);
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Patch {newVersion} failed: {ex.Message}";
                // The update loop stops here: later patches build on this one.
                throw;
            }
        }

        /// <summary>
        /// Deletes the given patch file, then gameRoot/Import and
        /// gameRoot/ELVOFEN_Archive_Tool.exe, and repeats the last two after one second. Any
        /// exception ends it silently.
        /// </summary>
        private async Task SafeCleanupAsync(string patchFilePath)
        {
            try
            {
                await Task.Delay(1000);
                string importPath = Path.Combine(gameRoot, "Import");
                string toolPath = Path.Combine(gameRoot, "ELVOFEN_Archive_Tool.exe");

                if (File.Exists(patchFilePath)) File.Delete(patchFilePath);
                if (Directory.Exists(importPath)) Directory.Delete(importPath, true);
                if (File.Exists(toolPath)) File.Delete(toolPath);

                await Task.Delay(1000);
                if (Directory.Exists(importPath)) Directory.Delete(importPath, true);
                if (File.Exists(toolPath)) File.Delete(toolPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks both registry views for the VC++ 2013 x86 runtime (value Installed equal to 1).
        /// If it is absent, the installer is downloaded to the temp folder and run quietly with no
        /// restart. Download progress maps to 20–70 on the bar, so 50% shows 45. Exit codes 0 and
        /// 3010 count as success; anything else, like any other failure, is shown on the status
        /// line only.
        /// </summary>
        private async Task EnsureVCRedist2013InstalledAsync()
        {
            try
            {
                StatusText.Text = "Checking Visual C++ 2013 Redistributable...";
                ProgressBarLauncher.Value = 10;

                bool installed = false;
                foreach (var keyPath in new[] { "SOFTWARE\\Microsoft\\VisualStudio\\12.0\\VC\\Runtimes\\x86", "SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\12.0\\VC\\Runtimes\\x86" })
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                    if (key != null)
                    {
                        var value = key.GetValue("Installed");
                        if (value != null && value.ToString() == "1")
                        {
                            installed = true;
                            break;
                        }
                    }
                }

                if (installed)
                {
                    StatusText.Text = "Visual C++ 2013 Redistributable already installed.";
                    ProgressBarLauncher.Value = 100;
                    await Task.Delay(800);
                    return;
                }

                StatusText.Text = "Downloading Visual C++ 2013 Redistributable...";
                ProgressBarLauncher.Value = 20;
                string url = "https://game-portal.example/updates/cliente/vcredist_x86.exe";
                string installerPath = Path.Combine(Path.GetTempPath(), "vcredist_x86_installer.exe");
                if (File.Exists(installerPath))
                {
                    try { File.Delete(installerPath); } catch { }
                }

                using (var client = new System.Net.WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        ProgressBarLauncher.Value = 20 + e.ProgressPercentage / 2;
                        StatusText.Text = $"Downloading Visual C++ 2013... {e.ProgressPercentage}%";
                    };
                    await client.DownloadFileTaskAsync(url, installerPath);
                }

                StatusText.Text = "Installing Visual C++ 2013 Redistributable...";
                ProgressBarLauncher.Value = 80;
                var setup = Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/install /quiet /norestart",
                    UseShellExecute = false,
                    CreateNoWindow = true
                })!;
                await setup.WaitForExitAsync();
                // 3010: installed, a restart is pending (/norestart).
                if (setup.ExitCode != 0 && setup.ExitCode != 3010)
                    throw new Exception($"the installer exited with code {setup.ExitCode}.");

                StatusText.Text = "Finalizing installation...";
                ProgressBarLauncher.Value = 95;
                await Task.Delay(1500);
                try
                {
                    if (File.Exists(installerPath)) File.Delete(installerPath);
                }
                catch { }

                StatusText.Text = "Visual C++ 2013 Redistributable installed successfully!";
                ProgressBarLauncher.Value = 100;
                await Task.Delay(800);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error checking Visual C++ 2013 Redistributable: " + ex.Message;
            }
        }

        /// <summary>
        /// Also clears _isUpdating, so enabling Start ends the updating state. Dispatcher.Invoke
        /// lets it be called from any thread.
        /// </summary>
        private void EnableStartButton()
        {
            _isUpdating = false;
            StartButton.Dispatcher.Invoke(() =>
            {
                StartButton.IsEnabled = true;
                StartButton.Opacity = 1;
            });
        }

        /// <summary>
        /// Leaves _isUpdating unchanged and dims the button the same way the constructor does.
        /// </summary>
        private void DisableStartButton()
        {
            StartButton.Dispatcher.Invoke(() =>
            {
                StartButton.IsEnabled = false;
                StartButton.Opacity = 0.6;
            });
        }

        /// <summary>
        /// Start drives only the Unity channel. During an update, or while the button is disabled,
        /// it only shows a wait message; otherwise it starts the game when the state is Ready and
        /// nothing is busy.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || !StartButton.IsEnabled)
            {
                StatusText.Text = "Please wait - update in progress...";
                return;
            }
            if (_unityState == UnityState.Ready && !_unityBusy)
                await UnityStartAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void CreateAccount_Click(object sender, RoutedEventArgs e) => OpenSite("/register");

        private void ForgotPassword_Click(object sender, RoutedEventArgs e) => OpenSite("/forgot");

        /// <summary>
        /// Opens siteBaseUrl plus path in the default browser. If that fails, the address is shown
        /// so the user can open it.
        /// </summary>
        private void OpenSite(string path)
        {
            var url = siteBaseUrl + path;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the browser: " + ex.Message + "\n\nOpen this address yourself:\n" + url, "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Repair runs a full-verify install of the Unity channel, but only when a manifest is
        /// known, nothing is busy and the state is NeedsUpdate or Ready.
        /// </summary>
        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            bool canRepair = _unitySource != null && !_unityBusy && _unityState is UnityState.NeedsUpdate or UnityState.Ready;
            if (canRepair)
                await UnityInstallAsync(true);
            else
                MessageBox.Show(UnityBeta ? "Nothing to repair yet: BRATEVIA Unity is not installed." : "Nothing to repair yet: BRATEVIA Unity is not installed or your alpha key was not accepted.", "GarnoVo World", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Looks for WinRAR.exe. For each of three registry keys it tries LocalMachine, then
        /// CurrentUser, reading ExePath or the default value and accepting it only if the file
        /// exists. It then tries two fixed install paths, then a recursive search of both Program
        /// Files folders. Returns an empty string when nothing is found or on any error.
        /// </summary>
        private string FindWinRARPath()
        {
            try
            {
                foreach (var keyPath in new[] { "SOFTWARE\\WinRAR", "SOFTWARE\\Wow6432Node\\WinRAR", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\WinRAR.exe" })
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        if (key != null)
                        {
                            var value = key.GetValue("ExePath") ?? key.GetValue(null);
                            if (value != null)
                            {
                                var path = value.ToString();
                                if (File.Exists(path)) return path!;
                            }
                        }
                    }
                    using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                    {
                        if (key != null)
                        {
                            var value = key.GetValue("ExePath") ?? key.GetValue(null);
                            if (value != null)
                            {
                                var path = value.ToString();
                                if (File.Exists(path)) return path!;
                            }
                        }
                    }
                }

                foreach (var path in new[] { "C:\\Program Files\\WinRAR\\WinRAR.exe", "C:\\Program Files (x86)\\WinRAR\\WinRAR.exe" })
                {
                    if (File.Exists(path)) return path;
                }

                foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                {
                    try
                    {
                        // An unreadable subfolder ends the search of this root, and the next root
                        // is still tried.
                        var found = Directory.EnumerateFiles(root, "WinRAR.exe", SearchOption.AllDirectories).FirstOrDefault();
                        if (found != null) return found;
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            return string.Empty;
        }

        /// <summary>
        /// Lets the borderless window be dragged by pressing the left button on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Binds the list to the ranking of the given type: 1 weekly, 2 monthly, 3 seasonal, as the
        /// buttons pass them. A missing service, a service that throws or an empty list all show
        /// the no-data text.
        /// </summary>
        private void LoadArenaRanking(int rankingType)
        {
            if (_arenaService == null)
            {
                RankingList.ItemsSource = null;
                NoRankingDataText.Visibility = Visibility.Visible;
                return;
            }

            List<ArenaRankingEntry>? ranking = null;
            try
            {
                ranking = _arenaService.GetRanking(rankingType);
            }
            catch (Exception)
            {
                ranking = null;
            }

            RankingList.ItemsSource = ranking;
            NoRankingDataText.Visibility = ranking != null && ranking.Any() ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Replaces any running timer with a 1 s countdown to _currentSeasonEnd. With 1 day 2 h 3
        /// min 4 s left it shows "Ends in: 1d 02h 03m 04s". At zero or below it shows "Season
        /// ended" and stops.
        /// </summary>
        private void StartSeasonTimer()
        {
            _seasonTimer?.Stop();
            _seasonTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _seasonTimer.Tick += (s, e) =>
            {
                var left = _currentSeasonEnd - DateTime.UtcNow;
                if (left.TotalSeconds <= 0)
                {
                    SeasonTimerText.Text = "Season ended";
                    _seasonTimer?.Stop();
                    return;
                }
                SeasonTimerText.Text = $"Ends in: {left.Days}d {left.Hours:D2}h {left.Minutes:D2}m {left.Seconds:D2}s";
            };
            _seasonTimer.Start();
        }

        /// <summary>
        /// The ranking buttons clear the view first and queue the load at Background priority, so
        /// the cleared list and the Loading text can render before the data is loaded.
        /// </summary>
        private void Weekly_Click(object sender, RoutedEventArgs e)
        {
            UpdateRankingTitle("Weekly");
            ClearRankingView();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadArenaRanking(1);
                LoadSeasonTime(1);
            }), DispatcherPriority.Background);
        }

        private void Monthly_Click(object sender, RoutedEventArgs e)
        {
            UpdateRankingTitle("Monthly");
            ClearRankingView();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadArenaRanking(2);
                LoadSeasonTime(2);
            }), DispatcherPriority.Background);
        }

        private void Seasonal_Click(object sender, RoutedEventArgs e)
        {
            UpdateRankingTitle("Seasonal");
            ClearRankingView();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadArenaRanking(3);
                LoadSeasonTime(3);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Startup is queued at ApplicationIdle so the window is shown before any work begins. The
        /// Unity startup follows launcher init unless init stopped the boot, and its errors are
        /// only logged.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_launcherInitStarted) return;
            _launcherInitStarted = true;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await InitializeLauncherAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "Launcher startup error");
                }
                if (_bootStopped) return;
                try
                {
                    await UnityOnlyStartupAsync();
                }
                catch (Exception ex)
                {
                    UpdateLog("unity alpha startup: " + ex.Message);
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        private void UpdateRankingTitle(string mode)
        {
            RankingTitleText.Text = mode.ToUpper() + " COLISEUM RANKING";
        }

        /// <summary>
        /// Sets the countdown end from the service's dates for this ranking type and restarts the
        /// timer. With no service, no dates or an error, the countdown stops and shows a loading
        /// text.
        /// </summary>
        private void LoadSeasonTime(int type)
        {
            try
            {
                if (_arenaService == null)
                {
                    SeasonTimerText.Text = "Loading data...";
                    _seasonTimer?.Stop();
                    return;
                }
                var dates = _arenaService.GetSeasonDates(type);
                if (!dates.HasValue)
                {
                    SeasonTimerText.Text = "Loading data...";
                    _seasonTimer?.Stop();
                    return;
                }
                _currentSeasonEnd = dates.Value.End;
                StartSeasonTimer();
            }
            catch
            {
                SeasonTimerText.Text = "Loading Data...";
                _seasonTimer?.Stop();
            }
        }

        /// <summary>
        /// Empties the list, hides the no-data text and stops the countdown while a new ranking
        /// loads.
        /// </summary>
        private void ClearRankingView()
        {
            RankingList.ItemsSource = null;
            NoRankingDataText.Visibility = Visibility.Collapsed;
            SeasonTimerText.Text = "Loading...";
            _seasonTimer?.Stop();
        }
    }
}
