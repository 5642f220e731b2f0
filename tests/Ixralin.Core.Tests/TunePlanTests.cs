/*
 * Tests the path from tune signals to a written coach setup. TunePlanBuilder.ComposeDeltas turns
 * signals into single-click deltas, optionally reading current values from a baseline .svm.
 * TuneApplyPlanner maps a track name to a settings folder and picks a baseline for the car.
 * BuildPlan and Execute then write a "_coach.svm", and TuneDocket lists each change with its from
 * and to values. The fixtures combine SetupFileTests.Svm with SessionFile databases in a temporary
 * settings tree.
 */
using Ixralin.Core.Coach;
using Ixralin.Core.Tune;
using Xunit;

namespace Ixralin.Core.Tests;

public class TunePlanTests
{
    /// <summary>
    /// After the four corners come (current, min, max) triples for brake bias 10 in 0..40, front
    /// bar 5 in 1..10, rear bar 4 in 1..10 and wing 6 in 0..12. These match the moves the tests
    /// expect: 10→11, 5→4, 4→3 and 6→7.
    /// </summary>
    private static TuneSignals Signals(bool crown = true, double frontBias = 2.3, string? limiting = "FL") =>
        new(crown, 6.0, frontBias, limiting,
            new[]
            {
                new CornerPressure(Corner.FrontLeft, 12, "140 kPa", 0, 30), new CornerPressure(Corner.FrontRight, 12, "140 kPa", 0, 30),
                new CornerPressure(Corner.RearLeft, 0, "130 kPa", 0, 30), new CornerPressure(Corner.RearRight, 10, "136 kPa", 0, 30),
            },
            10, 0, 40, 5, 1, 10, 4, 1, 10, 6, 0, 12);

    /// <summary>A settings root with a Spa folder holding a race and a qualifying setup for the car, one for another car and a coach file.</summary>
    private static string SettingsRoot(TempDir dir)
    {
        var spa = Directory.CreateDirectory(dir.File("Settings/Spa")).FullName;
        File.WriteAllText(Path.Combine(spa, "Lynx Q rain.svm"), SetupFileTests.Svm);
        // Same car and class as "Lynx Q rain.svm", but with the wing at 9, so the chosen baseline
        // can be identified by its old value.
        File.WriteAllText(Path.Combine(spa, "Lynx_R.svm"), SetupFileTests.Svm.Replace("RWSetting=7", "RWSetting=9"));
        // A file for another class, LMP2, which the car filter has to reject.
        File.WriteAllText(Path.Combine(spa, "Oreca race.svm"), "VehicleClassSetting=\"LMP2 Oreca\"\n[REARWING]\nRWSetting=3\n");
        // Its "_coach.svm" ending keeps it out of the baseline list.
        File.WriteAllText(Path.Combine(spa, "old_coach.svm"), SetupFileTests.Svm);
        // Has no VehicleClassSetting line, so its VehicleClass is null.
        File.WriteAllText(Path.Combine(spa, "noclass.svm"), "[REARWING]\nRWSetting=3\n");
        return dir.File("Settings");
    }

    [Fact]
    public void ComposeDeltas_maps_signals_to_one_click_per_setting()
    {
        var deltas = TunePlanBuilder.ComposeDeltas(Signals());

        // RL is already at its pressure floor; the front bar moves once though two rules ask for it.
        Assert.Equal(new[] { ("PressureSetting", "FRONTLEFT", 11), ("PressureSetting", "FRONTRIGHT", 11), ("PressureSetting", "REARRIGHT", 9),
                ("FrontAntiSwaySetting", "SUSPENSION", 4) },
            deltas.Select(d => (d.SettingName, d.Section!, d.NewValue)));

        // A rear-biased wear signal with RR limiting gives one more wing click and a softer rear
        // bar instead of the front-side moves.
        var rear = TunePlanBuilder.ComposeDeltas(Signals(crown: false, frontBias: -1.2, limiting: "RR"));
        Assert.Equal(new[] { ("RWSetting", 7), ("RearAntiSwaySetting", 3) }, rear.Select(d => (d.SettingName, d.NewValue)));
        // The reason quotes the magnitude of the negative bias.
        Assert.Contains("rears wore 1.2 percentage points faster", rear[0].Reason);

        // A larger front bias with no limiting corner adds a rearward brake-bias click after the
        // front bar.
        var heavy = TunePlanBuilder.ComposeDeltas(Signals(crown: false, frontBias: 3.5, limiting: null));
        Assert.Equal(new[] { ("FrontAntiSwaySetting", 4), ("RearBrakeSetting", 11) }, heavy.Select(d => (d.SettingName, d.NewValue)));
    }

