/*
 * Wraps a Velopack update manager built from a feed URL or path, to check for, download and apply
 * updates. Startup paths do nothing when the app is not an installed copy or when the arguments
 * already hold the updated switch. They add that switch to the relaunch arguments, so the
 * relaunched process does not check again. The Try and CheckAndStage paths turn any failure into
 * false or null, while StageNowAndRestartAsync lets exceptions propagate.
 */
using System.Reflection;

namespace NorroFen.Client;

public sealed class UpdateService
{
    private readonly Velopack.UpdateManager _manager;
    /// <summary>
    /// Matched case-insensitively against startup arguments.
    /// </summary>
    public const string UpdatedSwitch = "--updated";

    public UpdateService(string feedUrlOrPath)
    {
        _manager = new Velopack.UpdateManager(feedUrlOrPath);
    }

    public bool IsInstalled => _manager.IsInstalled;
    public string? CurrentVersion => _manager.CurrentVersion?.ToString();

    /// <summary>
    /// Prefers the informational version and falls back to the assembly version, cutting build
    /// metadata after '+': "1.4.2+abc" gives "1.4.2". A blank or missing value gives null.
    /// </summary>
    public static string? ResolveAppVersion()
    {
        var asm = System.Reflection.Assembly.GetEntryAssembly();
        var raw = asm?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                  ?? asm?.GetName().Version?.ToString();
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Split('+')[0];
    }

    public static void RunStartupHook() => Velopack.VelopackApp.Build().Run();

    /// <summary>
    /// Blocks the calling thread on each step. A timeout makes WaitAsync throw, and the catch turns
    /// that into false.
    /// </summary>
    public bool TryApplyOnStartup(string[] args, TimeSpan checkTimeout, TimeSpan downloadTimeout)
    {
        try
        {
            if (!_manager.IsInstalled || Array.Exists(args, a => string.Equals(a, UpdatedSwitch, StringComparison.OrdinalIgnoreCase)))
                return false;
            using var checkCts = new CancellationTokenSource(checkTimeout);
            var info = _manager.CheckForUpdatesAsync().WaitAsync(checkCts.Token).GetAwaiter().GetResult();
            if (info == null) return false;
            using var dlCts = new CancellationTokenSource(downloadTimeout);
            _manager.DownloadUpdatesAsync(info, cancelToken: dlCts.Token).WaitAsync(dlCts.Token).GetAwaiter().GetResult();
            // Applies the update and asks for a relaunch that carries the original arguments plus
            // the switch.
            _manager.ApplyUpdatesAndRestart(info.TargetFullRelease, [.. args, UpdatedSwitch]);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Async startup path with progress. onFound receives the target version and returns the sink
    /// for download percentages. Argument checks sit outside the try, so null arguments still
    /// throw.
    /// </summary>
    public async Task<bool> TryStageOnStartupAsync(string[] args, TimeSpan checkTimeout, TimeSpan downloadTimeout, Func<string, IProgress<int>> onFound, Func<CancellationToken, Task<bool>>? shouldUpdate = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(onFound);
        try
        {
            if (!_manager.IsInstalled || Array.Exists(args, a => string.Equals(a, UpdatedSwitch, StringComparison.OrdinalIgnoreCase)))
                return false;
            using var checkCts = new CancellationTokenSource(checkTimeout);
            // The gate and the update check share one token, so together they must finish within
            // checkTimeout.
            if (shouldUpdate != null && !await shouldUpdate(checkCts.Token).WaitAsync(checkCts.Token).ConfigureAwait(false))
                return false;
            var info = await _manager.CheckForUpdatesAsync().WaitAsync(checkCts.Token).ConfigureAwait(false);
            if (info == null) return false;
            var progress = onFound(info.TargetFullRelease.Version.ToString());
            using var downloadCts = new CancellationTokenSource(downloadTimeout);
            await _manager.DownloadUpdatesAsync(info, p => progress.Report(p), cancelToken: downloadCts.Token).WaitAsync(downloadCts.Token).ConfigureAwait(false);
            // Schedules the apply for after this process exits, silent and with restart.
            _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, true, true, [.. args, UpdatedSwitch]);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Has no install check and no timeouts, and nothing is caught. Returns the staged version, or
    /// null when no update exists.
    /// </summary>
    public async Task<string?> StageNowAndRestartAsync(string[] args, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info == null) return null;
        await _manager.DownloadUpdatesAsync(info, cancelToken: cancellationToken).ConfigureAwait(false);
        _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, true, true, [.. args, UpdatedSwitch]);
        return info.TargetFullRelease.Version.ToString();
    }

    /// <summary>
    /// The gate runs before any feed check. The relaunch gets no arguments, and restart false
    /// applies the update without relaunching.
    /// </summary>
    public async Task<string?> CheckAndStageAsync(bool silent = false, bool restart = true, Func<CancellationToken, Task<bool>>? shouldUpdate = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_manager.IsInstalled || (shouldUpdate != null && !await shouldUpdate(cancellationToken).ConfigureAwait(false)))
                return null;
            var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null) return null;
            await _manager.DownloadUpdatesAsync(info, cancelToken: cancellationToken).ConfigureAwait(false);
            _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: silent, restart: restart);
            return info.TargetFullRelease.Version.ToString();
        }
        catch (Exception) { return null; }
    }
}
