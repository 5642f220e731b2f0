/*
 * Checks DuckDbSessionReader against a database written by SessionFile. The tests cover metadata
 * fields, the channel and event lists, sample and event reads, and per-wheel averages. They also
 * check how laps are cut: completed laps come from the marker and lap-time pairs, and all laps
 * fall back to the gap between markers. Input statistics are then computed per lap.
 */
using Ixralin.Core.Ingest;
using Xunit;

namespace Ixralin.Core.Tests;

public class SessionReaderTests
{
    [Fact]
    public void Reader_exposes_metadata_channels_events_and_samples()
    {
        using var dir = new TempDir();
        using var r = new DuckDbSessionReader(new SessionFile().Write(dir.File("spa.duckdb")));

        Assert.Equal("Alex Driver", r.Metadata.DriverName);
        Assert.Equal("GT3", r.Metadata.CarClass);
        Assert.Equal("7656", r.Metadata.SteamId);
        Assert.Equal(3, r.Metadata.SchemaVersion);
        Assert.Contains("VM_REAR_WING", r.Metadata.CarSetupJson);
        Assert.Equal("Brake Pos", r.Channels[0].Name);
        Assert.Contains(new ChannelInfo("Steering Pos", 100, "deg"), r.Channels);
        // Events come back with an empty type, although the ofType column holds "int" and "float".
        Assert.Equal(new[] { new EventInfo("Lap", ""), new EventInfo("Lap Time", "") }, r.Events);

        var steer = r.ReadChannel("Steering Pos", 100).Take(26).ToList();
        // Sample 25 at 100 Hz is at 0.25 s, and its value is 20·sin(2π·0.25/10) = 20·sin(π/20).
        Assert.Equal(0.25, steer[25].Time, 9);
        Assert.Equal(20 * Math.Sin(Math.PI / 20), steer[25].Value, 4);
        // The opening marker is (500, 0) and lap 1 closes at 590.
        Assert.Equal(new[] { (500.0, 0f), (590.0, 1f) }, r.ReadEvent("Lap").Take(2));
        var wheel = r.ReadWheelChannel("TyresPressure", 10).First();
        Assert.Equal((0.0, 180f, 180f, 176f, 176f), wheel);
        // Each corner's average is 86 minus its wheel index.
        Assert.Equal((86.0, 85.0, 84.0, 83.0), r.ReadWheelAverages("TyresTempCentre"));
        // Equals SessionFile.Anchor, which is the time of the first "Lap" marker.
        Assert.Equal(500.0, r.RecordingAnchorSeconds);
    }

    [Fact]
    public void Completed_laps_end_at_their_closing_marker()
    {
        using var dir = new TempDir();
        using var r = new DuckDbSessionReader(new SessionFile().Write(dir.File("spa.duckdb")));

        var laps = r.ReadCompletedLaps();

        // The invalidated lap 4 has a 0 "Lap Time" and is not a completed lap.
        Assert.Equal(new[] { 1, 2, 3, 5 }, laps.Select(l => l.LapNumber));
        // Lap 1 ends at its closing marker, 590, and lasts 90 s.
        Assert.Equal((590.0, 90.0), (laps[0].EndedAtSeconds, laps[0].DurationSeconds));
        // The fourth completed lap is lap 5, which closes at the last marker, 954.3.
        Assert.Equal(954.3, laps[3].EndedAtSeconds, 6);
    }

    [Fact]
    public void All_laps_fall_back_to_the_marker_gap_and_bucket_input_stats()
    {
        using var dir = new TempDir();
        var path = new SessionFile().Write(dir.File("spa.duckdb"));
        // Drop one lap time so that lap's duration comes from its markers.
        using (var conn = new DuckDB.NET.Data.DuckDBConnection($"DataSource={path}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM \"Lap Time\" WHERE ts = $ts";
            // 681.0 is the marker that closes lap 2, so lap 2 is left without a recorded lap time.
            cmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter("ts", 681.0));
            cmd.ExecuteNonQuery();
        }
        using var r = new DuckDbSessionReader(path);

        var laps = r.ReadAllLaps();

        Assert.Equal(new[] { 1, 2, 3, 5 }, laps.Select(l => l.LapNumber));
        // Lap 2's duration is the marker gap, 681 − 590 = 91 s.
        Assert.Equal(new LapDisplay(2, 590.0, 681.0, 91f, true), laps[1]);
        Assert.False(laps[0].Invalid);
        var stats = r.ComputeLapInputStats(laps);
        // Each 10 s cycle brakes for 2 s (20 %) and holds full throttle for 5.5 s (55 %); wheel speed bottoms at 25 m/s.
        Assert.Equal(20.0, stats[1].BrakePct!.Value, 0);
        Assert.Equal(55.0, stats[1].WotPct!.Value, 0);
        // The 25 m/s wheel-speed minimum times 3.6 gives 90 km/h.
        Assert.Equal(90.0, stats[1].VminKmh!.Value, 1);
        // Passing no laps gives no stats, not an error.
        Assert.Empty(r.ComputeLapInputStats(Array.Empty<LapDisplay>()));
    }
}
