using System.Collections.Generic;

namespace Ixralin.Core.Tune;

/// <summary>
/// Builds the consolidated apply docket - the one list that runs from your current
/// baseline setup to the proposed one. It is not a post-session advice sheet: it
/// is the single place that says what is about to change before anything is
/// written.
///
/// A pure assembly step (mirrors <see cref="TunePlanBuilder.ComposeDeltas"/>):
/// <see cref="TunePlanBuilder.ComposeDeltas"/> collapses deltas to one per setting,
/// so each planned <see cref="TuneDelta"/> is exactly one docket row. The row
/// carries the value you have now (joined from the plan's baseline SVM), the value
/// you will get, a plain-English name and the reason.
/// </summary>
public static class TuneDocket
{
    /// <summary>
    /// Resolve a plan into one docket row per delta. Throws if the plan has no
    /// baseline: a docket without a baseline has no "from" column - there is
    /// nothing honest to build it from, so it errors rather than fabricate one.
    /// </summary>
    public static IReadOnlyList<DocketRow> Build(ApplyPlan plan)
    {
        // A null plan throws before the baseline check, so a missing argument and a plan without a
        // baseline raise different exceptions.
        System.ArgumentNullException.ThrowIfNull(plan);
        if (plan.BaselineSvmPath is null)
        {
            throw new System.InvalidOperationException(
                "Cannot build a docket: plan has no baseline path.");
        }

        SvmFile baseline = SvmFile.Load(plan.BaselineSvmPath);
        var rows = new List<DocketRow>(plan.Deltas.Count);

        foreach (TuneDelta delta in plan.Deltas)
        {
            SvmSetting? current = baseline.FindSetting(delta.SettingName, delta.Section);
            // -1 marks a setting absent from the baseline; FromLabel then reads "(not in
            // baseline)", so the -1 is never the only sign of the gap.
            int from = current?.Value ?? -1;
            string fromLabel = current is not null
                ? current.Comment
                : "(not in baseline)";

            // One row per delta, in plan order, with no merging here; duplicates are removed
            // earlier by the composer.
            rows.Add(new DocketRow(
                Section: delta.Section ?? "",
                SettingName: delta.SettingName,
                FriendlyName: FriendlyName(delta.SettingName, delta.Section),
                FromValue: from,
                FromLabel: fromLabel,
                ToValue: delta.NewValue,
                Why: delta.Reason));
        }

        return rows;
    }

    private static string FriendlyName(string settingName, string? section)
    {
        // PressureSetting is already corner-resolved by the time it has a section.
        if (settingName == CornerMap.PressureSetting)
        {
            // Section lookup ignores case, so "FrontLeft" and "FRONTLEFT" both give "Tyre pressure
            // FL"; an unknown or null section falls back to the bare name.
            return section is not null && CornerShort.TryGetValue(section, out string? corner)
                ? $"Tyre pressure {corner}"
                : "Tyre pressure";
        }

        // Unlisted settings show their raw SVM name, so a new rule still produces a readable row
        // without an entry here.
        return FriendlyNames.TryGetValue(settingName, out string? friendly)
            ? friendly
            : settingName;
    }

    private static readonly IReadOnlyDictionary<string, string> FriendlyNames =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["RearBrakeSetting"]          = "Brake bias (front:rear)",
            ["FrontAntiSwaySetting"]      = "Front anti-roll bar",
            ["RearAntiSwaySetting"]       = "Rear anti-roll bar",
            ["AntilockBrakeSystemMapSetting"] = "ABS map",
            ["BrakePressureSetting"]      = "Brake pressure",
            ["RWSetting"]                 = "Rear wing",
        };

    // Full SVM section name -> inline (lap-record / Review) short code.
    private static readonly IReadOnlyDictionary<string, string> CornerShort =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["FRONTLEFT"]  = "FL",
            ["FRONTRIGHT"] = "FR",
            ["REARLEFT"]   = "RL",
            ["REARRIGHT"]  = "RR",
        };
}
