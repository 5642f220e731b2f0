using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

/// <summary>Boot: wire the telemetry bus + click-through manager, open the
/// three HUD overlays, then run the visibility policy.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class App : Application
{
    internal static TelemetryBus Bus { get; private set; } = null!;
    internal static ClickThroughManager ClickThrough { get; private set; } = null!;
    internal static AppConfig Config { get; private set; } = null!;
    internal static RigIdentity Identity { get; private set; } = null!;
    internal static IxralinClient Ixralin { get; private set; } = null!;

    /// <summary>
    /// Keeps only the part before any "+" build suffix, so "1.4.2+abc123" becomes "1.4.2". Falls
    /// back to "0.0.0-dev" when the assembly carries no informational version.
    /// </summary>
    internal static readonly string AppVersion = typeof(App).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion?.Split('+')[0] ?? "0.0.0-dev";

    private HubWindow _hub = null!;
    private MainWindow _strip = null!;
    private TireGridWindow _tires = null!;
    private LapChartWindow _laps = null!;
    private bool _updateCheckBusy;

    private static bool _applyingVisibility;

    /// <summary>True once we are exiting; overlay Closing must not cancel then.</summary>
    internal static bool ShuttingDown { get; private set; }

    /// <summary>
    /// True while the hub's Settings tab is active — every overlay shows so
    /// the user can position them, regardless of game state. Revealing the LMU
    /// window briefly steals focus, which the polling policy would read as
    /// "LMU left the foreground" and hide what we just showed, so active → mode.
    /// </summary>
    internal static bool PositioningMode { get; set; }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Logging only: this handler cannot stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            Services.CrashLog.Write($"AppDomain.UnhandledException: {ex.ExceptionObject}");
            Services.RemoteLog.Crash("appdomain", "unhandled exception",
                ex.ExceptionObject?.ToString());
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Services.CrashLog.Write($"TaskScheduler.UnobservedTaskException: {ex.Exception}");
            Services.RemoteLog.Error("task", "unobserved task exception",
                ex.Exception?.ToString());
            // Marks the task exception as observed so it is not escalated further.
            ex.SetObserved();
        };
        DispatcherUnhandledException += (_, ex) =>
        {
            Services.CrashLog.Write($"Dispatcher.UnhandledException: {ex.Exception}");
            Services.RemoteLog.Error("dispatcher", "ui-thread exception", ex.Exception?.ToString());
            // Marks the UI-thread exception handled so the app keeps running after it is logged.
            ex.Handled = true;
        };

        // Hiding or closing overlays must never end the app; it ends only through an explicit
        // Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Config is loaded first because units, identity and every later step read it.
        Config = AppConfig.Load();
        Units.Load(Config);
        RemoteLog.Start();
        Identity = new RigIdentity(Config, AppVersion);
        Ixralin = new IxralinClient(Identity);
        Bus = new TelemetryBus(Ixralin);
        ClickThrough = new ClickThroughManager();
        // Minute-zero connect: the hub shows connection state and a pinned rig is
        // re-adopted before telemetry flows (the sampler heartbeat is the backstop).
        _ = Ixralin.RegisterAsync(Config);

        _hub = new HubWindow();
        _hub.Show();

        _strip = new MainWindow();
        _tires = new TireGridWindow();
        _laps = new LapChartWindow();

        _strip.Closing += Overlay_Closing;
        _tires.Closing += Overlay_Closing;
        _laps.Closing += Overlay_Closing;

        // Hub opens first so the user sees it's running; overlays appear
        // together once LMU is the foreground task.
        _strip.Show();
        _tires.Show();
        _laps.Show();

        // Runs after Show and before the LocationChanged subscriptions, so restoring or defaulting
        // a position is not saved back as if the user had moved the window.
        RestoreOverlayPositions();

        ClickThrough.Register(_strip);
        ClickThrough.Register(_tires);
        ClickThrough.Register(_laps);
        ClickThrough.InitializeHotkey(_hub);

        _strip.LocationChanged += (_, _) => SaveStripPosition();
        _tires.LocationChanged += (_, _) => SaveTirePosition();
        _laps.LocationChanged += (_, _) => SaveLapChartPosition();

        Bus.OnTrackChanged += _ =>
            Current.Dispatcher.BeginInvoke(ApplyOverlayVisibility);
        Bus.LmuClosed += () =>
            Current.Dispatcher.BeginInvoke(ApplyOverlayVisibility);
        // Applies the policy once before the bus starts, so overlays begin in the state the config
        // and current flags give.
        ApplyOverlayVisibility();
        Bus.Start();
        _ = NotifyUpdateAsync();
        // Long sessions would otherwise never notice a release; check every two hours.
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(2) };
        updateTimer.Tick += (_, _) => _ = NotifyUpdateAsync();
        updateTimer.Start();
        _ = Task.Run(SettingsScan.Run); // LMU player.json → min % ranges

        // First-run setup wizard, shown once after the hub is up (blocks via
        // ShowDialog while ShutdownMode is OnExplicitShutdown).
        if (!Config.SetupDone)
        {
            // ApplicationIdle defers the wizard until startup work has drained. The hub is
            // rechecked at that point because it may have closed in the meantime.
            Current.Dispatcher.BeginInvoke(() =>
            {
                if (_hub is { IsLoaded: true } && !ShuttingDown)
                    new SetupWizardWindow { Owner = _hub }.ShowDialog();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private async Task NotifyUpdateAsync()
    {
        // Drops a check if the startup call or a timer tick finds one still running. Both callers
        // run on the UI thread. Any failure is swallowed, so update checks never surface errors.
        if (_updateCheckBusy) return;
        _updateCheckBusy = true;
        try
        {
            string staged;
            try
            {
                staged = await UpdateService.CheckSilentAsync(p =>
                    Application.Current.Dispatcher.BeginInvoke(() =>
                        _hub?.ShowUpdateBanner($"downloading update... {p}%")));
                // An empty or whitespace result means nothing was staged, so no banner is shown.
                if (string.IsNullOrWhiteSpace(staged)) return;
                await Application.Current.Dispatcher.BeginInvoke(() =>
                    _hub?.ShowUpdateBanner(staged));
            }
            catch { return; }
        }
        finally { _updateCheckBusy = false; }
    }

    private void Overlay_Closing(object? sender, CancelEventArgs e)
    {
        // Set by BeginShutdown or App_Exit; closing must then proceed, otherwise shutdown would be
        // blocked.
        if (ShuttingDown) return; // App.Shutdown closing the windows
        if (sender is not Window w) return;
        // Closing becomes hiding, so the window instance stays alive for SetShown to reuse.
        e.Cancel = true;
        w.Hide();
        // Persists the choice so the visibility policy does not show the window again.
        if (sender == _strip) Config.ShowStrip = false;
        if (sender == _tires) Config.ShowTireGrid = false;
        if (sender == _laps) Config.ShowLapChart = false;
        Config.Save();
        // The hub may not be loaded yet or may be gone, so the checkbox sync is skipped then.
        if (_hub is { IsLoaded: true })
            _hub.Dispatcher.BeginInvoke(() =>
            {
                if (sender == _strip) _hub.SyncStripChecked(false);
                if (sender == _tires) _hub.SyncTireGridChecked(false);
                if (sender == _laps) _hub.SyncLapChartChecked(false);
            });
    }

    internal static void ApplyOverlayVisibility()
    {
        // Reentrancy guard: a call that arrives while Show or Hide is running returns without
        // doing anything.
        if (_applyingVisibility) return;
        _applyingVisibility = true;
        try
        {
            var a = (App)Current;
            // Positioning counts only while the hub window itself is active.
            bool positioning = PositioningMode && a._hub is { IsActive: true };
            // During positioning every enabled overlay shows, whatever the game
            // state; otherwise the strip+tires need LMU foreground, while the
            // lap chart needs only that LMU's process is running — a race rig
            // keeps it on top with the game minimized.
            bool ingame = (Bus.IsConnected && Bus.IsOnTrack) || positioning;
            SetShown(a._strip, Config.ShowStrip && ingame);
            SetShown(a._tires, Config.ShowTireGrid && ingame);
            SetShown(a._laps, Config.ShowLapChart && (Bus.IsConnected || positioning));
        }
        finally { _applyingVisibility = false; }
    }

    internal static void SetShown(Window w, bool shown)
    {
        // No-op when the window is already in the requested state.
        if (w is null || w.IsVisible == shown) return;
        if (shown)
        {
            w.Show();
            return;
        }
        w.Hide();
    }

    private void RestoreOverlayPositions()
    {
        if (_strip is not null && Config.StripPosX.HasValue && Config.StripPosY.HasValue)
        {
            _strip.Left = Config.StripPosX.Value;
            _strip.Top = Config.StripPosY.Value;
        }
        if (_tires is not null && Config.TireGridPosX.HasValue && Config.TireGridPosY.HasValue)
        {
            _tires.Left = Config.TireGridPosX.Value;
            _tires.Top = Config.TireGridPosY.Value;
        }
        else if (_tires is not null && _strip is not null)
        {
            // Default: the tire grid just under the strip.
            _tires.Left = _strip.Left;
            // Stacks the grid 8 units below the strip, e.g. strip Top 100 and Height 60 gives Top
            // 168.
            _tires.Top = _strip.Top + _strip.Height + 8;
        }

        if (_laps is not null && Config.LapChartPosX.HasValue && Config.LapChartPosY.HasValue)
        {
            _laps.Left = Config.LapChartPosX.Value;
            _laps.Top = Config.LapChartPosY.Value;
        }
        else if (_laps is not null && _tires is not null)
        {
            // Default: the lap chart just under the tire grid.
            _laps.Left = _tires.Left;
            _laps.Top = _tires.Top + _tires.Height + 8;
        }
    }

    private void SaveStripPosition()
    {
        // WPF reports an unset position as NaN, which must never be written to config.
        if (_strip is null || double.IsNaN(_strip.Left) || double.IsNaN(_strip.Top)) return;
        Config.StripPosX = _strip.Left;
        Config.StripPosY = _strip.Top;
        Config.Save();
    }

    private void SaveTirePosition()
    {
        if (_tires is null || double.IsNaN(_tires.Left) || double.IsNaN(_tires.Top)) return;
        Config.TireGridPosX = _tires.Left;
        Config.TireGridPosY = _tires.Top;
        Config.Save();
    }

    private void SaveLapChartPosition()
    {
        if (_laps is null || double.IsNaN(_laps.Left) || double.IsNaN(_laps.Top)) return;
        Config.LapChartPosX = _laps.Left;
        Config.LapChartPosY = _laps.Top;
        Config.Save();
    }

    internal static void BeginShutdown() => ShuttingDown = true;

    private void App_Exit(object sender, ExitEventArgs e)
    {
        // Set again in case BeginShutdown was not called before exit.
        ShuttingDown = true;
        // Best-effort teardown: a failure in one step does not skip the other.
        try { ClickThrough.Shutdown(); } catch { /* ignore */ }
        try { Bus.Dispose(); } catch { /* ignore */ }
    }
}
