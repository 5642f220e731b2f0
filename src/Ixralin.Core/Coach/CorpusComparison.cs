/*
 * Ranks one session's lap and driving-style numbers against the driver's other sessions and turns
 * each into a verdict and a fixed-template sentence. Compare drops sessions that share the
 * target's file and builds three nested cohorts: same car, track and session type; same car and
 * track; same car. Each metric the target has goes to BuildDirectional or BuildUndirected with a
 * primary and a fallback cohort. Both builders pick their values through ResolveCohort and return
 * an Insufficient result when fewer than two values are found. Highlights read the whole corpus,
 * and the summary line reports cohort sizes before any per-metric filtering.
 */
using System.Globalization;

namespace Ixralin.Core.Coach;

/// <summary>
/// Places a session's headline and style numbers against the driver's own corpus, with explicit cohort
/// nesting and insufficiency handling. Only numbers, cohorts, verdicts and fixed-template sentences are produced.
/// </summary>
public static class CorpusComparison
{
    /// <summary>Appended when a performance cohort falls back from same car/track/type to same car/track.</summary>
    private const string PerfFallbackNote = "mixed session types";

    /// <summary>Appended when a style cohort falls back from same car/track to same car.</summary>
    private const string StyleFallbackNote = "mixed tracks";

    public static SessionComparison Compare(CoachSessionData target, IReadOnlyList<CoachSessionData> corpus)
    {
        // Matching on SessionFile keeps the target from ranking against itself, whether or not the
        // corpus contains it, and also drops any other entry that has the same file.
        var others = corpus.Where(s => !SameFile(s, target)).ToList();

        // Each cohort is a subset of the next one down (type within track within car), so a
        // fallback cohort is never smaller than its primary.
        var cohortType = others
            .Where(s => SameCar(s, target) && SameTrack(s, target) && SameType(s, target))
            .ToList();
        var cohortTrack = others.Where(s => SameCar(s, target) && SameTrack(s, target)).ToList();
        var cohortCar = others.Where(s => SameCar(s, target)).ToList();

        var metrics = new List<MetricComparison>();

        // A metric the target lacks adds no entry, so the metrics list can be shorter than seven.
        if (target.BestLapS is { } bestLap)
        {
            metrics.Add(BuildDirectional(
                "best_lap_s",
                "best lap",
                bestLap,
                s => s.BestLapS,
                lowerBetter: true,
                Secs,
                cohortType,
                cohortTrack,
                PerfFallbackNote,
                target,
                MetricShape.BestLap));
        }

        if (target.CleanMeanS is { } cleanMean)
        {
            metrics.Add(BuildDirectional(
                "clean_mean_s",
                "clean pace",
                cleanMean,
                s => s.CleanMeanS,
                lowerBetter: true,
                Secs,
                cohortType,
                cohortTrack,
                PerfFallbackNote,
                target,
                MetricShape.CleanMean));
        }

        if (target.ConsistencySdS is { } consistencySd)
        {
            metrics.Add(BuildDirectional(
                "consistency_sd_s",
                "consistency",
                consistencySd,
                s => s.ConsistencySdS,
                lowerBetter: true,
                Secs,
                cohortType,
                cohortTrack,
                PerfFallbackNote,
                target,
                MetricShape.Consistency));
        }

        if (target.InvalidatedLaps is { } invalidated)
        {
            metrics.Add(BuildDirectional(
                "invalidated_laps",
                "invalidated laps",
                invalidated,
                s => s.InvalidatedLaps,
                lowerBetter: true,
                Count,
                cohortType,
                cohortTrack,
                PerfFallbackNote,
                target,
                MetricShape.Invalidated));
        }

        // Peak lateral g is ranked as a style number, so it uses the track and car cohorts with
        // higher-is-better rather than the performance cohorts.
        if (target.PeakLatG is { } peakLat)
        {
            metrics.Add(BuildDirectional(
                "peak_lat_g",
                "peak lateral g",
                peakLat,
                s => s.PeakLatG,
                lowerBetter: false,
                Grip,
                cohortTrack,
                cohortCar,
                StyleFallbackNote,
                target,
                MetricShape.PeakLat));
        }

        // Trail-braking and steer busyness have no better direction; they are only placed against
        // the median.
        if (target.TrailBrakePct is { } trailBrake)
        {
            metrics.Add(BuildUndirected(
                "trail_brake_pct",
                "trail-braking",
                trailBrake,
                s => s.TrailBrakePct,
                Pct,
                cohortTrack,
                cohortCar,
                target,
                MetricShape.TrailBrake));
        }

        if (target.SteerBusyness is { } steerBusy)
        {
            metrics.Add(BuildUndirected(
                "steer_busyness",
                "steer busyness",
                steerBusy,
                s => s.SteerBusyness,
                Steer,
                cohortTrack,
                cohortCar,
                target,
                MetricShape.SteerBusy));
        }

        // Cross-car lines come before the trend line, so highlights keep that order.
        var highlights = new List<string>();
        AddCrossCarHighlight(target, corpus, highlights);
        AddTrendHighlight(target, corpus, highlights);

        // The summary counts whole cohorts, so its number can differ from a metric's count, which
        // only includes sessions that have that metric.
        return new SessionComparison(metrics, highlights, BuildCohortSummary(target, cohortType, cohortTrack));
    }

