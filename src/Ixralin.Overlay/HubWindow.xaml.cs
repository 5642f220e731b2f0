/*
 * Restores the hub's saved size and position and binds the session list and coaching page. On
 * load, it refreshes the registration line every two seconds, starts the file watcher through
 * ApplyWizardResults, and reads back sessions from earlier runs off the UI thread. Watcher events
 * are posted back with Dispatcher.BeginInvoke before they touch the list or error text. The
 * overlay check boxes write App.Config and re-apply overlay visibility, and selecting the settings
 * tab turns on positioning mode. Closing saves the bounds only in the Normal state, then shuts the
 * whole application down.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

/// <summary>
/// The hub: connection state, the update banner, the imported sessions (with tune advice and lap
/// trace), the coaching page, and the settings tab (overlay check boxes, updates). Closing it ends
/// the program.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class HubWindow : Window
{
    /// <summary>
    /// Newest first; AddSession keeps each file path in it at most once.
    /// </summary>
    private readonly ObservableCollection<ImportedFile> _sessions = new();
    private readonly CoachingPage _coaching = new();
    private readonly DispatcherTimer _connectionTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private DuckDbWatcher? _watcher;
    private string? _telemetryFolder;

    public HubWindow()
    {
        InitializeComponent();
        var c = App.Config;
        if (c.HubWidth is { } w) Width = w;
        if (c.HubHeight is { } h) Height = h;
        // The position is restored only when both Left and Top were saved; with either one
        // missing, the startup location is left unchanged.
        if (c.HubLeft is { } left && c.HubTop is { } top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        SessionList.ItemsSource = _sessions;
        CoachingHost.Navigate(_coaching);
        StripCheck.IsChecked = c.ShowStrip;
        TireGridCheck.IsChecked = c.ShowTireGrid;
        LapChartCheck.IsChecked = c.ShowLapChart;
        // Registration runs in the background from App; the line follows it.
        _connectionTimer.Tick += (_, _) => ShowConnection();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ShowConnection();
        _connectionTimer.Start();
        ApplyWizardResults();
        // Sessions imported in earlier runs, read back off the UI thread.
        var known = App.Config.ImportedPaths.ToList();
        // A path whose summary throws is logged and yields null, which OfType drops, so one
        // unreadable file does not stop the rest from loading.
        var summaries = await Task.Run(() => known.Select(p =>
        {
            try { return DuckDbWatcher.ExtractSummary(p); }
            catch (Exception ex) { CrashLog.Write("hub: " + p + ": " + ex.Message); return null; }
        }).OfType<ImportedFile>().ToList());
        // AddSession inserts at index 0, so the last of the saved paths ends up at the top of the
        // list.
        foreach (var s in summaries) AddSession(s);
    }

    private void ShowConnection() =>
        ConnectionText.Text = App.Ixralin.Registered
            ? "connected as " + App.Ixralin.DisplayName
            : "not connected - the rig is not registered yet";

    private void AddSession(ImportedFile s)
    {
        // Paths are compared ignoring case, so the same file seen again, whether at load or from
        // the watcher, is not listed twice.
        if (_sessions.Any(x => string.Equals(x.FilePath, s.FilePath, StringComparison.OrdinalIgnoreCase))) return;
        _sessions.Insert(0, s);
    }

    // ---- updates ------------------------------------------------------------------------

    public void ShowUpdateBanner(string text)
    {
        BannerText.Text = text;
        UpdateBanner.Visibility = Visibility.Visible;
        // The "what's new" button shows only when a staged release exists, because WhatsNew_Click
        // reads its version and notes.
        WhatsNewButton.Visibility = VelopackUpdater.StagedRelease is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void RestartNow_Click(object sender, RoutedEventArgs e) =>
        BannerText.Text = await UpdateService.ApplyStagedAndRestartAsync();

    private void WhatsNew_Click(object sender, RoutedEventArgs e)
    {
        if (VelopackUpdater.StagedRelease is { } r) new WhatsNewWindow(r.Version, r.Notes) { Owner = this }.Show();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        UpdateStatusText.Text = "checking...";
        var a = await UpdateService.CheckAsync();
        UpdateStatusText.Text = a.Message;
        UpdateNowButton.Visibility = a.Available ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the download runs so a second click cannot start another; it is
        // re-enabled once the awaited call returns its message.
        UpdateNowButton.IsEnabled = false;
        UpdateStatusText.Text = await UpdateService.DownloadApplyRestartAsync();
        UpdateNowButton.IsEnabled = true;
    }

    // ---- settings: overlays and positioning ----------------------------------------------

    public void SyncStripChecked(bool shown) => StripCheck.IsChecked = shown;
    public void SyncTireGridChecked(bool shown) => TireGridCheck.IsChecked = shown;
    public void SyncLapChartChecked(bool shown) => LapChartCheck.IsChecked = shown;

    private void OverlayCheck_Click(object sender, RoutedEventArgs e)
    {
        // All three flags are written from the boxes at once, so this one handler serves every
        // overlay check box.
        App.Config.ShowStrip = StripCheck.IsChecked == true;
        App.Config.ShowTireGrid = TireGridCheck.IsChecked == true;
        App.Config.ShowLapChart = LapChartCheck.IsChecked == true;
        App.Config.Save();
        App.ApplyOverlayVisibility();
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of the lists inside the tabs bubble up here too.
        if (e.OriginalSource != Tabs) return;
        // Positioning mode is on exactly while the settings tab is selected; switching to any
        // other tab turns it off again.
        App.PositioningMode = SettingsTab.IsSelected;
        App.ApplyOverlayVisibility();
    }

    // ---- sessions ---------------------------------------------------------------------------

    /// <summary>Shows what the wizard saved and (re)starts the watcher on the telemetry folder.</summary>
    public void ApplyWizardResults()
    {
        RigText.Text = "rig: " + App.Config.ResolvedRigName;
        // A blank configured folder falls back to the locator; if that also gives null, the
        // watcher is not started and the text asks for the wizard.
        _telemetryFolder = string.IsNullOrWhiteSpace(App.Config.TelemetryFolder)
            ? LmuTelemetryLocator.Resolve()
            : App.Config.TelemetryFolder;
        FolderText.Text = "telemetry folder: " + (_telemetryFolder ?? "not found - set it in the setup wizard");
        // The watcher and its handlers are created once, so a later call after the wizard only
        // calls Start again with the new folder instead of attaching the handlers a second time.
        if (_watcher is null)
        {
            _watcher = new DuckDbWatcher(App.Ixralin, App.Config);
            _watcher.FileImported += s => Dispatcher.BeginInvoke(() =>
            {
                AddSession(s);
                // A successful import clears any earlier watcher error.
                WatcherErrorText.Text = "";
            });
            _watcher.Error += m => Dispatcher.BeginInvoke(() => WatcherErrorText.Text = m);
        }
        if (_telemetryFolder is not null) _watcher.Start(_telemetryFolder);
    }

    /// <summary>LMU's UserData/player/Settings beside the telemetry folder, or null without one.</summary>
    private string? SettingsRoot()
    {
        if (_telemetryFolder is null) return null;
        var root = Path.Combine(LmuTelemetryLocator.PlayerFolder(_telemetryFolder), "Settings");
        // Null when the Settings folder does not exist, so the tune advice window gets no settings
        // root rather than a missing path.
        return Directory.Exists(root) ? root : null;
    }

    private async void TuneAdvice_Click(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is not ImportedFile s) return;
        // A missing car or track in the summary is passed as an empty string.
        var w = new TuneAdviceWindow(s.FilePath, SettingsRoot(), s.Car ?? "", s.Track ?? "") { Owner = this };
        w.ShowDialog();
        // The coaching page reloads only when the dialog reports that advice was posted.
        if (w.PostedAdvice) await _coaching.LoadAsync();
    }

    private void LapTrace_Click(object sender, RoutedEventArgs e)
    {
        var picked = SessionList.SelectedItems.OfType<ImportedFile>().ToList();
        if (picked.Count == 0) return;
        // Every selected session is traced together; the track name is taken from the first one
        // picked.
        new LapTraceWindow(picked.Select(s => s.FilePath).ToList(), picked[0].Track ?? "") { Owner = this }.Show();
    }

    // ---- closing ------------------------------------------------------------------------------

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // In the maximized or minimized state, Width, Height, Left and Top would not be the normal
        // bounds, so those are saved only in the Normal state.
        if (WindowState == WindowState.Normal)
        {
            App.Config.HubWidth = Width;
            App.Config.HubHeight = Height;
            App.Config.HubLeft = Left;
            App.Config.HubTop = Top;
            App.Config.Save();
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The timer and watcher are stopped before the shutdown, so no tick or import callback
        // runs while the app closes.
        _connectionTimer.Stop();
        _watcher?.Dispose();
        App.BeginShutdown();
        Application.Current.Shutdown();
    }
}
