/*
 * Tests TeamRaceAnalyzer on several session files, each written by SessionFile and treated as one
 * stint. The analyzer orders stints by recording time, checks whether each one starts as the
 * previous one ends, and compares the setups. It computes per-stint pace, fuel, wear and
 * temperature figures, and groups the stints by driver into style profiles. Lapless files are left
 * out of the count.
 */
using Ixralin.Core.Coach;
using Xunit;

namespace Ixralin.Core.Tests;

public class TeamRaceTests
{
    /// <summary>
    /// Builds four valid laps of lap, lap+0.2, lap+0.4 and lap+0.6 s, so a 90 s stint has a best
    /// lap of 90.0 and a mean of 90.3. Only the FL wear rate varies between drivers.
    /// </summary>
    private static SessionFile Stint(string driver, string recorded, double lap, float flWear)
    {
        var s = new SessionFile { WearRate = new[] { flWear, 0.010f, 0.006f, 0.006f } };
        s.Metadata["DriverName"] = driver;
        s.Metadata["RecordingTime"] = recorded;
        s.Laps.Clear();
        for (int i = 0; i < 4; i++) s.Laps.Add((lap + 0.2 * i, true));
        return s;
    }

    [Fact]
    public void Analyze_orders_stints_checks_the_chain_and_profiles_drivers()
    {
        using var dir = new TempDir();
        var first = Stint("Ana", "2026-05-14T20_00_00Z", 90.0, 0.012f);
        // A 40 l refuel 200 s into the first stint.
        first.RefuelAt = 200;
        // Each stint records 362.8 s (about 6 min), so the next starts when it ends.
        var second = Stint("Ben", "2026-05-14T20_06_03Z", 91.0, 0.008f);
        // A setup that differs from DefaultSetup, which gives two distinct setups across three
        // stints.
        second.Metadata["CarSetup"] = """{"VM_REAR_WING":{"value":9,"minValue":0,"maxValue":12}}""";
        var third = Stint("Ana", "2026-05-14T20_12_10Z", 90.4, 0.012f);
        // The paths are passed out of order; the analyzer sorts them by RecordingTime.
        var paths = new[] { third.Write(dir.File("c.duckdb")), first.Write(dir.File("a.duckdb")), second.Write(dir.File("b.duckdb")) };

        var report = new TeamRaceAnalyzer().Analyze(paths);

        Assert.Equal(("Circuit de Spa-Francorchamps", 3), (report.Track, report.StintCount));
        Assert.Equal(new[] { "Ana", "Ben", "Ana" }, report.Stints.Select(s => s.Driver));
        Assert.Equal(new[] { 1, 2, 3 }, report.Stints.Select(s => s.Order));
        Assert.True(report.ChainSeamless, report.ChainNote);
        var s1 = report.Stints[0];
        Assert.Equal((4, 90.0), (s1.Laps, s1.BestLapS));
        Assert.Equal(90.3, s1.CleanMeanS, 3);
        // 0.03 l/s over 362.75 s of samples; the 40 l refuel adds nothing to the burn.
        Assert.Equal(10.88, s1.FuelUsedL, 1);
        // 0.012 %/s up to the last lap end, not spread over the longer recording.
        Assert.Equal(0.012 * 60, s1.FlWearPctPerMin, 2);
        Assert.Equal(86.0, s1.FlTempAvgC, 3);
        Assert.True(report.SetupDivergence);
        Assert.StartsWith("2 distinct CarSetups across 3 stints", report.SetupNote);
        Assert.Equal(new[] { ("Ana", "raw speed, high tire load"), ("Ben", "tire saver") },
            report.Drivers.Select(d => (d.Driver, d.Style)));
        // Ana's clean pace is the mean of her two stints (90.3 s and 90.7 s).
        Assert.Equal(90.5, report.Drivers[0].CleanMeanS, 3);
    }

    [Fact]
    public void Analyze_flags_gaps_skips_lapless_files_and_matching_setups()
    {
        using var dir = new TempDir();
        var a = Stint("Ana", "2026-05-14T20_00_00Z", 90.0, 0.012f);
        var b = Stint("Ben", "2026-05-14T20_30_00Z", 91.0, 0.008f);
        // Recorded earliest but has no laps, so it is dropped, and the earliest stint with laps
        // becomes stint 1.
        var lobby = Stint("Cy", "2026-05-14T19_00_00Z", 90.0, 0.01f);
        lobby.Laps.Clear();

        var report = new TeamRaceAnalyzer().Analyze(new[]
        {
            a.Write(dir.File("a.duckdb")), b.Write(dir.File("b.duckdb")), lobby.Write(dir.File("lobby.duckdb")),
        });

        Assert.Equal(2, report.StintCount);
        Assert.False(report.ChainSeamless);
        // Ana's stint starts at 20:00 and records about 363 s, while Ben's starts at 20:30, which
        // leaves roughly 1437 s, or 23.9 min.
        Assert.Contains("stint 1->2: 23.9m gap", report.ChainNote);
        // Both stints keep DefaultSetup.
        Assert.False(report.SetupDivergence);
        Assert.Equal("All 2 stints ran an identical CarSetup (single distinct setup hash).", report.SetupNote);
    }
}
