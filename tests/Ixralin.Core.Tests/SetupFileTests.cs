/*
 * Tests .svm setup handling and the click rules that produce tune deltas. SvmFile parses text into
 * header lines and named sections, finds and replaces integer settings, and saves; the round-trip
 * checks depend on the original text being kept exactly. SvmWriter.ApplyDeltas applies a list of
 * TuneDelta to a loaded file and writes a separate output. The ABS, brake-bias, anti-roll-bar,
 * wing and pressure rules turn a click count into deltas clamped to a range.
 */
using Ixralin.Core.Tune;
using Xunit;

namespace Ixralin.Core.Tests;

public class SetupFileTests
{
    /// <summary>
    /// Mixes \r\n, a bare \n and a bare \r (after Notes), and has no trailing newline, so a
    /// byte-exact round trip shows that line endings are kept. Its first two lines come before any
    /// section.
    /// </summary>
    internal const string Svm =
        "VehicleClassSetting=\"GT3 Iron_Lynx_2024\"\r\n" +
        "UpgradeSetting=(0,0,0,0)\n" +
        "[GENERAL]\r\n" +
        "Notes=\"\"\r" +
        "[CONTROLS]\r\n" +
        "RearBrakeSetting=12//56.0:44.0\r\n" +
        "AntilockBrakeSystemMapSetting = 5 // 5\r\n" +
        "[SUSPENSION]\n" +
        "FrontAntiSwaySetting=6//P6\n" +
        "RearAntiSwaySetting=4//P4\n" +
        "[REARWING]\r\n" +
        "RWSetting=7//7\r\n" +
        "[FRONTLEFT]\r\nPressureSetting=14//145 kPa\r\n" +
        "[FRONTRIGHT]\r\nPressureSetting=14//145 kPa\r\n" +
        "[REARLEFT]\r\nPressureSetting=0//130 kPa\r\n" +
        "[REARRIGHT]\r\nPressureSetting=11//138 kPa";

    [Fact]
    public void SvmFile_round_trips_byte_for_byte_and_replaces_values()
    {
        var f = SvmFile.Parse(Svm);
        Assert.Equal(Svm, f.Serialize());
        Assert.Equal(2, f.HeaderLines.Count);
        Assert.Equal(new[] { "GENERAL", "CONTROLS", "SUSPENSION", "REARWING", "FRONTLEFT", "FRONTRIGHT", "REARLEFT", "REARRIGHT" },
            f.Sections.Select(s => s.Name));
        // With no section given, the first match in file order wins: FRONTLEFT's 14.
        Assert.Equal(14, f.FindSetting("PressureSetting")!.Value);
        // Section names match regardless of case, and Comment is the text after "//" with its
        // leading space kept.
        Assert.Equal(" 5", f.FindSetting("AntilockBrakeSystemMapSetting", "controls")!.Comment);
        // The quoted Notes line does not come back as a setting, and a name outside the requested
        // section is not found.
        Assert.Null(f.FindSetting("Notes"));
        Assert.Null(f.FindSetting("PressureSetting", "GENERAL"));

        // Only REARRIGHT's line changes, and both the value and the label after "//" are
        // rewritten.
        f.ReplaceValue("PressureSetting", 10, "REARRIGHT", "130 kPa");
        Assert.Equal(Svm.Replace("PressureSetting=11//138 kPa", "PressureSetting=10//130 kPa"), f.Serialize());
        Assert.Throws<KeyNotFoundException>(() => f.ReplaceValue("Missing", 1));

        using var dir = new TempDir();
        f.Save(dir.File("out.svm"));
        Assert.Equal(f.Serialize(), File.ReadAllText(dir.File("out.svm")));
        // The first byte is the file's first character, which shows that Save writes no byte-order
        // mark.
        Assert.Equal((byte)'V', File.ReadAllBytes(dir.File("out.svm"))[0]);
    }

