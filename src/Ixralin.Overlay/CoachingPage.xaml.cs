/*
 * Builds the overlay hub's coaching page by turning the rows from each client call into small
 * display objects whose strings are already formatted, so the XAML only binds to them. LoadAsync
 * makes its calls one after another, and Section catches any exception, logs it and returns an
 * empty list instead. Picking a team saves it in the app config as the upload target, then loads
 * that team's members and races. Picking a race downloads the team's stint files into a cache
 * folder for that race, analyses them off the UI thread and fills the stint, driver and best-lap
 * grids. The analysed file paths and track are kept in fields so the trace button can open a
 * LapTraceWindow on those same files.
 */
using System.Windows;
using System.Windows.Controls;
using Ixralin.Core.Coach;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

// A group of coach cards shown under one header.
internal sealed class CoachGroup
{
    public string Header { get; }
    public List<CoachItem> Cards { get; }
    public CoachGroup(string header, List<CoachItem> cards) { Header = header; Cards = cards; }
}

// One coached session as a card: what was driven where and when, then its advice.
internal sealed class CoachItem
{
    public string Title { get; }
    public List<CoachAdviceItem> Advice { get; }
    public CoachItem(CoachRow r)
    {
        // A missing recording time leaves `when` null, so the Where below drops it from the title
        // instead of leaving an empty segment.
        var when = r.recording_time_utc is { } t ? t.ToLocalTime().ToString("ddd yyyy-MM-dd HH:mm") : null;
        // Empty parts are skipped, so track "Monza", session type "race" and no time give "<car
        // display> · Monza · race".
        Title = string.Join(" · ", new[] { CarModels.Display(r.car), r.track, r.session_type, when }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Tune advice comes first, then driver advice; a null list counts as empty.
        Advice = (r.tune_advice ?? new()).Concat(r.driver_advice ?? new()).Select(a => new CoachAdviceItem(a)).ToList();
    }
}

internal sealed class TeamItem
{
    public TeamRow Row { get; }
    public Guid Id => Row.id;
    public string Name { get; }
    public string InviteCode { get; }
    public string RoleDisplay { get; }
    public TeamItem(TeamRow r)
    {
        Row = r;
        Name = string.IsNullOrWhiteSpace(r.name) ? "(unnamed team)" : r.name;
        InviteCode = r.invite_code ?? "";
        // Any role other than exactly "owner", null included, reads as driver.
        RoleDisplay = r.role == "owner" ? "you own this team" : "you're a driver on this team";
    }
}

internal sealed class TeamMemberItem
{
    public string Name { get; }
    public string RoleDisplay { get; }
    public string DiscordDisplay { get; }
    public Guid? RigToken { get; }
    public TeamMemberItem(TeamMemberRow m)
    {
        Name = string.IsNullOrWhiteSpace(m.display_name) ? "(driver)" : m.display_name;
        RoleDisplay = m.role == "owner" ? "· owner" : "· driver";
        // Only the presence of a linked ID is shown, never its value.
        DiscordDisplay = string.IsNullOrWhiteSpace(m.discord_user_id) ? "" : "· discord linked";
        RigToken = m.rig_token;
    }
}

internal sealed class MyStintCardRow
{
    public string Display { get; }
    /// <summary>
    /// `hours` must not be empty; LoadAsync's GroupBy gives every group at least one row. The race
    /// name and slot start come from the first row.
    /// </summary>
    public MyStintCardRow(List<MyStintRow> hours)
    {
        var first = hours[0];
        var slotLocal = first.slot_starts_at.ToLocalTime();
        var spans = string.Join(", ", hours.OrderBy(h => h.hour_idx).Select(h =>
        {
            // Each hour is an offset from the slot start: slot 20:00, stint_minutes 60, hour_idx 2
            // gives "22:00-23:00".
            var s = slotLocal.AddMinutes(h.hour_idx * h.stint_minutes);
            var e = s.AddMinutes(h.stint_minutes);
            return $"{s:HH:mm}-{e:HH:mm}";
        }));
        var race = string.IsNullOrWhiteSpace(first.race_name) ? "(race)" : first.race_name;
        Display = $"{race} - {slotLocal:ddd yyyy-MM-dd HH:mm} - your hours: {spans}";
    }
}

internal sealed class OvEventRow
{
    public string Display { get; }
    public OvEventRow(EventRow e)
    {
        // name = circuit + very next upcoming slot.
        var name = !string.IsNullOrWhiteSpace(e.circuit) ? e.circuit : (e.lmu_track ?? "(circuit)");
        var special = e.event_kind == "special_event" ? "[special event] " : "";
        var subRaw = !string.IsNullOrWhiteSpace(e.series) ? e.series : (e.race_type ?? "");
        var sep = string.IsNullOrWhiteSpace(subRaw) ? "" : " - " + subRaw;
        string when;
        if (e.date_precision == "week")
        {
            // With week precision only the window start is shown; when that is null the text
            // becomes "week TBA".
            when = e.window_start is { } d ? $"week of {d:MMM d} - times TBA" : "week TBA";
        }
        else
        {
            // First() needs at least one slot that starts after now. For events without week
            // precision, that case comes from LoadAsync's filter.
            var upcoming = e.slots
                .Where(s => s.starts_at > DateTimeOffset.Now)
                .OrderBy(s => s.starts_at)
                .First();
            when = $"{upcoming.starts_at.ToLocalTime():ddd yyyy-MM-dd HH:mm}";
        }
        Display = $"{special}{name} - {when}{sep}";
    }
}

internal sealed class TrackBestItem
{
    public string Track { get; }
    public string Best { get; }
    public TrackBestItem(string track, string best) { Track = track; Best = best; }
}

internal sealed class OvSessionRow
{
    public string Title { get; }
    public string When { get; }
    public OvSessionRow(string title, string when) { Title = title; When = when; }
}

// Format helpers for telemetry-derived numbers. RaceFormat.Lap formats
// seconds as mm:ss.ms, with a clean sentinel for missing/0.
internal static class RaceFormat
{
    public static string Lap(double s)
    {
        // Zero, negative, NaN and infinite values all show the placeholder instead of a time.
        if (s <= 0 || double.IsNaN(s) || double.IsInfinity(s)) return "--:--.---";
        var ts = TimeSpan.FromSeconds(s);
        // Minutes do not wrap at the hour: 83.456 s gives "1:23.456" and 3725 s gives "62:05.000".
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }
}

// A stint as a grid row, every field pre-formatted for display.
internal sealed class StintItem
{
    public string Order { get; }
    public string Driver { get; }
    public string Car { get; }
    public string CarLivery { get; }
    public string Start { get; }
    public string Dur { get; }
    public string Laps { get; }
    public string Best { get; }
    public string Pace { get; }
    public string Sd { get; }
    public string FlWear { get; }
    public string FlTemp { get; }
    public string Fuel { get; }
    public string Pos { get; }