    private static MetricComparison BuildDirectional(
        string key,
        string label,
        double value,
        Func<CoachSessionData, double?> sel,
        bool lowerBetter,
        Func<double, string> fmt,
        List<CoachSessionData> primary,
        List<CoachSessionData> fallback,
        string fallbackNote,
        CoachSessionData target,
        MetricShape shape)
    {
        // usedFallback can be true even when the result is too small, but the Insufficient branch
        // never shows the fallback note.
        var (cohort, usedFallback) = ResolveCohort(primary, fallback, sel);
        // The non-null assertion holds because ResolveCohort keeps only sessions where sel has a
        // value.
        var vals = cohort.Select(s => sel(s)!.Value).ToList();
        var valDisp = fmt(value);

        // The cohort's count, which may be 0 or 1, is still reported so callers can see why no
        // ranking was made.
        if (vals.Count < 2)
        {
            return new MetricComparison(
                key,
                label,
                value,
                valDisp,
                vals.Count,
                CohortBest: null,
                CohortMedian: null,
                RankAsc: null,
                RankOf: 0,
                Verdict.Insufficient,
                InsufficientNarrative(shape, label, target));
        }

        var cohortBest = lowerBetter ? vals.Min() : vals.Max();
        var median = Median(vals);
        // Ties are not counted as better, so a value equal to the cohort best still ranks 1.
        // Example lap times 90.0, 91.0 and 92.0 with a target of 90.5 give rankAsc 2, rankOf 4 and
        // median 91.0.
        var rankAsc = vals.Count(v => StrictlyBetter(v, value, lowerBetter)) + 1;
        var rankOf = vals.Count + 1;

        // Rank 1 is a Strength. A value strictly better than the median is Neutral, and one equal
        // to or worse than the median is an Opportunity. In the 90.5 example, 90.5 < 91.0 gives
        // Neutral, so the text reads "90.50s, better than your 91.00s norm here but shy of your
        // 90.00s best (2 of 4)."
        var verdict = rankAsc == 1
            ? Verdict.Strength
            : StrictlyBetter(value, median, lowerBetter)
                ? Verdict.Neutral
                : Verdict.Opportunity;

        var narrative = DirectionalNarrative(
            shape,
            verdict,
            valDisp,
            fmt,
            value,
            cohortBest,
            median,
            rankAsc,
            rankOf,
            lowerBetter,
            usedFallback,
            fallbackNote);

        return new MetricComparison(key, label, value, valDisp, vals.Count, cohortBest, median, rankAsc, rankOf, verdict, narrative);
    }

