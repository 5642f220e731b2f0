/*
 * Checks the coaching pipeline end to end: each test writes a session file from a SessionFile
 * builder into a temporary directory, then runs CoachEngine or CoachExport on it and asserts the
 * signature, advice, setup readout or payload. Variants change one builder before writing, such as
 * its laps, tyre data, wear rates or setup metadata, so each assertion isolates one rule. The
 * `using` declarations dispose each directory when its test ends.
 */
using System.Text.Json;
using Ixralin.Core.Coach;
using Xunit;

namespace Ixralin.Core.Tests;

public class CoachingTests
{
    [Fact]
    public void Analyze_reads_signature_tune_and_driver_advice()
    {
        using var dir = new TempDir();
        var path = new SessionFile().Write(dir.File("spa.duckdb"));

        var r = new CoachEngine().Analyze(path);

        Assert.Equal(("Alex Driver", "Iron Lynx 2024 #60:WEC", "Circuit de Spa-Francorchamps", "Practice"),
            (r.DriverName, r.CarName, r.TrackName, r.SessionType));
        // Laps 90, 91, 90.5 and 90.8 are clean (the 92 s lap was invalidated); all are within 3 % of best.
        Assert.Equal(90.0, r.Signature.BestLapS, 3);
        // The clean mean is the plain average of the four clean laps: (90 + 91 + 90.5 + 90.8) / 4
        // = 362.3 / 4 = 90.575.
        Assert.Equal(90.575, r.Signature.CleanMeanS, 3);
        Assert.Equal(4, r.Signature.RepLaps);
        Assert.Equal(1, r.Signature.InvalidatedLaps);
        Assert.Equal(1.632, r.Signature.PeakLatG.Mean, 2);
        // Advice order is part of the contract, since the next assertion picks the limiting-corner
        // entry by index 1.
        Assert.Equal(new[] { "Tyre Pressures", "Limiting Corner", "Wear Balance" }, r.TuneAdvice.Select(a => a.Area));
        Assert.Contains("FL is both the hottest", r.TuneAdvice[1].Observation);
        Assert.Equal(new[] { "Repeatability", "Driving Style" }, r.DriverAdvice.Select(a => a.Area));
        Assert.StartsWith("Tight repeatability", r.DriverAdvice[0].Observation);
    }

    [Fact]
    public void Analyze_without_representative_laps_gives_the_insufficient_result()
    {
        using var dir = new TempDir();
        var s = new SessionFile();
        s.Laps.Clear();
        // Only this lap remains after the clear, so no representative lap survives and the engine
        // takes its insufficient path.
        s.Laps.Add((45.0, true));   // too short to count as a racing lap
        var r = new CoachEngine().Analyze(s.Write(dir.File("short.duckdb")));

        Assert.Equal(0, r.Signature.RepLaps);
        Assert.Equal("Insufficient Data", Assert.Single(r.TuneAdvice).Area);
        // Same instance, not just equal content: with no usable laps both advice lists are the one
        // insufficient-data list.
        Assert.Same(r.TuneAdvice, r.DriverAdvice);
    }

    [Fact]
    public void Analyze_with_balanced_tyres_names_no_limiter_and_flags_off_pace_laps()
    {
        using var dir = new TempDir();
        // Against the default builder only the temperatures and wear rates change, and the clean
        // laps keep the 90 s best.
        var s = new SessionFile { TyreTemps = (85f, 84f, 85f), WearRate = new[] { 0.008f, 0.0088f, 0.008f, 0.0084f } };
        s.Laps.Add((101.0, true));  // over 10 % off the best: a conditions change
        var r = new CoachEngine().Analyze(s.Write(dir.File("balanced.duckdb")));

        // FR is coolest but most worn, so no single limiter; the centre is not hottest, so no pressure advice.
        Assert.Equal(new[] { "Limiting Corner" }, r.TuneAdvice.Select(a => a.Area));
        Assert.StartsWith("No single corner is the limiter", r.TuneAdvice[0].Observation);
        Assert.Contains("The spreads are tight", r.TuneAdvice[0].Observation);
        // 101 s is more than 10 % over the 90 s best (90 × 1.1 = 99), so it counts toward the
        // off-pace total on the repeatability advice.
        Assert.Contains("1 off-pace clean lap(s)", r.DriverAdvice[0].Observation);

        // The same split with FR wearing far faster is not a balanced car.
        s.WearRate = new[] { 0.008f, 0.020f, 0.008f, 0.0084f };
        var wide = new CoachEngine().Analyze(s.Write(dir.File("wide.duckdb")));
        // Only the second wear rate rises, from 0.0088 to 0.020, yet that alone changes the
        // wording from tight to wide spreads.
        Assert.Contains("The spreads are wide", wide.TuneAdvice[0].Observation);
    }