    public StintItem(StintRow s, string pos)
    {
        Order = s.Order.ToString();
        Driver = string.IsNullOrWhiteSpace(s.Driver) ? "(driver)" : s.Driver;
        Car = CarModels.Display(s.Car);
        // Keeps the raw car string, or empty when it is missing, separate from the formatted name
        // in Car.
        CarLivery = string.IsNullOrWhiteSpace(s.Car) ? "" : s.Car;
        // DateTime.MinValue stands for an unknown start and shows as "--:--".
        Start = s.RecordingTimeUtc == DateTime.MinValue ? "--:--" : s.RecordingTimeUtc.ToLocalTime().ToString("HH:mm");
        Dur = $"{s.DurationMin:F1}";
        Laps = s.Laps.ToString();
        Best = RaceFormat.Lap(s.BestLapS);
        Pace = RaceFormat.Lap(s.CleanMeanS);
        Sd = $"{s.ConsistencySd:F2}";
        FlWear = $"{s.FlWearPctPerMin:F2}";
        FlTemp = $"{s.FlTempAvgC:F0}";
        Fuel = $"{s.FuelUsedL:F1}";
        Pos = pos;
    }
}

// One driver block, built from a DriverProfile.
internal sealed class DriverProfileItem
{
    public string Driver { get; }
    public string Style { get; }
    public string BestLap { get; }
    public string Pace { get; }
    public string Sd { get; }
    public string FlWear { get; }
    public string FlTemp { get; }

    public DriverProfileItem(DriverProfile d)
    {
        Driver = string.IsNullOrWhiteSpace(d.Driver) ? "(driver)" : d.Driver;
        Style = d.Style;
        BestLap = "best " + RaceFormat.Lap(d.BestLapS);
        Pace = "pace " + RaceFormat.Lap(d.CleanMeanS);
        Sd = $"SD {d.ConsistencySd:F2}s";
        FlWear = $"FL wear {d.FlWearPctPerMin:F2}%/min";
        FlTemp = $"FL temp {d.FlTempAvgC:F0}°C";
    }
}

// One row in a driver comparison grid.
internal sealed class BestLapCompareItem
{
    public string Driver { get; }
    public string BestLap { get; }
    public string Gap { get; }   // '+x.xxx vs the fastest driver'
    public string Pace { get; }
    public string Sd { get; }

