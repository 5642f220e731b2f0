/*
 * Loads every stint file on a background task, keeps the fastest completed lap for each
 * driver-and-car pair, and cuts its speed, throttle and brake channels down to that lap's time
 * window, rebased to zero. The traces, sorted fastest first, are stored in _candidates. Picking a
 * channel redraws one line per trace, coloured by its position in that list. Moving the mouse
 * converts the cursor to lap time and shows each covering trace's nearest sample in a floating
 * readout beside a cursor line, which Render recreates on every redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixralin.Core.Coach;
using Ixralin.Core.Ingest;
using Ixralin.Core.Telemetry;
using ScottPlot;
using ScottPlot.Plottables;
using Color = ScottPlot.Color;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

// Throttle / brake / speed trace of the fastest completed lap per (driver, car) across the
// loaded stints. Each lap is rebased to its own start (t = 0 at lap start), so different
// laps and drivers overlay cleanly.

namespace Ixralin.Overlay;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class LapTraceWindow : Window
{
    /// <summary>
    /// These names are matched by ordinal comparison against the channel names the reader reports.
    /// Their order sets the selector order, and Render compares against "Ground Speed" literally.
    /// </summary>
    private static readonly string[] ChannelNames = { "Ground Speed", "Throttle Pos", "Brake Pos" };

    // Trace colours: blue, red, green, amber, purple.
    private static readonly Color[] DriverColors =
    {
        Color.FromHex("#42a5f5"),
        Color.FromHex("#e53935"),
        Color.FromHex("#4caf50"),
        Color.FromHex("#ffb300"),
        Color.FromHex("#ab47bc"),
    };

    // Per-channel x/y arrays, with x rebased to the lap start.
    private sealed record DriverTrace(string Driver, string Car, int LapNumber, double LapTimeSeconds,
        Dictionary<string, (double[] X, double[] Y)> Series);

    private readonly IReadOnlyList<string> _stintPaths;
    private readonly string _track;
    /// <summary>
    /// The unit text per channel, filled while traces are built; the first file that defines a
    /// channel's unit wins.
    /// </summary>
    private readonly Dictionary<string, string> _units = new(StringComparer.Ordinal);

    /// <summary>
    /// Stays null until loading finishes, so Render and the hover handler do nothing before then.
    /// </summary>
    private List<DriverTrace>? _candidates;
    private AxisLine? _vline;

    public LapTraceWindow(IReadOnlyList<string> stintPaths, string track)
    {
        InitializeComponent();
        _stintPaths = stintPaths;
        _track = string.IsNullOrWhiteSpace(track) ? "(unknown track)" : track;
        HeaderText.Text = _track;
        TracePlot.MouseMove += TracePlot_MouseMove;
        TracePlot.MouseLeave += (_, _) => HideHover();
        // Loading is deferred until the window has loaded, so it can appear before any file is
        // read.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        List<DriverTrace> traces;
        // Task.Run keeps the file reading off the UI thread. An exception from any one file
        // discards every trace and only shows the message.
        try { traces = await Task.Run(BuildTraces); }
        catch (Exception ex)
        {
            StatusText.Text = "failed to load traces: " + ex.Message;
            return;
        }
        _candidates = traces;

        if (traces.Count == 0)
        {
            StatusText.Text = "no completed laps found in the stint files";
            return;
        }

        // Offers only channels that at least one trace actually has, kept in ChannelNames order.
        var present = ChannelNames.Where(n => traces.Any(t => t.Series.ContainsKey(n))).ToList();
        ChannelSelector.ItemsSource = present;
        if (present.Count > 0)
        {
            // Selecting the first available channel gives Render a channel to draw.
            ChannelSelector.SelectedIndex = 0;
        }
        else
        {
            StatusText.Text = "no throttle/brake/speed channels in these files";
        }
    }

    private List<DriverTrace> BuildTraces()
    {
        // Keyed by driver and car, each holding the fastest lap seen so far for that pair.
        var best = new Dictionary<string, DriverTrace>(StringComparer.Ordinal);

        foreach (var path in _stintPaths)
        {
            using var reader = new DuckDbSessionReader(path);
            var laps = reader.ReadCompletedLaps();
            if (laps.Count == 0)
            {
                continue;
            }

            // Finds the fastest lap in this file; on equal durations the earliest lap in the list
            // is kept.
            LapTime lap = laps[0];
            foreach (var candidate in laps)
            {
                if (candidate.DurationSeconds < lap.DurationSeconds)
                {
                    lap = candidate;
                }
            }

            var metadata = reader.Metadata;
            // With no driver name in the metadata, the file name stands in, so each such file
            // forms its own group.
            var driver = string.IsNullOrWhiteSpace(metadata.DriverName) ? Path.GetFileNameWithoutExtension(path) : metadata.DriverName;
            var car = string.IsNullOrWhiteSpace(metadata.CarName) ? "(unknown car)" : metadata.CarName;
            // The NUL separator keeps pairs such as "A"+"BC" and "AB"+"C" from producing the same
            // key.
            var key = driver + "\0" + car;
            // Skips this file when an earlier file already holds an equal or faster lap for the
            // pair, so ties keep the first file read.
            if (best.TryGetValue(key, out var existing) && existing.LapTimeSeconds <= lap.DurationSeconds)
            {
                continue;
            }

            // Shift the lap bounds by the recording anchor so they match the channel sample times.
            double anchor = reader.RecordingAnchorSeconds;
            // For example, a lap ending at 1000 s with a duration of 90 s and an anchor of 400 s
            // gives a window from 510 to 600.
            double tStart = (lap.EndedAtSeconds - lap.DurationSeconds) - anchor;
            double tEnd = lap.EndedAtSeconds - anchor;
            var channels = reader.Channels.ToDictionary(c => c.Name, c => c, StringComparer.Ordinal);
            var series = new Dictionary<string, (double[] X, double[] Y)>(StringComparer.Ordinal);

            foreach (var name in ChannelNames)
            {
                if (!channels.TryGetValue(name, out var info))
                {
                    continue;
                }
                _units.TryAdd(name, info.Unit);

                // Both bounds are inclusive, and X becomes the offset from the lap start: a sample
                // at 530 in the example above becomes x = 20.
                var points = reader.ReadChannel(name, info.FrequencyHz)
                    .Where(p => p.Time >= tStart && p.Time <= tEnd)
                    .Select(p => (X: p.Time - tStart, Y: (double)p.Value))
                    .ToList();
                // A channel with no samples inside the lap is left out of Series, so later lookups
                // treat it as absent for this trace.
                if (points.Count == 0)
                {
                    continue;
                }

                // Splits the points into parallel arrays in the order the reader returned them.
                // The hover range test and NearestY rely on X ascending.
                series[name] = (points.Select(p => p.X).ToArray(), points.Select(p => p.Y).ToArray());
            }

            best[key] = new DriverTrace(driver, car, lap.LapNumber, lap.DurationSeconds, series);
        }

        // Fastest first, so the quickest trace takes the first colour and tops the legend.
        return best.Values.OrderBy(t => t.LapTimeSeconds).ToList();
    }

    private void ChannelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Render();
    }

    private void Render()
    {
        if (_candidates is null || ChannelSelector.SelectedItem is not string channel)
        {
            return;
        }

        // Clearing removes the previous lines and the old cursor line, which is why the cursor
        // line is added again below.
        TracePlot.Plot.Clear();

        int plotted = 0;
        double maxX = 0;
        double maxY = 0;
        var negative = new List<string>();
        // The negative-value check applies only to the speed channel.
        bool isSpeed = channel == "Ground Speed";

        for (int i = 0; i < _candidates.Count; i++)
        {
            var trace = _candidates[i];
            if (!trace.Series.TryGetValue(channel, out var s) || s.X.Length == 0)
            {
                continue;
            }
            bool hasNegative = isSpeed && s.Y.Any(v => v < 0);
            if (hasNegative)
            {
                negative.Add(trace.Car);
            }

            // The colour is chosen by index in _candidates, not by how many lines were plotted, so
            // it matches the hover rows. It wraps after five traces.
            var scatter = TracePlot.Plot.Add.Scatter(s.X, s.Y, DriverColors[i % DriverColors.Length]);
            scatter.LegendText = $"{CarModels.Display(trace.Car)} · {trace.Driver}  ({FormatLap(trace.LapTimeSeconds)})" + (hasNegative ? "  *" : "");
            scatter.MarkerSize = 0;
            scatter.LineWidth = 1.2f;

            // The last X is the lap's final sample offset, so maxX becomes the longest plotted
            // lap.
            maxX = Math.Max(maxX, s.X[^1]);
            foreach (var v in s.Y)
            {
                maxY = Math.Max(maxY, v);
            }
            plotted++;
        }

        string unit = _units.TryGetValue(channel, out var u) && !string.IsNullOrWhiteSpace(u) ? " (" + u + ")" : "";
        TracePlot.Plot.Title(channel + unit + "  -  fastest lap per car/driver  -  " + _track);
        TracePlot.Plot.Axes.Bottom.Label.Text = "seconds into lap";
        TracePlot.Plot.ShowLegend();

        // Limits are set only when there is positive data. For example, a peak of 200 gives a top
        // of 206. The lower limit of 0 keeps negative values out of view.
        if (plotted > 0 && maxX > 0 && maxY > 0)
        {
            TracePlot.Plot.Axes.SetLimits(0, maxX, 0, maxY * 1.03);
        }

        // Rebuild the cursor line against the fresh plot; it lives in plot-coordinate space, so
        // hovering and resizing keep it aligned.
        _vline = TracePlot.Plot.Add.VerticalLine(0, width: 2);
        _vline.Color = Color.FromHex("#8390A0");
        _vline.LineWidth = 1;
        _vline.IsVisible = false;
        // Any readout left from the previous channel is hidden until the mouse moves again.
        HoverReadout.Visibility = Visibility.Collapsed;

        TracePlot.Refresh();
        if (plotted == 0)
        {
            StatusText.Text = "no data for " + channel;
        }
        else if (negative.Count > 0)
        {
            StatusText.Text = $"{plotted} car(s), rebased to lap start  ·  * = reverse (negative speed) present, clamped at 0";
        }
        else
        {
            StatusText.Text = $"{plotted} car(s), fastest lap per car/driver, rebased to lap start";
        }
    }

    // Nearest sample at the cursor's x for every trace on the current channel. Values are only
    // defined inside a trace's own lap (each is rebased to its lap start), so out-of-range
    // positions are skipped rather than shown as 0.
    private void TracePlot_MouseMove(object sender, MouseEventArgs e)
    {
        if (_candidates is null || _vline is null || ChannelSelector.SelectedItem is not string channel)
        {
            return;
        }

        var p = e.GetPosition(TracePlot);
        // Converts WPF device-independent units to plot pixels: at a display scale of 1.5, a
        // pointer at 100 becomes pixel 150.
        double x = TracePlot.Plot.GetCoordinates(
            new Pixel(p.X * TracePlot.DisplayScale, p.Y * TracePlot.DisplayScale)).X;

        _units.TryGetValue(channel, out var unit);
        HoverStack.Children.Clear();

        bool any = false;
        for (int i = 0; i < _candidates.Count; i++)
        {
            var trace = _candidates[i];
            if (!trace.Series.TryGetValue(channel, out var s) || s.X.Length == 0)
            {
                continue;
            }
            // Traces whose lap does not reach this time are left out of the readout.
            if (x < s.X[0] || x > s.X[^1])
            {
                continue;
            }
            double value = NearestY(s.X, s.Y, x);
            // Uses the same index-based colour as the line in Render.
            HoverStack.Children.Add(MakeReadoutRow(CarModels.Display(trace.Car), value, unit ?? "", DriverColors[i % DriverColors.Length]));
            any = true;
        }

        if (!any)
        {
            HideHover();
            return;
        }

        HoverX.Text = $"t = {x:0.0}s";
        _vline.Position = x;
        _vline.IsVisible = true;
        TracePlot.Refresh();

        const double padding = 16;
        // Keeps the readout inside the plot, treating it as about 175 wide. For example, with an
        // 800-wide plot and the cursor at 700, left is min(716, 625) = 625.
        double left = Math.Min(p.X + padding, Math.Max(0, TracePlot.ActualWidth - 175));
        // Estimates the readout height as 34 plus 16 for each row.
        double top = Math.Min(p.Y + padding, Math.Max(0, TracePlot.ActualHeight - 34 - HoverStack.Children.Count * 16));
        HoverReadout.Margin = new Thickness(left, top, 0, 0);
        HoverReadout.Visibility = Visibility.Visible;
    }

    private void HideHover()
    {
        HoverReadout.Visibility = Visibility.Collapsed;
        // Only refreshes when the line was showing, so repeated leaves do not redraw the plot.
        if (_vline is not null && _vline.IsVisible)
        {
            _vline.IsVisible = false;
            TracePlot.Refresh();
        }
    }

    /// <summary>
    /// Returns the Y of the sample whose X is closest to x; xs must be ascending and non-empty.
    /// </summary>
    private static double NearestY(double[] xs, double[] ys, double x)
    {
        // These clamps keep the search result between 1 and Length - 1, so both neighbours below
        // exist.
        if (x <= xs[0])
        {
            return ys[0];
        }
        if (x >= xs[^1])
        {
            return ys[^1];
        }
        int lo = 0;
        int hi = xs.Length - 1;
        // Ends with lo at the first index whose X is at least x.
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (xs[mid] < x)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        int before = Math.Max(0, lo - 1);
        int after = Math.Min(xs.Length - 1, lo);
        // For xs {0, 1, 2} and x = 1.4, lo is 2, so the distances are 0.4 and 0.6 and ys[1] is
        // returned. On an exact tie the earlier sample wins.
        return x - xs[before] <= xs[after] - x ? ys[before] : ys[after];
    }

    /// <summary>
    /// Builds one readout row: a square in the trace colour, then the car and the value rounded to
    /// whole units in a monospaced font.
    /// </summary>
    private static StackPanel MakeReadoutRow(string car, double value, string unit, Color color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        row.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)),
        });
        row.Children.Add(new TextBlock
        {
            Text = $"{car}   {value:0}" + (string.IsNullOrEmpty(unit) ? "" : " " + unit),
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 218, 226)),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    private static string FormatLap(double seconds)
    {
        // For example, 83.456 s gives 1 minute and 23.456, shown as "1:23.456", while 59.9 s has
        // no minutes and shows as "59.900".
        int minutes = (int)(seconds / 60);
        double rem = seconds - minutes * 60;
        return minutes > 0 ? $"{minutes}:{rem:00.000}" : $"{rem:0.000}";
    }
}
