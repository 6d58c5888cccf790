using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velopack;


namespace SolnoNix.Encoder.Core;


// Velopack updates with stable/beta channel routing; status text goes out through
// VersionTextChanged.
public sealed class UpdateService
{
    // How often to re-check while the app stays open (idle only, see IsBusy).
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    static readonly TimeSpan CheckSpread = TimeSpan.FromHours(2);   // thundering-herd jitter
    static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(10);  // re-check after busy

    readonly string _feedUrl;
    readonly string _logDir;
    UpdateManager? _updateManager;   // no explicit channel = follow the installed one
    UpdateManager? _applyManager;    // the manager that downloaded _pendingUpdate
    VelopackAsset? _pendingUpdate;
    CancellationTokenSource? _downloadCts; // in-flight download — cancelled if busy flips on

    public UpdateService(string feedUrl, string logDirectory)
    {
        _feedUrl = feedUrl;
        _logDir = logDirectory;
    }

    public event Action<string, bool>? VersionTextChanged; // (text, highlight)
    public event Action? PendingUpdateChanged;             // a download just landed
    public string FeedUrl => _feedUrl;
    public bool IsInstalled { get; private set; }
    public string? CurrentVersionText { get; private set; }
    public string? UpdatedFromVersionText { get; private set; }
    public string? PendingVersionText => _pendingUpdate?.Version.ToString();
    public string? LastError { get; private set; }
    public bool HasPendingUpdate => _applyManager != null && _pendingUpdate != null;
    // True = ask Velopack for BOTH stable and beta releases and take the higher version.
    public Func<bool> WantBeta { get; set; } = () => false;
    // Fires once on the first check with whether the installed build already rides the
    // beta channel. Windows uses a bare "beta"; other platforms append "-beta" to the
    // stable id.
    public event Action<bool>? InstalledChannelKnown;
    static string StableChannel => OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS()
        ? "osx-" + (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64")
        : "linux";
    static string BetaChannel => OperatingSystem.IsWindows() ? "beta" : StableChannel + "-beta";

    public bool InstalledOnBetaChannel
    {
        get
        {
            // The locator can throw when the app is not installed; treat that as stable. The
            // suffix test matches both "beta" and "osx-arm64-beta" style ids.
            try { return Velopack.Locators.VelopackLocator.Current.Channel?.EndsWith("beta", StringComparison.OrdinalIgnoreCase) == true; }
            catch { return false; }
        }
    }

    // Re-check against the current WantBeta — e.g. when the beta setting flips, so a
    // beta pick downloads right away instead of waiting out the poll interval.
    public async Task RecheckAsync()
    {
        // A dev run or a busy app skips the recheck; the regular poll will pick up the new setting
        // later.
        if (IsInstalled && !IsBusy())
            await CheckOnceAsync(first: false);
    }

    // Set by the app; while it returns true the periodic polls wait and no new download
    // starts.
    public Func<bool> IsBusy { get; set; } = () => false;

    // First check at startup; a dev run (not installed) just reports "dev build".
    // Installed copies then keep re-checking every few hours while idle, and whatever
    // downloads applies on exit.
    public async Task CheckAsync()
    {
        await CheckOnceAsync(first: true);
        if (IsInstalled)
            _ = PollAsync();
    }

    async Task PollAsync()
    {
        while (IsInstalled && !HasPendingUpdate)
        {
            // Each wait is CheckInterval plus a random 0–120 minutes, so installed copies spread
            // their checks between 4 and 6 hours instead of all hitting the feed at once.
            await Task.Delay(CheckInterval + TimeSpan.FromMinutes(Random.Shared.NextDouble() * CheckSpread.TotalMinutes));
            // Wait out busy periods before checking again.
            while (IsBusy()) await Task.Delay(BusyRetry);
            // A download may have landed through RecheckAsync while this loop slept; stop polling
            // rather than check again.
            if (HasPendingUpdate) break;
            await CheckOnceAsync(first: false);
        }
    }

    // Busy has just flipped on: cancel a download in flight.
    public void NotifyBusy()
    {
        // Checks IsBusy again so a stray call while idle doesn't cancel a wanted download.
        if (_downloadCts != null && IsBusy()) _downloadCts.Cancel();
    }

    // Checks the feed on the wanted channel(s) and downloads the best update found.
    async Task CheckOnceAsync(bool first)
    {
        try
        {
            // Created without an explicit channel, so IsInstalled and CurrentVersion reflect the
            // installed build whatever WantBeta says.
            _updateManager = new UpdateManager(_feedUrl);
            if (!_updateManager.IsInstalled)
            {
                IsInstalled = false;  // stop polling — a dev run won't grow an update.exe
                if (first) VersionTextChanged?.Invoke("dev build", false);
                return;
            }
            IsInstalled = true;
            CurrentVersionText = _updateManager.CurrentVersion?.ToString();

            if (first)
            {
                InstalledChannelKnown?.Invoke(InstalledOnBetaChannel);
                var line = $"v{CurrentVersionText}";
                UpdatedFromVersionText = RecordVersion(CurrentVersionText!);
                if (UpdatedFromVersionText != null)
                    line += $" — updated from v{UpdatedFromVersionText}";
                VersionTextChanged?.Invoke(line, UpdatedFromVersionText != null);
            }

            // Beta on → ask BOTH channels, keep the higher version. Ties prefer stable;
            // a failing beta channel (nothing published yet) is skipped.
            string[] channels = WantBeta() ? [StableChannel, BetaChannel] : [StableChannel];
            UpdateInfo? updates = null;
            UpdateManager? chosen = null;
            foreach (var channel in channels)
            {
                var manager = new UpdateManager(_feedUrl, new UpdateOptions { ExplicitChannel = channel });
                UpdateInfo? info;
                try { info = await manager.CheckForUpdatesAsync(); }
                catch when (channel == BetaChannel) { continue; } // beta not published yet
                // Strictly greater replaces, so with equal versions the stable result, checked
                // first, is kept.
                if (info != null && (updates == null ||
                    info.TargetFullRelease.Version.CompareTo(updates.TargetFullRelease.Version) > 0))
                { updates = info; chosen = manager; }
            }
            // Nothing newer on any wanted channel, or every channel returned no update.
            if (updates == null || chosen == null) return;
            // Already have this version (or newer) downloaded and ready → don't re-download.
            if (_pendingUpdate != null && updates.TargetFullRelease.Version.CompareTo(_pendingUpdate.Version) <= 0) return;
            // Became busy during the check — don't start a download now; a later check retries.
            if (IsBusy()) return;

            // NotifyBusy cancels through this source, so it must be set before the download starts
            // and cleared afterward; a cancel arriving after the finally finds null and does
            // nothing.
            var cts = _downloadCts = new CancellationTokenSource();
            try { await chosen.DownloadUpdatesAsync(updates, null, cts.Token); }
            finally { cts.Dispose(); if (_downloadCts == cts) _downloadCts = null; }
            // Applied on exit (ApplyOnExit) rather than now.
            _applyManager = chosen;
            _pendingUpdate = updates.TargetFullRelease;
            VersionTextChanged?.Invoke($"v{_updateManager.CurrentVersion} — v{_pendingUpdate.Version} ready, installs on close", true);
            PendingUpdateChanged?.Invoke();
        }
        catch (OperationCanceledException) { /* download cancelled */ }
        catch (Exception e)
        {
            // Caught so a failed check never stops the poll loop; the next interval tries again.
            LastError = e.Message; // never fatal to the app — but keep the evidence
            try { Directory.CreateDirectory(_logDir); File.AppendAllText(Path.Combine(_logDir, "update.log"), $"{DateTime.Now:o}  {e}\n"); }
            catch { /* can't even log — don't crash over it */ }
        }
    }

    // Persists the previous run's version; returns it only when it differs (i.e. an
    // update just landed). Best effort — a log-dir hiccup just loses the message.
    string? RecordVersion(string current)
    {
        if (string.IsNullOrEmpty(current)) return null;
        try
        {
            Directory.CreateDirectory(_logDir);
            var path = Path.Combine(_logDir, "last-version.txt");
            var prev = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            if (prev != current) File.WriteAllText(path, current);
            // First run (no file yet) and an unchanged version both return null, so the "updated
            // from" note shows only once per real version change.
            return string.IsNullOrEmpty(prev) || prev == current ? null : prev;
        }
        catch { return null; }
    }

    // Hands the downloaded update to Velopack to apply silently once this process has
    // exited, without restarting the app.
    public void ApplyOnExit()
    {
        if (_applyManager == null || _pendingUpdate == null) return;
        // Fire-and-forget: an exception here only means no update this exit, and the download
        // stays for the next launch's check.
        try { _applyManager.WaitExitThenApplyUpdates(_pendingUpdate, silent: true, false, null); }
        catch { /* apply failed to start — next launch can retry */ }
    }

    // Applies the downloaded update now and restarts the app.
    public void ApplyNowAndRestart()
    {
        if (_applyManager == null || _pendingUpdate == null) return;
        _applyManager.ApplyUpdatesAndRestart(_pendingUpdate, null);
    }
}
