using System.Diagnostics;
using System.Runtime.Versioning;
using Velopack;
using Velopack.Sources;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Velopack self-updater. Feed = the public ixralin-releases bucket.
/// No-op-safe: early-outs (returns a status line) unless running as an
/// installed Velopack build.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class UpdateService
{
    /// <summary>Check, download and apply + restart in one go.</summary>
    public static Task<string> CheckAndApplyAsync() => VelopackUpdater.CheckAndApplyAsync();

    /// <summary>Background update check. Downloads the delta (or full) package
    /// and stages it on VelopackUpdater instead of restarting right away.</summary>
    public static Task<string> CheckSilentAsync(Action<int>? progress = null)
        => VelopackUpdater.CheckAndApplyAsync(silent: true, progress: progress);

    public static Task<string> ApplyStagedAndRestartAsync()
        => VelopackUpdater.ApplyStagedAndRestartAsync();

    /// <summary>Read-only "is there an update?" probe. Returns side-effect-free.</summary>
    public static Task<VelopackUpdater.UpdateAvailability> CheckAsync() => VelopackUpdater.CheckAsync();

    /// <summary>The explicit download + apply + restart pipeline.</summary>
    public static Task<string> DownloadApplyRestartAsync() => VelopackUpdater.DownloadApplyRestartAsync();
}

[SupportedOSPlatform("windows")]
internal static class VelopackUpdater
{
    /// <summary>
    /// Every UpdateManager in this class is built on this feed, so changing it moves all check,
    /// download and apply paths together.
    /// </summary>
    private const string FeedUrl =
        "https://releases.example/storage/v1/object/public/ixralin-releases/";

    /// <summary>Non-null when a silent check downloaded an update.</summary>
    private static UpdateInfo? _staged;

    /// <summary>(version, notes) of the staged update, or null if none is staged.</summary>
    public static (string Version, string Notes)? StagedRelease =>
        _staged == null ? null : (_staged.TargetFullRelease.Version.ToString(),
                                  _staged.TargetFullRelease.NotesMarkdown ?? "");

    public static bool IsInstalledBuild()
    {
        // Any failure building the source or manager counts as not installed.
        try
        {
            var src = new SimpleWebSource(FeedUrl);
            var mgr = new UpdateManager(src);
            return mgr.IsInstalled;
        }
        catch { return false; }
    }

    /// <summary>
    /// With silent set, every early-out returns an empty string so background callers can ignore
    /// the result; otherwise the string is a user-facing status line.
    /// </summary>
    public static async Task<string> CheckAndApplyAsync(bool silent = false, Action<int>? progress = null)
    {
        try
        {
            var src = new SimpleWebSource(FeedUrl);
            var mgr = new UpdateManager(src);
            if (!mgr.IsInstalled)
                return silent ? "" : "not running as an installed Velopack build (dev exe). " +
                       "updates only land for installer-distributed copies.";

            var info = await mgr.CheckForUpdatesAsync();
            if (info == null)
                return silent ? "" : "up to date (v" + App.AppVersion + ")"; // no newer version

            // Size of what gets downloaded: the delta chain when there is one,
            // otherwise the full package.
            int deltaCount = info.DeltasToTarget?.Length ?? 0;
            // Sums the delta chain when one exists; two deltas of 3 MB and 5 MB log as 8 MB.
            // Otherwise the full package size is used.
            long expectedBytes = deltaCount > 0
                ? info.DeltasToTarget!.Sum(a => a.Size)
                : info.TargetFullRelease.Size;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await mgr.DownloadUpdatesAsync(info, progress);
            sw.Stop();
            RemoteLog.Info("update", "downloaded", new {
                to = info.TargetFullRelease.Version.ToString(),
                kind = deltaCount > 0 ? $"delta x{deltaCount}" : "full",
                fromBase = info.BaseRelease != null,
                mb = Math.Round(expectedBytes / 1048576.0, 1),
                secs = Math.Round(sw.Elapsed.TotalSeconds, 1),
            });

            // Silent mode stages instead of restarting: the update is queued to apply after exit
            // and kept in _staged so a later restart can apply it without downloading again.
            if (silent)
            {
                // Apply once the app exits, then restart into the new version.
                mgr.WaitExitThenApplyUpdates(info, silent: false, restart: true, restartArgs: null);
                // Set only after the download and exit-apply queueing both succeed, so a failure
                // above leaves nothing staged.
                _staged = info;
                return "ixralin v" + info.TargetFullRelease.Version + " downloaded. " +
                       "It applies on next launch, or restart now.";
            }

            mgr.ApplyUpdatesAndRestart(info);
            return "applying update + restarting...";
        }
        catch (Exception ex)
        {
            CrashLog.Write("VelopackUpdater failed: " + ex.Message);
            // Silent checks return an empty string on any failure, so background checks show
            // nothing; the error still goes to CrashLog.
            return silent ? "" : "update check failed: " + ex.Message;
        }
    }