    private static string DirectionalNarrative(
        MetricShape shape,
        Verdict verdict,
        string valDisp,
        Func<double, string> fmt,
        double value,
        double cohortBest,
        double median,
        int rankAsc,
        int rankOf,
        bool lowerBetter,
        bool usedFallback,
        string fallbackNote)
    {
        var medStr = fmt(median);
        var bestStr = fmt(cohortBest);
        // The fallback note goes inside the sentence, before the closing period added at the end.
        var tail = usedFallback ? $" ({fallbackNote})" : "";

        string body = verdict switch
        {
            Verdict.Strength => shape switch
            {
                MetricShape.Consistency => $"your steadiest run here: {valDisp} SD, best of {rankOf} (your norm is {medStr})",
                MetricShape.BestLap => $"your quickest lap here: {valDisp}, best of {rankOf} (your norm is {medStr})",
                MetricShape.CleanMean => $"your cleanest average here: {valDisp} mean, best of {rankOf} (your norm is {medStr})",
                MetricShape.Invalidated => $"your cleanest for lap validity: {valDisp} invalidated, best of {rankOf} (your norm is {medStr})",
                MetricShape.PeakLat => $"{valDisp} peak lateral, your highest grip usage here, best of {rankOf} (norm {medStr})",
                _ => $"{valDisp}, best of {rankOf} (your norm is {medStr})",
            },
            Verdict.Opportunity => shape switch
            {
                MetricShape.BestLap => $"{valDisp}, {fmt(Math.Abs(value - cohortBest))} off your best here of {bestStr} ({rankAsc} of {rankOf}); real time still on the table",
                MetricShape.CleanMean => $"{valDisp} mean, off your {bestStr} best average here ({rankAsc} of {rankOf})",
                MetricShape.Consistency => $"{valDisp} SD, above your {medStr} norm here ({rankAsc} of {rankOf}); less repeatable than usual",
                MetricShape.Invalidated => $"{valDisp} invalidated, above your {medStr} norm here ({rankAsc} of {rankOf})",
                MetricShape.PeakLat => valDisp + " peak lateral, under your " + medStr + " usual here; grip left unused",
                _ => $"{valDisp}, off your {bestStr} best here ({rankAsc} of {rankOf})",
            },
            _ => shape switch
            {
                MetricShape.BestLap => $"{valDisp}, better than your {medStr} norm here but shy of your {bestStr} best ({rankAsc} of {rankOf})",
                MetricShape.CleanMean => $"{valDisp} mean, better than your {medStr} norm here, shy of your {bestStr} best ({rankAsc} of {rankOf})",
                MetricShape.Consistency => $"{valDisp} SD, tighter than your {medStr} norm here, shy of your {bestStr} best ({rankAsc} of {rankOf})",
                MetricShape.Invalidated => $"{valDisp} invalidated, cleaner than your {medStr} norm here ({rankAsc} of {rankOf})",
                MetricShape.PeakLat => $"{valDisp} peak lateral, above your {medStr} norm here but shy of your {bestStr} best ({rankAsc} of {rankOf})",
                _ => $"{valDisp}, better than your {medStr} norm here ({rankAsc} of {rankOf})",
            },
        };

        return body + tail + ".";
    }

    private static MetricComparison BuildUndirected(
        string key,
        string label,
        double value,
        Func<CoachSessionData, double?> sel,
        Func<double, string> fmt,
        List<CoachSessionData> primary,
        List<CoachSessionData> fallback,
        CoachSessionData target,
        MetricShape shape)
    {
        var (cohort, usedFallback) = ResolveCohort(primary, fallback, sel);
        var vals = cohort.Select(s => sel(s)!.Value).ToList();
        var valDisp = fmt(value);

        if (vals.Count < 2)
        {
            return new MetricComparison(
                key,
                label,
                value,
                valDisp,
                vals.Count,
                CohortBest: null,
                CohortMedian: null,
                RankAsc: null,
                RankOf: 0,
                Verdict.Insufficient,
                InsufficientNarrative(shape, label, target));
        }

        var median = Median(vals);
        var rankOf = vals.Count + 1;
        var medStr = fmt(median);
        var tail = usedFallback ? $" ({StyleFallbackNote})" : "";

        string narrative;
        // The verdict is always Neutral, and no best or rank is computed. rankOf still records the
        // cohort size plus the target.
        if (NearNorm(shape, value, median))
        {
            narrative = $"{valDisp} {label}, right on your usual fingerprint here ({medStr}){tail}.";
        }
        else
        {
            // A value exactly on the median can only reach here when NearNorm is false, and it
            // then falls to the LessWord branch.
            var word = value > median ? MoreWord(shape) : LessWord(shape);
            narrative = $"{valDisp} {label}, {word} than your {medStr} usual here{tail}.";
        }

        return new MetricComparison(key, label, value, valDisp, vals.Count, null, median, null, rankOf, Verdict.Neutral, narrative);
    }