    [Fact]
    public void ComposeDeltas_reads_current_values_from_the_baseline()
    {
        // With crown and limiting off, only the front bar moves, and its current value of 6 comes
        // from the baseline, not the signals' 5.
        var deltas = TunePlanBuilder.ComposeDeltas(Signals(crown: false, limiting: null), SvmFile.Parse(SetupFileTests.Svm));
        Assert.Equal(new[] { ("FrontAntiSwaySetting", 5) }, deltas.Select(d => (d.SettingName, d.NewValue)));
    }

    [Fact]
    public void Planner_resolves_track_folders_and_baselines_for_the_car()
    {
        using var dir = new TempDir();
        var root = SettingsRoot(dir);
        Directory.CreateDirectory(Path.Combine(root, "Portimao"));

        // Trimming and case are ignored, and known track names map to folder names.
        Assert.Equal("Spa", TuneApplyPlanner.ResolveTrackFolder(" circuit de spa-francorchamps "));
        Assert.Equal("Qatar", TuneApplyPlanner.ResolveTrackFolder("Lusail International Circuit 2026"));
        // Given a root, an existing subfolder whose name appears in the track name is matched.
        Assert.Equal("Portimao", TuneApplyPlanner.ResolveTrackFolder("Algarve Portimao", root));
        Assert.Null(TuneApplyPlanner.ResolveTrackFolder("Algarve Portimao"));
        Assert.Null(TuneApplyPlanner.ResolveTrackFolder(" "));

        // Both Lynx files match equally; the race file wins the tie.
        Assert.Equal("Lynx_R.svm", Path.GetFileName(TuneApplyPlanner.ResolveBaseline(root, "Spa", "Iron Lynx 2024 #60:WEC", "GT3")));
        // Neither the car name nor a class matches any file, so no baseline is chosen.
        Assert.Null(TuneApplyPlanner.ResolveBaseline(root, "Spa", "Generic GT3 Team", null));

        var all = TuneApplyPlanner.ListBaselines(root, "Spa");
        // The coach file is excluded; the ordinal sort makes the expected order independent of
        // file-system listing.
        Assert.Equal(new[] { "Lynx Q rain.svm", "Lynx_R.svm", "Oreca race.svm", "noclass.svm" }, all.Select(b => b.FileName).Order(StringComparer.Ordinal));
        Assert.True(all.Single(b => b.FileName == "Oreca race.svm").IsRace);
        Assert.False(all.Single(b => b.FileName == "Lynx Q rain.svm").IsRace);
        Assert.Null(all.Single(b => b.FileName == "noclass.svm").VehicleClass);
        Assert.Empty(TuneApplyPlanner.ListBaselines(root, "Monza"));

        Assert.Equal(new[] { "Lynx Q rain.svm", "Lynx_R.svm" },
            TuneApplyPlanner.FilterForCar(all, "Iron Lynx 2024 #60:WEC", "GT3").Select(b => b.FileName).Order());
        Assert.Empty(TuneApplyPlanner.FilterForCar(all, "Some GT3", null));
    }