    [Fact]
    public void ApplyDeltas_writes_a_new_file_and_reports_each_change()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("base.svm"), Svm);
        // RWSetting gives no section, so it resolves by name; the pressure delta targets only
        // FRONTRIGHT.
        var deltas = new[] { new TuneDelta("RWSetting", 8, "more wing"), new TuneDelta("PressureSetting", 13, "drop", "FRONTRIGHT") };

        var applied = SvmWriter.ApplyDeltas(SvmFile.Load(dir.File("base.svm")), deltas, dir.File("out.svm"), dir.File("base.svm"));

        // Each result records the section where the setting was found, its old and new values, and
        // the reason, in the order the deltas were given.
        Assert.Equal(new[] { new AppliedDelta("REARWING", "RWSetting", 7, 8, "more wing"), new AppliedDelta("FRONTRIGHT", "PressureSetting", 14, 13, "drop") }, applied);
        var written = SvmFile.Load(dir.File("out.svm"));
        Assert.Equal((8, 13, 14), (written.FindSetting("RWSetting")!.Value, written.FindSetting("PressureSetting", "FRONTRIGHT")!.Value,
            written.FindSetting("PressureSetting", "FRONTLEFT")!.Value));
        // The baseline on disk is untouched; the changes go only to the output path.
        Assert.Equal(Svm, File.ReadAllText(dir.File("base.svm")));
    }

    [Fact]
    public void ApplyDeltas_refuses_its_input_and_writes_nothing_for_a_missing_target()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("base.svm"), Svm);
        var file = SvmFile.Load(dir.File("base.svm"));

        // "./base.svm" names the same file as the baseline, so the paths are compared after
        // normalising and the write is refused.
        Assert.Throws<ArgumentException>(() => SvmWriter.ApplyDeltas(file, new[] { new TuneDelta("RWSetting", 8, "x") },
            dir.File("./base.svm"), dir.File("base.svm")));
        // One unknown setting among valid ones throws, and the check that follows shows nothing
        // was written, so the deltas are validated before any output is created.
        Assert.Throws<KeyNotFoundException>(() => SvmWriter.ApplyDeltas(file,
            new[] { new TuneDelta("RWSetting", 8, "x"), new TuneDelta("Nope", 1, "y") }, dir.File("out.svm")));
        Assert.False(File.Exists(dir.File("out.svm")));
    }

    [Fact]
    public void Click_rules_clamp_to_the_range_and_skip_no_ops()
    {
        // 9 + 3 = 12 is clamped to the maximum of 10, while the reason still reports the 3
        // requested clicks.
        var abs = Assert.Single(AbsMapDeltaRule.Adjust(9, 3, 0, 10));
        Assert.Equal(new TuneDelta("AntilockBrakeSystemMapSetting", 10,
            "ABS map raise (more lock protection) 3 click(s): AntilockBrakeSystemMapSetting 9 -> 10 [range 0..10].", "CONTROLS"), abs);
        // A setting already at its minimum yields no delta.
        Assert.Empty(AbsMapDeltaRule.Adjust(0, -1, 0, 10));

        var bb = Assert.Single(BrakeBiasDeltaRule.Adjust(10, 1, 0, 40, "fronts wear"));
        Assert.Equal(("RearBrakeSetting", 11, "CONTROLS"), (bb.SettingName, bb.NewValue, bb.Section));
        Assert.EndsWith("rearward (relieve fronts) 1 click(s): RearBrakeSetting 10 -> 11 [range 0..40]. WHY: fronts wear", bb.Reason);

        // 2 − 5 = −3 is clamped to the minimum of 1, and the reason still says 5 clicks.
        var arb = Assert.Single(ArbDeltaRule.Adjust(Arb.Rear, 2, -5, 1, 8));
        Assert.Equal(("RearAntiSwaySetting", 1, "SUSPENSION"), (arb.SettingName, arb.NewValue, arb.Section));
        Assert.StartsWith("Rear anti-roll bar softer 5 click(s)", arb.Reason);
        // Maps a bar to its key in the session's CarSetup JSON.
        Assert.Equal("VM_FRONT_ANTISWAY", ArbDeltaRule.CarSetupKey(Arb.Front));

        var wing = Assert.Single(WingDeltaRule.Adjust(4, 2, 0, 5));
        Assert.Equal(("RWSetting", 5, "REARWING"), (wing.SettingName, wing.NewValue, wing.Section));
        // A wing already at its maximum gives an empty result.
        Assert.Empty(WingDeltaRule.Adjust(5, 1, 0, 5));

        // Every rule rejects a range whose minimum is above its maximum.
        foreach (var bad in new Func<object>[] { () => AbsMapDeltaRule.Adjust(1, 1, 5, 2), () => BrakeBiasDeltaRule.Adjust(1, 1, 5, 2),
                     () => ArbDeltaRule.Adjust(Arb.Front, 1, 1, 5, 2), () => WingDeltaRule.Adjust(1, 1, 5, 2) })
            Assert.Throws<ArgumentException>(bad);
    }

    [Fact]
    public void Pressure_rule_drops_each_chosen_corner_within_its_own_range()
    {
        var corners = new[]
        {
            new CornerPressure(Corner.FrontLeft, 3, "140 kPa", 0, 20), new CornerPressure(Corner.FrontRight, 1, "132 kPa", 0, 20),
            new CornerPressure(Corner.RearLeft, 0, "130 kPa", 0, 20), new CornerPressure(Corner.RearRight, 5, "150 kPa", 0, 20),
        };

        // Dropping 2 clicks gives FL 3→1, FR 1→0 after clamping, and RR 5→3; RL is already at 0,
        // so it gets no delta.
        var all = PressureDeltaRule.DropAllPressure(corners, 2);
        var fronts = PressureDeltaRule.DropFrontPressure(corners, 1, "crown hot");

        Assert.Equal(new[] { ("FRONTLEFT", 1), ("FRONTRIGHT", 0), ("REARRIGHT", 3) }, all.Select(d => (d.Section!, d.NewValue)));
        Assert.Equal("Drop cold pressure 2 click(s): FRONTLEFT 3 -> 1 (was 140 kPa).", all[0].Reason);
        Assert.Equal(new[] { "FRONTLEFT", "FRONTRIGHT" }, fronts.Select(d => d.Section));
        Assert.EndsWith("WHY: crown hot", fronts[0].Reason);
        // Zero clicks is outside the accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PressureDeltaRule.DropAllPressure(corners, 0));
    }
}