    /// <summary>Read-only check. No download, no apply, no staging — just
    /// answers "is there an update?".</summary>
    public static async Task<UpdateAvailability> CheckAsync()
    {
        try
        {
            // An empty Version and Notes mean no version is known here; Available is false on
            // every path except a found update.
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
            if (!mgr.IsInstalled)
                return new UpdateAvailability(false, "", "",
                    "dev build (compiled from source) — updates only land for installer-distributed copies.");
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null)
                return new UpdateAvailability(false, App.AppVersion, "", "up to date (v" + App.AppVersion + ")");
            var v = info.TargetFullRelease.Version.ToString();
            var notes = info.TargetFullRelease.NotesMarkdown ?? "";
            return new UpdateAvailability(true, v, notes, "v" + v + " available");
        }
        catch (Exception ex)
        {
            CrashLog.Write("VelopackUpdater.CheckAsync failed: " + ex.Message);
            return new UpdateAvailability(false, "", "", "update check failed: " + ex.Message);
        }
    }

    /// <summary>The user-initiated full path. Re-checks (no-op if up to date),
    /// downloads, applies, and restarts into the new version.</summary>
    public static async Task<string> DownloadApplyRestartAsync()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
            // Re-checks instead of using _staged, so this always applies the newest release on the
            // feed.
            if (!mgr.IsInstalled) return "not an installed build.";
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null) return "already up to date (v" + App.AppVersion + ")";
            await mgr.DownloadUpdatesAsync(info, null);
            mgr.ApplyUpdatesAndRestart(info);
            return "applying update + restarting...";
        }
        catch (Exception ex)
        {
            CrashLog.Write("VelopackUpdater.DownloadApplyRestartAsync failed: " + ex.Message);
            return "update failed: " + ex.Message;
        }
    }

    /// <summary>Outcome of a read-only update check.</summary>
    public sealed record UpdateAvailability(bool Available, string Version, string Notes, string Message);

    /// <summary>Apply a previously-downloaded staged update and restart.
    /// Falls back to a fresh check + download if nothing is staged.</summary>
    public static async Task<string> ApplyStagedAndRestartAsync()
    {
        try
        {
            var src = new SimpleWebSource(FeedUrl);
            var mgr = new UpdateManager(src);
            if (!mgr.IsInstalled) return "not an installed build.";

            // Staging lives only in memory, so after a relaunch this is null and the path below
            // checks and downloads again.
            var info = _staged;
            if (info == null)
            {
                // Staging was lost — fetch fresh.
                info = await mgr.CheckForUpdatesAsync();
                // A fresh check can find nothing even when the user expected an update; that
                // returns a message instead of restarting.
                if (info == null) return "already up to date (v" + App.AppVersion + ")";
                await mgr.DownloadUpdatesAsync(info);
            }

            // Reached only with an update either staged by a silent check or just downloaded
            // above.
            mgr.ApplyUpdatesAndRestart(info);
            return "applying update + restarting...";
        }
        catch (Exception ex)
        {
            CrashLog.Write("VelopackUpdater.ApplyStagedAndRestartAsync failed: " + ex.Message);
            return "restart into update failed: " + ex.Message;
        }
    }
}