    public BestLapCompareItem(DriverProfile d, double fastest)
    {
        Driver = string.IsNullOrWhiteSpace(d.Driver) ? "(driver)" : d.Driver;
        BestLap = RaceFormat.Lap(d.BestLapS);
        var gap = d.BestLapS - fastest;
        // The fastest driver has a gap of 0 and shows a dash; fastest 90.100 and this driver
        // 90.623 gives "+0.523".
        Gap = gap <= 0.0005 ? "—" : $"+{gap:F3}";
        Pace = RaceFormat.Lap(d.CleanMeanS);
        Sd = $"{d.ConsistencySd:F2}";
    }
}

// One coaching recommendation as the page renders it: the advice plus
// its supporting observation and basis folded into a single card.
internal sealed class CoachAdviceItem
{
    public string Area { get; set; }
    public string Recommendation { get; set; }
    public string Why { get; set; }

    /// Why-line visibility: collapsed when there's nothing to explain,
    /// rather than leaving an empty gap under the card.
    public Visibility WhyVisibility { get; set; }

    public CoachAdviceItem(CoachAdvice a)
    {
        Area = string.IsNullOrWhiteSpace(a.area) ? "" : $"{a.area}: ";
        Recommendation = a.recommendation ?? "";
        var why = new List<string>();
        if (!string.IsNullOrWhiteSpace(a.observation)) why.Add(a.observation.Trim());
        // The basis loses its trailing period, so "tyre temps." becomes "measured via tyre temps".
        if (!string.IsNullOrWhiteSpace(a.basis)) why.Add("measured via " + a.basis.Trim().TrimEnd('.'));
        Why = why.Count > 0 ? "why: " + string.Join("  ·  ", why) : "";
        // An empty Why collapses the line under the card.
        WhyVisibility = Why.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

// The hub's coaching page: coach cards, teams, stints, events, recent sessions, best laps per
// track and a team race, each filled from its client call. A failed call leaves its section empty.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class CoachingPage : Page
{
    /// <summary>
    /// Files and track of the last race that analysed without error; RaceTrace_Click reads them.
    /// </summary>
    private List<string> _racePaths = new();
    private string _raceTrack = "";

    public CoachingPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The async void handler lets the page load while LoadAsync awaits its calls.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e) => await LoadAsync();

    internal async Task LoadAsync()
    {
        var ix = App.Ixralin;
        CoachGroupList.ItemsSource = await Section(async () => (await ix.CoachingAsync())
            .GroupBy(r => string.IsNullOrWhiteSpace(r.track) ? "(track)" : r.track)
            .Select(g => new CoachGroup(g.Key, g.Select(r => new CoachItem(r)).ToList())).ToList());
        var teams = await Section(async () => (await ix.ListMyTeamsAsync()).Select(t => new TeamItem(t)).ToList());
        TeamList.ItemsSource = teams;
        // Selects the team saved in config, which fires TeamList_SelectionChanged to load its
        // members and races. With no match the selection is null and nothing else loads.
        TeamList.SelectedItem = teams.FirstOrDefault(t => t.Id == App.Config.TeamUploadTeamId);
        UploadCheck.IsChecked = App.Config.TeamUploadEnabled;
        // One card per race slot, listing the hours this pilot drives in it.
        StintCardList.ItemsSource = await Section(async () => (await ix.GetMyStintsAsync())
            .GroupBy(s => (s.race_name, s.slot_starts_at)).Select(g => new MyStintCardRow(g.ToList())).ToList());
        // OvEventRow needs a week-precision event or an upcoming slot to show.
        EventList.ItemsSource = await Section(async () => (await ix.ListEventsAsync())
            .Where(ev => ev.date_precision == "week" || ev.slots.Any(s => s.starts_at > DateTimeOffset.Now))
            .Select(ev => new OvEventRow(ev)).ToList());
        SessionList.ItemsSource = await Section(async () => (await ix.RecentSessionsAsync())
            .Select(s => new OvSessionRow($"{CarModels.Display(s.car)} · {s.track ?? "(track)"}",
                s.started_at.ToLocalTime().ToString("ddd yyyy-MM-dd HH:mm"))).ToList());
        // One row per track with the lowest positive best lap. The filter runs before the
        // null-forgiving accesses, so they only see rows with a track and a lap time.
        TrackBestList.ItemsSource = await Section(async () => (await ix.RecentImportedFilesAsync())
            .Where(f => f.best_lap_s > 0 && !string.IsNullOrWhiteSpace(f.track))
            .GroupBy(f => f.track!)
            .Select(g => new TrackBestItem(g.Key, RaceFormat.Lap(g.Min(f => f.best_lap_s!.Value)))).ToList());
    }

    /// <summary>
    /// The try covers the client call and the projection in `load`, so an error in either gives an
    /// empty section.
    /// </summary>
    private static async Task<List<T>> Section<T>(Func<Task<List<T>>> load)
    {
        try { return await load(); }
        catch (Exception ex)
        {
            RemoteLog.Error("coaching-page", ex.Message);
            return new List<T>();
        }
    }

    private async void TeamList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TeamList.SelectedItem is not TeamItem team) return;
        // The selected team is the one imported sessions upload to.
        if (App.Config.TeamUploadTeamId != team.Id)
        {
            App.Config.TeamUploadTeamId = team.Id;
            App.Config.Save();
        }
        MemberList.ItemsSource = await Section(async () =>
            (await App.Ixralin.ListTeamMembersAsync(team.Id)).Select(m => new TeamMemberItem(m)).ToList());
        // Races fill the combo as raw TeamRaceRow items; RaceCombo_SelectionChanged relies on that
        // type.
        RaceCombo.ItemsSource = await Section(() => App.Ixralin.ListTeamRacesAsync(team.Id));
    }