    [Fact]
    public void BuildPlan_reports_each_status_and_Execute_writes_the_coach_file()
    {
        using var dir = new TempDir();
        var root = SettingsRoot(dir);
        var session = new SessionFile();
        var path = session.Write(dir.File("spa.duckdb"));
        var deltas = new[] { new TuneDelta("RWSetting", 10, "more wing", "REARWING") };

        var plan = TuneApplyPlanner.BuildPlan(path, root, deltas);
        Assert.Equal(ApplyStatus.Ready, plan.Status);
        Assert.Equal(("Spa", "Lynx_R.svm"), (plan.TargetFolder, Path.GetFileName(plan.BaselineSvmPath)));
        // Spaces and characters the file system refuses become "_".
        Assert.Equal(Path.Combine(root, "Spa"), Path.GetDirectoryName(plan.OutputSvmPath));
        // The "." in the pattern matches any one character in place of the car name's ":".
        Assert.Matches(@"^Iron_Lynx_2024_#60.WEC_Spa_coach\.svm$", Path.GetFileName(plan.OutputSvmPath));

        var applied = TuneApplyPlanner.Execute(plan);
        // The old value 9 shows that Lynx_R.svm was used as the baseline.
        Assert.Equal(new AppliedDelta("REARWING", "RWSetting", 9, 10, "more wing"), Assert.Single(applied));
        Assert.Equal(10, SvmFile.Load(plan.OutputSvmPath).FindSetting("RWSetting")!.Value);
        // The coach file is never offered as a baseline.
        Assert.DoesNotContain(TuneApplyPlanner.ListBaselines(root, "Spa"), b => b.FileName.EndsWith("_coach.svm"));

        session.Metadata["CarName"] = "Ferrari 499P";
        session.Metadata["CarClass"] = "Hypercar";
        // A car with no matching baseline still resolves the track folder.
        var noBaseline = TuneApplyPlanner.BuildPlan(session.Write(dir.File("oreca.duckdb")), root, deltas);
        Assert.Equal((ApplyStatus.NoBaselineFound, "Spa"), (noBaseline.Status, noBaseline.TargetFolder));
        session.Metadata["TrackName"] = "Nowhere Ring";
        var noTrack = TuneApplyPlanner.BuildPlan(session.Write(dir.File("nowhere.duckdb")), root, deltas);
        Assert.Equal(ApplyStatus.NoTrackMapping, noTrack.Status);
        // Only a Ready plan can be executed.
        Assert.Throws<InvalidOperationException>(() => TuneApplyPlanner.Execute(noTrack));
    }

    [Fact]
    public void ForSession_plans_from_the_session_and_the_docket_lists_from_and_to()
    {
        using var dir = new TempDir();
        var root = SettingsRoot(dir);
        var path = new SessionFile().Write(dir.File("spa.duckdb"));

        var plan = TunePlanBuilder.ForSession(path, root);
        Assert.Equal(ApplyStatus.Ready, plan.Status);
        Assert.Equal("Lynx_R.svm", Path.GetFileName(plan.BaselineSvmPath));
        // Current values come from the baseline: pressures 14/14/0/11, front bar 6.
        Assert.Equal(new[] { 13, 13, 10, 5 }, plan.Deltas.Select(d => d.NewValue));

        var docket = TuneDocket.Build(plan);
        // The row holds the section, setting, display name, baseline value and its "//" label, the
        // new value and the delta's reason.
        Assert.Equal(new DocketRow("FRONTLEFT", "PressureSetting", "Tyre pressure FL", 14, "145 kPa", 13, plan.Deltas[0].Reason), docket[0]);
        Assert.Equal(("Front anti-roll bar", 6, "P6", 5), (docket[3].FriendlyName, docket[3].FromValue, docket[3].FromLabel, docket[3].ToValue));

        var other = Path.Combine(root, "Spa", "Lynx Q rain.svm");
        var overridden = TunePlanBuilder.ForSession(path, root, other);
        // Overriding the baseline keeps the output path that was computed for the session.
        Assert.Equal((other, plan.OutputSvmPath), (overridden.BaselineSvmPath, overridden.OutputSvmPath));
        // A blank settings root is rejected.
        Assert.Throws<ArgumentException>(() => TunePlanBuilder.ForSession(path, " "));
    }

    [Fact]
    public void Docket_marks_settings_missing_from_the_baseline_and_needs_one()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("base.svm"), SetupFileTests.Svm);
        // Built directly as Ready, with a setting that the baseline does not contain.
        var plan = new ApplyPlan("Spa", "car", "Spa", dir.File("base.svm"), dir.File("out.svm"),
            new[] { new TuneDelta("BrakePressureSetting", 3, "why") }, ApplyStatus.Ready);

        var row = Assert.Single(TuneDocket.Build(plan));

        // A setting that is not found gets an empty section, −1 as its from value and the label
        // "(not in baseline)".
        Assert.Equal(new DocketRow("", "BrakePressureSetting", "Brake pressure", -1, "(not in baseline)", 3, "why"), row);
        // Building a docket without a baseline path throws.
        Assert.Throws<InvalidOperationException>(() => TuneDocket.Build(plan with { BaselineSvmPath = null! }));
    }
}