    [Fact]
    public void AnalyzeTune_reports_setup_clicks_and_ranges()
    {
        using var dir = new TempDir();
        var t = new CoachEngine().AnalyzeTune(new SessionFile().Write(dir.File("spa.duckdb")));

        Assert.True(t.CrownHigh);
        Assert.Equal(6.0, t.CrownSpreadAvgC, 3);
        // A tolerance of one decimal place means only the first decimal of the wear-bias
        // percentage is pinned here.
        Assert.Equal(2.28, t.FrontWearBiasPct, 1);
        Assert.Equal("FL", t.LimitingCorner);
        Assert.Equal((10, 0, 40), (t.BrakeBiasClick, t.BrakeBiasMin, t.BrakeBiasMax));
        Assert.Equal((5, 1, 10, 4), (t.FrontArbClick, t.FrontArbMin, t.FrontArbMax, t.RearArbClick));
        Assert.Equal((6, 0, 12), (t.RearWingClick, t.RearWingMin, t.RearWingMax));
        // Pressures come back per corner as setup clicks, with a display string alongside the raw
        // click.
        Assert.Equal(new[] { 12, 12, 10, 10 }, t.CornerPressures!.Select(p => p.ClickValue));
        Assert.Equal("140 kPa", t.CornerPressures![0].StringValue);
    }

    [Fact]
    public void AnalyzeTune_without_tyre_channels_is_invalid_but_keeps_the_setup()
    {
        using var dir = new TempDir();
        var s = new SessionFile { Tyres = false };
        // The setup is read from JSON in the file metadata, each entry carrying its click value
        // and range.
        s.Metadata["CarSetup"] = """{"VM_REAR_WING":{"value":3,"minValue":1,"maxValue":9}}""";
        var path = s.Write(dir.File("notyres.duckdb"));

        var t = new CoachEngine().AnalyzeTune(path);

        Assert.False(t.CrownHigh);
        Assert.Null(t.LimitingCorner);
        Assert.Empty(t.CornerPressures!);
        Assert.Equal((3, 1, 9), (t.RearWingClick, t.RearWingMin, t.RearWingMax));
        // A setup entry that is absent reads as click -1 with a 0..0 range, not as an error.
        Assert.Equal((-1, 0, 0), (t.BrakeBiasClick, t.BrakeBiasMin, t.BrakeBiasMax));
        // Without tyre channels, the setup readout stays filled, but full analysis replaces all
        // tune advice with the single tyre-telemetry entry.
        Assert.Equal("Tyre Telemetry", Assert.Single(new CoachEngine().Analyze(path).TuneAdvice).Area);
    }

    [Fact]
    public void BuildPayload_writes_the_wire_names_and_the_file_stamp()
    {
        using var dir = new TempDir();
        var path = new SessionFile().Write(dir.File("LMU_R_2026-05-14T20_09_25Z.duckdb"));

        var plain = CoachExport.BuildPayload(path)!;
        var withTune = CoachExport.BuildPayload(path, includeTuneAdvice: true)!;

        // The time comes from the stamp after "_R_" in the file name, with the time's underscores
        // turned into colons.
        Assert.Equal("2026-05-14T20:09:25Z", plain.RecordingTimeUtc);
        Assert.Null(plain.TuneAdvice);
        Assert.Equal(3, withTune.TuneAdvice!.Count);
        var json = JsonDocument.Parse(JsonSerializer.Serialize(plain)).RootElement;
        Assert.Equal("LMU_R_2026-05-14T20_09_25Z.duckdb", json.GetProperty("session_file").GetString());
        Assert.Equal(4, json.GetProperty("signature").GetProperty("rep_laps").GetInt32());
        Assert.Equal(90.0, json.GetProperty("signature").GetProperty("best_lap_s").GetDouble(), 3);
        Assert.Equal("Repeatability", json.GetProperty("driver_advice")[0].GetProperty("area").GetString());
        Assert.Equal("analyzed", json.GetProperty("status").GetString());
        // Tune advice that is not requested stays null and is omitted from the JSON rather than
        // written as null, as is the absent start position.
        Assert.False(json.TryGetProperty("tune_advice", out _));
        Assert.False(json.TryGetProperty("start_position", out _));
    }

    [Fact]
    public void BuildPayload_is_null_without_representative_laps_and_without_a_stamp_has_no_time()
    {
        using var dir = new TempDir();
        var s = new SessionFile();
        // A file name without the stamp still builds a payload; only the recording time is null.
        Assert.Null(CoachExport.BuildPayload(s.Write(dir.File("plain.duckdb")))!.RecordingTimeUtc);
        s.Laps.Clear();
        s.Laps.Add((30.0, true));
        // With no representative lap the whole payload is null, even though the name carries a
        // valid stamp.
        Assert.Null(CoachExport.BuildPayload(s.Write(dir.File("x_R_2026-05-14T20_09_25Z.duckdb"))));
    }
}
