/*
 * Tests the comparison of one session summary against a corpus of earlier ones, the chart data
 * derived from it, and car-name lookup. Sessions are built by a compact factory with defaults, so
 * each case overrides only the fields it probes. Corpora include the target itself and sessions
 * that differ in car, track, type or missing values, to show which ones the cohort takes in or
 * drops.
 */
using Ixralin.Core.Coach;
using Xunit;

namespace Ixralin.Core.Tests;

public class ComparisonTests
{
    /// <summary>
    /// The factory puts every session on the same month, changing only the day, so the day alone
    /// sets time order; the second pace argument is always best + 1.
    /// </summary>
    private static CoachSessionData S(string file, double? best, int day, string car = "GT3", string track = "Spa",
        string type = "Race", double? sd = 0.5, double? lat = 1.5, double? trail = 40, double? steer = 10) =>
        new(file, car, track, type, new DateTimeOffset(2026, 5, day, 20, 0, 0, TimeSpan.Zero),
            best, best + 1, sd, 1, lat, trail, steer);

    [Fact]
    public void Compare_ranks_against_the_same_car_track_and_type()
    {
        var target = S("t", 90.0, 10, sd: 0.6, lat: 1.4, trail: 60, steer: 10.5);
        var corpus = new[] { target, S("a", 89.5, 1), S("b", 90.0, 2), S("c", 91.0, 3), S("x", 88.0, 4, car: "LMP2") };

        // The LMP2 run is left out of the cohort, leaving t, a, b and c; sorted best laps 89.5,
        // 90, 90, 91 give the 90.0 median.
        var c = CorpusComparison.Compare(target, corpus);

        var best = c.Metrics.Single(m => m.Key == "best_lap_s");
        // 89.5 is strictly better; the tie at 90.0 shares the better rank: 2 of 4.
        Assert.Equal((2, 4, 89.5, 90.0), (best.RankAsc!.Value, best.RankOf, best.CohortBest!.Value, best.CohortMedian!.Value));
        Assert.Equal(Verdict.Opportunity, best.Verdict);
        Assert.Equal("90.00s, 0.50s off your best here of 89.50s (2 of 4); real time still on the table.", best.Narrative);
        // Peak lateral g is 1.4 against 1.5 for every cohort run, so lower grip use reads as room
        // to gain.
        Assert.Equal(Verdict.Opportunity, c.Metrics.Single(m => m.Key == "peak_lat_g").Verdict);
        var trail = c.Metrics.Single(m => m.Key == "trail_brake_pct");
        Assert.Equal((Verdict.Neutral, (int?)null), (trail.Verdict, trail.RankAsc));
        // Trail-braking gets no rank and a neutral verdict; the narrative only compares it with
        // the 40 % cohort norm.
        Assert.Equal("60% trail-braking, more trail-braking than your 40% usual here.", trail.Narrative);
        Assert.Contains("right on your usual fingerprint", c.Metrics.Single(m => m.Key == "steer_busyness").Narrative);
        // The summary counts prior runs only, so the target itself is not among the three.
        Assert.Equal("compared against 3 prior race runs in the GT3 at Spa", c.CohortSummary);
        // A faster run in another car at the same track becomes a cross-car highlight, even though
        // it is outside the cohort.
        Assert.Equal("your GT3 pace here (90.00s) trails your best LMP2 run at this track (88.00s).", Assert.Single(c.Highlights));
    }

    [Fact]
    public void Compare_falls_back_to_wider_cohorts_and_reports_insufficient_history()
    {
        var target = S("t", 88.0, 10);
        var quali = new[] { target, S("a", 89.0, 1, type: "Qualify"), S("b", 90.0, 2, type: "Qualify") };

        // No prior race run exists, so the cohort widens to every session type for this car and
        // track, and 88.0 beats both runs for a strength verdict.
        var c = CorpusComparison.Compare(target, quali);
        var best = c.Metrics.Single(m => m.Key == "best_lap_s");
        Assert.Equal(Verdict.Strength, best.Verdict);
        Assert.EndsWith("(mixed session types).", best.Narrative);
        Assert.Equal("compared against 2 prior GT3 runs at Spa (mixed session types)", c.CohortSummary);

        // One prior run is too few to rank against, so every metric reports insufficient history
        // with a zero cohort size.
        var alone = CorpusComparison.Compare(target, new[] { target, S("a", 89.0, 1) });
        var lone = alone.Metrics.Single(m => m.Key == "best_lap_s");
        Assert.Equal((Verdict.Insufficient, 0, (int?)null), (lone.Verdict, lone.RankOf, lone.RankAsc));
        Assert.Equal("first race run here in this car; nothing to compare against yet.", lone.Narrative);
        Assert.Equal("not enough GT3 history yet to place your peak lateral g.", alone.Metrics.Single(m => m.Key == "peak_lat_g").Narrative);
    }