    /// <summary>
    /// Trail-braking counts as near within 5 of the median, so a 40 median with 44 is near, while
    /// 46 reads "more trail-braking than your 40% usual". Steer busyness uses a 15% relative band:
    /// a median of 10.0 with 11.4 is near, 11.6 is "busier", and a zero median is never near. Any
    /// other shape needs exact equality.
    /// </summary>
    private static bool NearNorm(MetricShape shape, double value, double median) =>
        shape switch
        {
            MetricShape.TrailBrake => Math.Abs(value - median) <= 5,
            MetricShape.SteerBusy => median != 0 && Math.Abs(value - median) / Math.Abs(median) <= 0.15,
            _ => Math.Abs(value - median) <= 0,
        };

    private static string MoreWord(MetricShape shape) =>
        shape switch
        {
            MetricShape.TrailBrake => "more trail-braking",
            MetricShape.SteerBusy => "busier",
            _ => "more",
        };

    private static string LessWord(MetricShape shape) =>
        shape switch
        {
            MetricShape.TrailBrake => "less trail-braking",
            MetricShape.SteerBusy => "smoother",
            _ => "less",
        };

    /// <summary>
    /// The style shapes say that car history is lacking. The performance shapes use the "first run"
    /// text whenever fewer than two values exist, even when one prior session does.
    /// </summary>
    private static string InsufficientNarrative(MetricShape shape, string label, CoachSessionData target)
    {
        var kind = TypeLabel(target);
        return shape switch
        {
            MetricShape.PeakLat or MetricShape.TrailBrake or MetricShape.SteerBusy =>
                $"not enough {target.Car} history yet to place your {label}.",
            _ => $"first {kind} run here in this car; nothing to compare against yet.",
        };
    }

    private static (List<CoachSessionData> Cohort, bool UsedFallback) ResolveCohort(
        List<CoachSessionData> primary,
        List<CoachSessionData> fallback,
        Func<CoachSessionData, double?> sel)
    {
        // Sessions without the metric are removed before counting, so a cohort can be large yet
        // still fall back for one metric.
        var primaryWithValue = primary.Where(s => sel(s).HasValue).ToList();
        if (primaryWithValue.Count >= 2)
        {
            return (primaryWithValue, false);
        }

        var fallbackWithValue = fallback.Where(s => sel(s).HasValue).ToList();
        if (fallbackWithValue.Count >= 2)
        {
            return (fallbackWithValue, true);
        }

        // When neither list reaches two, the larger is returned; on a tie the primary is kept and
        // marked as not a fallback.
        return fallbackWithValue.Count > primaryWithValue.Count ? (fallbackWithValue, true) : (primaryWithValue, false);
    }

    private static void AddCrossCarHighlight(CoachSessionData target, IReadOnlyList<CoachSessionData> corpus, List<string> highlights)
    {
        if (target.BestLapS is not { } tb)
        {
            return;
        }

        // Excluding the target's car also excludes the target itself, even though this reads the
        // unfiltered corpus.
        var atThisTrack = corpus
            .Where(s => SameTrack(s, target) && !SameCar(s, target) && s.BestLapS.HasValue);

        // Grouping and sorting by car name with ordinal comparison gives one highlight per other
        // car, in a fixed order.
        foreach (var g in atThisTrack
                     .GroupBy(s => s.Car, StringComparer.Ordinal)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var otherBest = g.Min(s => s.BestLapS!.Value);
            // This compares against that car's single best lap at this track; equal times read
            // "matches".
            var rel = tb < otherBest ? "beats" : tb > otherBest ? "trails" : "matches";
            highlights.Add($"your {target.Car} pace here ({Secs(tb)}) {rel} your best {g.Key} run at this track ({Secs(otherBest)}).");
        }
    }