    private void UploadCheck_Click(object sender, RoutedEventArgs e)
    {
        App.Config.TeamUploadEnabled = UploadCheck.IsChecked == true;
        App.Config.Save();
    }

    private async void RaceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Needs both a team and a race; clearing either selection leaves the current grids
        // unchanged.
        if (TeamList.SelectedItem is not TeamItem team || RaceCombo.SelectedItem is not TeamRaceRow race) return;
        // The trace button stays disabled while files download and is turned back on only if the
        // new report has stints.
        RaceTraceButton.IsEnabled = false;
        RaceStatusText.Text = "downloading stints...";
        TeamRaceReport? report = null;
        try
        {
            // Stint files are cached beside the config, one folder per race.
            var cache = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppConfig.ConfigPath)!, "team-cache", race.race_id.ToString());
            var paths = new List<string>();
            foreach (var f in await App.Ixralin.ListTeamFilesAsync(team.Id, race.race_id))
            {
                // GetFileName drops any directory part of the file name; with no name the file is
                // saved as `<id>.duckdb`.
                var dest = System.IO.Path.Combine(cache, System.IO.Path.GetFileName(f.file_name ?? f.id + ".duckdb"));
                // A file with no URL or a failed download is left out of the analysis and does not
                // stop the others.
                if (f.download_url is { } url && await App.Ixralin.DownloadToFileAsync(url, dest)) paths.Add(dest);
            }
            // Analysis runs on a worker thread; the await brings control back to the UI thread
            // before the controls are set.
            report = await Task.Run(() => new TeamRaceAnalyzer().Analyze(paths));
            // The fields change only after Analyze returns, so an exception keeps the previous
            // race's paths and track.
            _racePaths = paths;
            _raceTrack = report.Track;
        }
        catch (Exception ex) { RemoteLog.Error("team-race", ex.Message); }

        // The best lap among the drivers is the baseline for the gap column. It is 0 only when
        // there are no drivers, and then no comparison rows are built.
        var fastest = report is { Drivers.Count: > 0 } ? report.Drivers.Min(d => d.BestLapS) : 0;
        // A null report sets ItemsSource to null and empties all three grids; the position column
        // is passed empty.
        StintGrid.ItemsSource = report?.Stints.Select(s => new StintItem(s, "")).ToList();
        DriverProfileList.ItemsSource = report?.Drivers.Select(d => new DriverProfileItem(d)).ToList();
        BestLapCompareList.ItemsSource = report?.Drivers.Select(d => new BestLapCompareItem(d, fastest)).ToList();
        // On failure the status text is cleared instead of left as "downloading stints...".
        RaceStatusText.Text = report is null ? "" : report.ChainNote;
        RaceTraceButton.IsEnabled = report is { StintCount: > 0 };
    }

    /// <summary>
    /// The trace window is owned by this page's window and opens on the stored paths and track.
    /// </summary>
    private void RaceTrace_Click(object sender, RoutedEventArgs e) =>
        new LapTraceWindow(_racePaths, _raceTrack) { Owner = Window.GetWindow(this) }.Show();
}
