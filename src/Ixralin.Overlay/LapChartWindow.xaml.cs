using System.Windows;
using System.Windows.Input;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

// LapChartWindow holds the always-on-top lap-time history + fuel
// estimator as a floating window.
// Platform Supported: Windows
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class LapChartWindow : System.Windows.Window
{
    // Records all completed laps in the current session — unbounded — so a
    // long race shows the latest 6 with gap colouring rather than an empty
    // box waiting for T to reset.
    private const int MaxRows = 6;
    private readonly List<CompletedLap> _laps = new();
    private float _sessionBest;
    private float _lastFuelAtBoundary = -1;
    private float _burnPerLap;

    public LapChartWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        App.Bus.LapCompleted += OnLap;
        App.Bus.Updated += OnFrame;
        App.Bus.OnTrackChanged += OnTrackChanged;
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        App.Bus.LapCompleted -= OnLap;
        App.Bus.Updated -= OnFrame;
        App.Bus.OnTrackChanged -= OnTrackChanged;
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    // Reset the stint when a fresh track load fires (T pressed or
    // LMU Restart Weekend). Lap entries from the previous race are
    // useless once the new one starts.
    private void OnTrackChanged(bool onTrack)
    {
        // Only an arrival on track resets the stint. A leave event keeps the history visible.
        if (!onTrack) return;
        _laps.Clear();
        _sessionBest = 0;
        _lastFuelAtBoundary = -1;
        _burnPerLap = 0;
        // Nulling ItemsSource clears the list straight away. The next lap then sets a fresh one.
        LapList.ItemsSource = null;
        BestText.Text = "best --:--.---";
        FuelLapsText.Text = "fuel: -- laps";
        RaceLeftText.Text = "";
    }

    private void OnLap(CompletedLap lap)
    {
        _laps.Add(lap);

        // Invalidated and zero-time laps are still listed but never set the session best.
        if (!lap.Invalidated && lap.LapTimeS > 0
            && (_sessionBest <= 0 || lap.LapTimeS < _sessionBest))
            _sessionBest = lap.LapTimeS;

        // Burn rate via the lap-to-lap delta in fuel. Light EMA so a single
        // odd lap (pit, fuel-up) doesn't swing the result.
        if (_lastFuelAtBoundary >= 0)
        {
            var burn = _lastFuelAtBoundary - lap.FuelL;
            // A non-positive delta, such as refuelling in the pit, is ignored. Without this check
            // it would drag the rate down or make it negative.
            if (burn > 0)
                _burnPerLap = _burnPerLap <= 0 ? burn : (0.7f * _burnPerLap + 0.3f * burn);
        }
        // The boundary is updated on every lap, including refuel laps, so the next delta starts
        // from the new level.
        _lastFuelAtBoundary = lap.FuelL;

        BestText.Text = _sessionBest > 0 ? "best " + FormatLap(_sessionBest) : "best --:--.---";
        // Newest at top — most useful: what just happened. Older history below.
        var rows = _laps.AsEnumerable().Reverse().Take(MaxRows)
            .Select(l => new LapChartRow(l, _sessionBest)).ToList();
        LapList.ItemsSource = rows;
    }

    private void OnFrame(TelemetryFrame f)
    {
        var fuel = (float)f.Telem.Fuel;

        // Until a burn rate exists, only litres are shown.
        if (_burnPerLap > 0 && fuel >= 0)
        {
            var fuelLeftLaps = fuel / _burnPerLap;
            FuelLapsText.Text = $"fuel: {fuelLeftLaps:F1} laps";

            // For a timed race use (EndET − CurrentET) ÷ best-lap-time,
            // rounded up, plus one margin lap.
            // For a lap-limited race fall back to MaxLaps − laps completed.
            var isRace = f.Session >= 10 && f.Session <= 13;
            float? raceLeft = null;
            if (isRace && f.EndET > 0 && _sessionBest > 0)
            {
                var remaining = f.EndET - f.CurrentET;
                if (remaining > 0)
                    raceLeft = (float)Math.Ceiling(remaining / _sessionBest) + 1;
            }
            else if (isRace && f.MaxLaps > 0 && f.MaxLaps < 2000)
            {
                // This counts laps recorded since the last reset, not laps reported by the
                // session, and is clamped at zero.
                raceLeft = Math.Max(0, f.MaxLaps - _laps.Count);
            }

            if (raceLeft is { } rl)
            {
                RaceLeftText.Text = $"race: ~{rl:F0} laps";
                var fuelShort = fuelLeftLaps < rl;
                // Red means the fuel runs out before the estimated race end. "Fg" is an alias for
                // Foreground defined in the window resources.
                FuelLapsText.Foreground = (System.Windows.Media.Brush)FindResource(fuelShort ? "Destructive" : "Fg");
            }
            else
            {
                RaceLeftText.Text = "";
                FuelLapsText.Foreground = (System.Windows.Media.Brush)FindResource("Fg");
            }
        }
        else if (fuel >= 0)
        {
            FuelLapsText.Text = $"fuel: {fuel:F1}L";
        }
    }

    internal static string FormatLap(float s)
    {
        if (s <= 0) return "--:--.---";
        // For example, 83.456 gives 1 minute and 23.456 seconds, shown as "1:23.456".
        var mins = (int)(s / 60);
        var secs = s - mins * 60;
        return $"{mins}:{secs:00.000}";
    }
}

// Display row for the LapChartWindow's lap history list. Pre-colours the
// time and delta text against theme brushes so the page just renders.
internal sealed class LapChartRow
{
    public string LapLabel { get; }
    public string TimeLabel { get; }
    public string DeltaLabel { get; }
    public System.Windows.Media.Brush TimeBrush { get; }
    public System.Windows.Media.Brush DeltaBrush { get; }

    private static System.Windows.Media.Brush ThemeBrush(string key)
    {
        // Colours are copied into new frozen brushes once per type. The resources must be
        // SolidColorBrush, or the cast throws.
        var src = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.FindResource(key);
        var b = new System.Windows.Media.SolidColorBrush(src.Color);
        b.Freeze();
        return b;
    }
    private static readonly System.Windows.Media.Brush Fg   = ThemeBrush("Foreground");
    private static readonly System.Windows.Media.Brush Dim  = ThemeBrush("SubtleForeground");
    private static readonly System.Windows.Media.Brush Best = ThemeBrush("Success");
    private static readonly System.Windows.Media.Brush Inv  = ThemeBrush("Destructive");

    public LapChartRow(Services.CompletedLap lap, float sessionBest)
    {
        LapLabel = $"L{lap.LapNumber}";
        TimeLabel = LapChartWindow.FormatLap(lap.LapTimeS);

        // The best lap is matched within half a millisecond, because the float value handed in may
        // not compare exactly equal.
        var isBest = !lap.Invalidated && sessionBest > 0 && Math.Abs(lap.LapTimeS - sessionBest) < 0.0005f;
        TimeBrush = lap.Invalidated ? Inv : (isBest ? Best : Fg);

        if (lap.Invalidated)
        {
            DeltaLabel = "INV"; DeltaBrush = Inv;
        }
        else if (isBest)
        {
            DeltaLabel = "best"; DeltaBrush = Best;
        }
        else if (sessionBest > 0 && lap.LapTimeS > 0)
        {
            // The delta is shown to two decimals. For example, 91.25 against a best of 90.10 shows
            // "+1.15".
            DeltaLabel = $"+{lap.LapTimeS - sessionBest:F2}"; DeltaBrush = Dim;
        }
        else
        {
            DeltaLabel = ""; DeltaBrush = Dim;
        }
    }
}