    private static void AddTrendHighlight(CoachSessionData target, IReadOnlyList<CoachSessionData> corpus, List<string> highlights)
    {
        // The target stays in this series, and sessions without a date are dropped. OrderBy is
        // stable, so sessions with equal dates keep their corpus order.
        var series = corpus
            .Where(s => SameCar(s, target) && SameTrack(s, target) && SameType(s, target) && s.When.HasValue)
            .OrderBy(s => s.When!.Value)
            .ToList();

        if (series.Count < 3)
        {
            return;
        }

        // A trend is only reported when the target is the most recent dated session; an undated
        // target never qualifies.
        if (!SameFile(series[^1], target))
        {
            return;
        }

        var last3 = series.Skip(series.Count - 3).ToList();

        if (last3.All(s => s.BestLapS.HasValue))
        {
            var p = last3.Select(s => s.BestLapS!.Value).ToList();
            // Each step must be strictly lower, so 92.0, 91.5, 91.5 gives no highlight. The return
            // means at most one trend line is added, with pace taking priority over consistency.
            if (p[0] > p[1] && p[1] > p[2])
            {
                highlights.Add($"three straight sessions improving your pace here: {Secs(p[0])} to {Secs(p[1])} to {Secs(p[2])}.");
                return;
            }
        }

        if (last3.All(s => s.ConsistencySdS.HasValue))
        {
            var c = last3.Select(s => s.ConsistencySdS!.Value).ToList();
            if (c[0] > c[1] && c[1] > c[2])
            {
                highlights.Add($"three straight sessions tightening your consistency here: {Secs(c[0])} to {Secs(c[1])} to {Secs(c[2])}.");
            }
        }
    }

    private static string BuildCohortSummary(CoachSessionData target, List<CoachSessionData> sameCarTrackType, List<CoachSessionData> sameCarTrack)
    {
        var kind = TypeLabel(target);
        // This uses the same threshold of two as ResolveCohort. It does not check metric values,
        // so the performance metrics may still fall back or be insufficient.
        if (sameCarTrackType.Count >= 2)
        {
            return $"compared against {sameCarTrackType.Count} prior {kind} runs in the {target.Car} at {target.Track}";
        }

        if (sameCarTrack.Count >= 2)
        {
            return $"compared against {sameCarTrack.Count} prior {target.Car} runs at {target.Track} ({PerfFallbackNote})";
        }

        return $"first {kind} run here in this car; nothing to compare against yet";
    }

    private static bool StrictlyBetter(double candidate, double reference, bool lowerBetter) =>
        lowerBetter ? candidate < reference : candidate > reference;

    /// <summary>Median: middle element for odd n, mean of the two middle elements for even n (driver-norm reference).</summary>
    private static double Median(List<double> xs)
    {
        // Sorting a copy leaves the caller's list untouched. Values 1, 2, 3 and 4 give (2 + 3) / 2
        // = 2.5.
        var s = xs.OrderBy(x => x).ToList();
        var n = s.Count;
        return n % 2 == 1 ? s[n / 2] : (s[(n / 2) - 1] + s[n / 2]) / 2.0;
    }

    private static bool SameFile(CoachSessionData a, CoachSessionData b) =>
        string.Equals(a.SessionFile, b.SessionFile, StringComparison.Ordinal);

    private static bool SameCar(CoachSessionData a, CoachSessionData b) =>
        string.Equals(a.Car, b.Car, StringComparison.Ordinal);

    private static bool SameTrack(CoachSessionData a, CoachSessionData b) =>
        string.Equals(a.Track, b.Track, StringComparison.Ordinal);

    private static bool SameType(CoachSessionData a, CoachSessionData b) =>
        string.Equals(NormType(a.SessionType), NormType(b.SessionType), StringComparison.Ordinal);

    /// <summary>
    /// A null type and a blank type both become "", so they match each other in SameType.
    /// </summary>
    private static string NormType(string? t) => (t ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The label keeps only trimming and lower-casing; a blank type reads "session".
    /// </summary>
    private static string TypeLabel(CoachSessionData s) =>
        string.IsNullOrWhiteSpace(s.SessionType) ? "session" : s.SessionType.Trim().ToLowerInvariant();

    private static string Secs(double v) => v.ToString("0.00", CultureInfo.InvariantCulture) + "s";

    private static string Grip(double v) => v.ToString("0.00", CultureInfo.InvariantCulture) + "g";

    /// <summary>
    /// Rounding to even happens before formatting, so 42.5 shows as "42%" and 43.5 as "44%".
    /// </summary>
    private static string Pct(double v) => Math.Round(v, MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture) + "%";

    private static string Steer(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounding away from zero makes 2.5 show as "3".
    /// </summary>
    private static string Count(double v) => Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The shape picks the sentence template and, for the undirected metrics, the near-norm rule
    /// and comparison words.
    /// </summary>
    private enum MetricShape
    {
        BestLap,
        CleanMean,
        Consistency,
        Invalidated,
        PeakLat,
        TrailBrake,
        SteerBusy,
    }
}