    [Fact]
    public void Compare_reports_a_three_session_trend_only_for_the_latest_session()
    {
        var older = S("a", 92.0, 1);
        var mid = S("b", 91.0, 2);
        var latest = S("c", 90.0, 3);
        var corpus = new[] { older, mid, latest };

        Assert.Contains("three straight sessions improving your pace here: 92.00s to 91.00s to 90.00s.",
            CorpusComparison.Compare(latest, corpus).Highlights);
        // The middle session has a faster session after it, so the streak is not reported for it.
        Assert.Empty(CorpusComparison.Compare(mid, corpus).Highlights);
    }

    [Fact]
    public void PaceTrend_orders_by_time_and_marks_the_target()
    {
        var target = S("t", 90.0, 5);
        var corpus = new[] { target, S("b", 91.0, 2), S("a", 92.0, 1), S("z", null, 3), S("x", 80.0, 4, track: "Monza") };

        var trend = ChartShaping.PaceTrend(target, corpus)!;

        // The null-best session and the other-track session are dropped, and the rest are ordered
        // by day: 1, 2, then the target on day 5.
        Assert.Equal(new[] { "a", "b", "t" }, trend.Points.Select(p => p.SessionFile));
        Assert.Equal(2, trend.TargetIndex);
        // With no other usable session at the track, there is no trend to draw.
        Assert.Null(ChartShaping.PaceTrend(target, new[] { target, S("x", 80.0, 4, track: "Monza") }));
    }

    [Fact]
    public void SignatureVsNorm_bars_only_metrics_with_two_comparable_sessions()
    {
        var target = S("t", 90.0, 5, sd: 0.6, lat: 1.8, trail: 50, steer: 12);
        var corpus = new[] { target, S("a", 91.0, 1, sd: 0.4, lat: 1.5, trail: null), S("b", 91.0, 2, sd: 0.8, lat: 1.5, trail: 40) };

        var bars = ChartShaping.SignatureVsNorm(target, corpus);

        // Best lap never appears here, and trail-braking is dropped because one cohort value is
        // null, leaving only one comparable session.
        Assert.Equal(new[] { "consistency_sd_s", "peak_lat_g", "steer_busyness" }, bars.Select(b => b.Key));
        var lat = bars[1];
        // Median of 1.5 and 1.5 is 1.5, and 1.8 / 1.5 gives 120 % of the median across the two
        // sessions.
        Assert.Equal((1.5, 120.0, 2, "1.80g", "1.50g"), (lat.CohortMedian, Math.Round(lat.PctOfMedian, 6), lat.CohortN, lat.ValueDisplay, lat.MedianDisplay));
    }

    [Fact]
    public void CarModels_resolve_known_liveries_and_pass_others_through()
    {
        // Lookup ignores surrounding spaces and letter case.
        Assert.Equal("Lamborghini Huracán LMGT3 Evo2", CarModels.Resolve(" iron lynx 2024 #60:wec "));
        Assert.Null(CarModels.Resolve("Oreca 07"));
        Assert.Null(CarModels.Resolve(null));
        Assert.Equal("Porsche 911 LMGT3 R", CarModels.Display("The Bend Manthey 2026 #92:WEC"));
        Assert.Equal("Oreca 07", CarModels.Display(" Oreca 07 "));
        // Display falls back to the trimmed raw name for unknown cars, and to a placeholder when
        // the name is blank.
        Assert.Equal("(car)", CarModels.Display("  "));
    }
}
