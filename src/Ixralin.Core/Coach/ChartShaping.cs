using System.Globalization;

namespace Ixralin.Core.Coach;

/// <summary>
/// Pure chart-DATA shaping (the graphical layer). This is
/// <b>server-side, data-only</b> — no browser dependency. The app companion (Speed Coach)
/// hands these shaped series/bars to its web tier to render with open-source D3;
/// <c>Ixralin.Core</c> never touches the DOM (no headless-browser library).
/// All chart vocabulary reuses existing <b>LIVE</b> metrics — no new signal.
/// </summary>
public static class ChartShaping
{
    /// <summary>
    /// <b>Pace trend</b>: this exact session's best lap plotted over time against the SAME
    /// car+track across the corpus (so pace across versions/sessions is comparable). Ordered by
    /// when, then session_file.
    /// Returns null when there are fewer than 2 analysable sessions — no trend to draw.
    /// Mirrors <c>_chart_pace_trend</c>.
    /// </summary>
    public static PaceTrendSeries? PaceTrend(CoachSessionData target,
        IReadOnlyList<CoachSessionData> corpus)
    {
        // A session counts only with a timestamp and a positive best lap, and ordinal ordering on
        // SessionFile breaks ties between equal When values, so output order stays stable for the
        // same input.
        List<PaceTrendPoint> series = corpus
            .Where(s => SameCar(s, target) && SameTrack(s, target)
                        && s.When.HasValue && s.BestLapS is { } b && b > 0)
            .OrderBy(s => s.When!.Value).ThenBy(s => s.SessionFile, StringComparer.Ordinal)
            .Select(s => new PaceTrendPoint(s.SessionFile, s.When!.Value, s.BestLapS!.Value,
                string.Equals(s.SessionFile, target.SessionFile, StringComparison.Ordinal)))
            .ToList();
        if (series.Count < 2) return null;   // no pace trend with a single point
        // The target may be missing from the series when it has no When or no positive best lap,
        // so this index can be -1.
        int currentIndex = series.FindIndex(p => p.IsTarget);
        return new PaceTrendSeries(series, currentIndex);
    }

    /// <summary>
    /// <b>Signature vs the driver's norm</b>: for each comparable metric the COACHED session
    /// measured, the session's value vs the MEDIAN across the driver's OTHER same-car+track
    /// sessions — N/A'ing cleanly where there are no comparable others (so we never plot a
    /// ratio against nothing). Deliberately limited to metrics a run genuinely MEASURES vs the
    /// driver's own corpus — consistency/grip/trail-brake/steering. (Speed/matching is NOT shown:
    /// it scores against the author's reference lap, a scoreboard surfaced in the Reference/Delta
    /// slot, never a player-vs-player bar.) Mirrors <c>_chart_signature_vs_norm</c>.
    /// </summary>
    public static List<SignatureBar> SignatureVsNorm(CoachSessionData target,
        IReadOnlyList<CoachSessionData> corpus)
    {
        // Matching is by exact ordinal file name, so the coached session never counts toward its
        // own norm, while a renamed copy of it would.
        List<CoachSessionData> others = corpus.Where(s =>
            !string.Equals(s.SessionFile, target.SessionFile, StringComparison.Ordinal)
            && SameCar(s, target) && SameTrack(s, target)).ToList();
        var bars = new List<SignatureBar>();
        AddBar(bars, "consistency_sd_s", "consistency SD", target.ConsistencySdS, others,
               s => s.ConsistencySdS, Secs);
        AddBar(bars, "peak_lat_g", "peak lat g", target.PeakLatG, others,
               s => s.PeakLatG, Grip);
        AddBar(bars, "trail_brake_pct", "trail-brake", target.TrailBrakePct, others,
               s => s.TrailBrakePct, Pct);
        AddBar(bars, "steer_busyness", "steer busyness", target.SteerBusyness, others,
               s => s.SteerBusyness, Steer);
        return bars;
    }

    private static void AddBar(List<SignatureBar> bars, string key, string label,
        double? value, List<CoachSessionData> others, Func<CoachSessionData, double?> sel,
        Func<double, string> fmt)
    {
        if (value is not double v) return;                    // metric not measured -> omit
        List<double> norm = others.Select(sel).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // A single other session is not treated as a norm, so at least two measured values are
        // needed before a bar is drawn.
        if (norm.Count < 2) return;                           // no comparable history -> N/A
        double medianNorm = Median(norm);
        // A zero or negative median would give a division by zero or a ratio with flipped sign, so
        // the bar is dropped.
        if (medianNorm <= 0) return;                          // can't make a meaningful ratio
        // The ratio is a percentage of the norm: 1.20 g against a median of 1.00 g gives 120.
        bars.Add(new SignatureBar(key, label, v, fmt(v), medianNorm, fmt(medianNorm),
                                   v / medianNorm * 100.0, norm.Count));
    }

    /// <summary>Median (mid value, or mean of the two middles) of a non-empty list.</summary>
    private static double Median(List<double> xs)
    {
        var s = xs.OrderBy(x => x).ToList();
        int n = s.Count;
        // With 4 values {1,2,3,5} this gives (2+3)/2 = 2.5, and with 3 values it gives the middle
        // one. An empty list would throw, which AddBar prevents.
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Spa" and "spa" count as different cars or
    /// tracks.
    /// </summary>
    private static bool SameCar(CoachSessionData a, CoachSessionData b)
        => string.Equals(a.Car, b.Car, StringComparison.Ordinal);

    private static bool SameTrack(CoachSessionData a, CoachSessionData b)
        => string.Equals(a.Track, b.Track, StringComparison.Ordinal);

    // ---- formatters matching Python f"{v:.2f}s"/"g"/f"{r:.0f}%"/f"{v:.1f}" (invariant) --
    private static string Secs(double v) => v.ToString("0.00", CultureInfo.InvariantCulture) + "s";
    private static string Grip(double v) => v.ToString("0.00", CultureInfo.InvariantCulture) + "g";
    /// <summary>
    /// Math.Round with ToEven sends an exact .5 to the even integer, so 12.5 shows as "12%" and
    /// 13.5 as "14%", before the "0" format is applied.
    /// </summary>
    private static string Pct(double v) => Math.Round(v, MidpointRounding.ToEven)
        .ToString("0", CultureInfo.InvariantCulture) + "%";
    private static string Steer(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

}
