using System;
using System.Collections.Generic;
using static System.StringComparison;
using System.IO;
using System.Linq;
using Ixralin.Core.Coach;

namespace Ixralin.Core.Tune;

/// <summary>
/// Auto-builds the tuning APPLY plan from a session log: the CoachEngine
/// companion. <see cref="ComposeDeltas"/> maps detected <see cref="TuneSignals"/>
/// to concrete per-setting click changes, each capped at one click and routed
/// through the delta rules, skipping any actuation whose range cannot move.
/// <see cref="ForSession"/> analyses the session, locates its baseline,
/// computes the deltas and builds the plan.
/// </summary>
public static class TunePlanBuilder
{
    /// <summary>
    /// Compose the auto-proposed deltas for a session. At most one delta per
    /// setting and section is kept. Bounds come from the ranges recorded in
    /// <see cref="TuneSignals"/>, so the proposed clicks stay within them.
    /// </summary>
    public static IReadOnlyList<TuneDelta> ComposeDeltas(TuneSignals signals) =>
        ComposeDeltas(signals, null);

    // Baseline-aware overload: every rule reads its CURRENT value from the given
    // baseline when the setting is present there, and falls back to the session's
    // telemetry click otherwise.
    public static IReadOnlyList<TuneDelta> ComposeDeltas(TuneSignals signals, SvmFile? baseline)
    {
        // Merge and SessionClick read this baseline, so it is set before any rule runs; a null
        // baseline makes every rule use the session's telemetry click.
        var state = new ComposeState { baseline = baseline };
        ArgumentNullException.ThrowIfNull(signals);
        state.deltas = new List<TuneDelta>();

        // 1. Tyre: crown hot on all four corners = the over-inflation signature (your
        //    tyres are inflated a touch too high). Drop EVERY corner one click via the
        //    shared pressure rule.
        if (signals.CrownHigh && signals.CornerPressures.Count > 0)
        {
            // current = the baseline corner value where present, else the session's.
            List<CornerPressure> pressures = signals.CornerPressures.Select(p => p with { ClickValue = state.SessionClick(CornerMap.PressureSetting, CornerMap.SvmSection(p.Corner), p.ClickValue) }).ToList();
            // Each corner carries its own baseline section, so a corner that is already at its
            // pressure floor is skipped without blocking the others.
            state.Merge(PressureDeltaRule.DropAllPressure(
                pressures,
                clicks: 1,
                why: $"your tyres ran centre-band hottest on all four corners with an average " +
                     $"{signals.CrownSpreadAvgC:F1}C crown spread - the over-inflation signature. " +
                     $"an over-inflated tyre balloons and rides on its crown, shrinking the contact " +
                     $"patch; one click less cold pressure flattens it for more grip and even wear."));
        }

        // 2+3. Wear-balance bias (front-limited): front tyres wore faster than the rears.
        //      Soften the front bar (more roll = more front contact patch), and move one
        //      click of brake work rearward to spare the fronts.
        if (signals.FrontWearBiasPct > 0.5 && IsAdjustable(signals.FrontArbMin, signals.FrontArbMax))
        {
            // Rules run in a fixed order and Merge keeps the first delta for a setting, so this
            // front-bar change outranks the limiting-corner rule (rule 5) for the same bar.
            state.Merge(ArbDeltaRule.Adjust(
                Arb.Front, state.SessionClick(ArbDeltaRule.SvmSetting(Arb.Front), ArbDeltaRule.Section, signals.FrontArbClick), clicks: -1,
                signals.FrontArbMin, signals.FrontArbMax,
                $"your fronts wore {signals.FrontWearBiasPct:F1} percentage points faster than " +
                $"the rears this session. a softer front bar lets the car roll onto the full " +
                $"front contact patch instead of scrubbing the outside shoulder - more mechanical " +
                $"front grip, slower front wear."));
        }

        // The brake bias threshold (3.0pp) is stricter than the front-bar threshold (0.5pp), so a
        // bias of, say, 1.2 softens the front bar but leaves brake bias alone.
        if (signals.FrontWearBiasPct > 3.0 && IsAdjustable(signals.BrakeBiasMin, signals.BrakeBiasMax))
        {
            // increase r = shift braking rearward away from the front tyres
            state.Merge(BrakeBiasDeltaRule.Adjust(
                state.SessionClick(BrakeBiasDeltaRule.Setting, BrakeBiasDeltaRule.Section, signals.BrakeBiasClick), clicks: 1,
                signals.BrakeBiasMin, signals.BrakeBiasMax,
                $"your fronts wore {signals.FrontWearBiasPct:F1} percentage points faster than " +
                $"the rears this session. braking is the biggest front-tyre load, so moving one " +
                $"click of stopping work rearward slows front wear and delays the pace fade " +
                $"without giving up corner-entry stability."));
        }

        // 4a. WEAR-balance bias (rear-limited - the 0.5pp inverse of rule 2): rears wore
        //     faster than the fronts. Both rear-side levers act together: one click more
        //     rear wing and the rear bar one click softer.
        if (signals.FrontWearBiasPct < -0.5)
        {
            // The bias is negated so the reason prints a positive number, e.g. -2.4 becomes "rears
            // wore 2.4 percentage points faster".
            double rearWear = -signals.FrontWearBiasPct;
            if (IsAdjustable(signals.RearWingMin, signals.RearWingMax))
            {
                // The wing and rear bar are checked separately, so a wing with a fixed range still
                // lets the rear bar move, and the reverse.
                state.Merge(WingDeltaRule.Adjust(
                    state.SessionClick(WingDeltaRule.Setting, WingDeltaRule.Section, signals.RearWingClick),
                    clicks: 1, signals.RearWingMin, signals.RearWingMax,
                    $"your rears wore {rearWear:F1} percentage points faster than the fronts " +
                    $"this session - the rear-limited signature. one click more rear wing plants " +
                    $"the rear under power and through fast corners, so the rears slide less, " +
                    $"run cooler and last longer, at a small straight-line cost."));
            }
            if (IsAdjustable(signals.RearArbMin, signals.RearArbMax))
            {
                state.Merge(ArbDeltaRule.Adjust(
                    Arb.Rear, state.SessionClick(ArbDeltaRule.SvmSetting(Arb.Rear), ArbDeltaRule.Section, signals.RearArbClick),
                    clicks: -1, signals.RearArbMin, signals.RearArbMax,
                    $"your rears wore {rearWear:F1} percentage points faster than the fronts " +
                    $"this session. a softer rear bar spreads the load across both rear tyres " +
                    $"mid-corner and on exit, cutting the sliding that heats and wears them."));
            }
        }

        // 5. Limiting corner: the single hottest AND most worn corner is the car's
        //    limiter; soften THAT corner's own side ARB so its tyre carries less
        //    lateral load. A setting another rule already moved is not moved again.
        if (signals.LimitingCorner is not null)
        {
            // Any value other than FL or FR, including an unexpected string, is treated as a rear
            // corner.
            bool frontCorner = IsFrontCorner(signals.LimitingCorner);
            Arb side = frontCorner ? Arb.Front : Arb.Rear;
            // This session click is only the fallback; SessionClick prefers the baseline's
            // SUSPENSION value for the chosen bar.
            int currentClick = frontCorner ? signals.FrontArbClick : signals.RearArbClick;
            int minC = frontCorner ? signals.FrontArbMin : signals.RearArbMin;
            int maxC = frontCorner ? signals.FrontArbMax : signals.RearArbMax;
            if (IsAdjustable(minC, maxC))
            {
                // When rule 2 or rule 4a already softened this bar, Merge drops this delta, so a
                // bar never moves two clicks in one plan.
                state.Merge(ArbDeltaRule.Adjust(
                    side, state.SessionClick(ArbDeltaRule.SvmSetting(side), ArbDeltaRule.Section, currentClick), clicks: -1, minC, maxC,
                    $"{signals.LimitingCorner} was your limiting corner: hottest AND most worn, so " +
                    $"it gives up first. a stiff {(frontCorner ? "front" : "rear")} bar makes the outside " +
                    $"tyre carry the lateral load on one shoulder; one click softer lets the car " +
                    $"roll slightly more, spreading load across both {(frontCorner ? "front" : "rear")} " +
                    $"tyres and the full patch on {signals.LimitingCorner} - more grip, cooler peak temp."));
            }
        }

        return state.deltas;
    }

    // FL/FR are the front corners; RL/RR the rear.
    private static bool IsFrontCorner(string corner) => corner is "FL" or "FR";

    // a min==max click range has nothing to adjust; skip that actuation.
    private static bool IsAdjustable(int min, int max) => max > min;

    // state shared by the composition steps.
    private sealed class ComposeState
    {
        public List<TuneDelta> deltas;
        public SvmFile? baseline;

        // append a rule's actuation(s), skipping any whose setting+section another
        // composed rule already moved.
        public void Merge(IReadOnlyList<TuneDelta> more)
        {
            foreach (TuneDelta d in more)
            {
                // The setting name is matched exactly but the section ignores case, so
                // "SUSPENSION" and "Suspension" count as the same slot.
                if (!deltas.Any(x => string.Equals(x.SettingName, d.SettingName, Ordinal) &&
                                   string.Equals(x.Section, d.Section, OrdinalIgnoreCase)))
                {
                    deltas.Add(d);
                }
            }
        }

        // the value currently in the baseline, else the session's own click (when there is
        // no baseline or the setting is absent from it).
        public int SessionClick(string setting, string section, int sessionClick) =>
            baseline?.FindSetting(setting, section)?.Value ?? sessionClick;
    }
    /// <summary>
    /// Full automated apply: session -&gt; coach analysis -&gt; corner-aware
    /// clicks -&gt; range-clamped deltas -&gt; a complete APPLY plan ready to
    /// consent and execute. The baseline is located by the planner.
    /// </summary>
    public static ApplyPlan ForSession(string duckDbPath, string settingsRoot) =>
        ForSession(duckDbPath, settingsRoot, null);

    /// <summary>
    /// As <see cref="ForSession(string, string)"/>, but if <paramref name="baselineOverridePath"/>
    /// names an existing .svm file, that file is BOTH the proposal anchor and the baseline of
    /// the plan, bypassing the planner's own baseline lookup. Absent or missing, behaviour is
    /// unchanged.
    /// </summary>
    public static ApplyPlan ForSession(string duckDbPath, string settingsRoot, string? baselineOverridePath)
    {
        // Both paths are checked before the session is analysed, so a blank argument fails without
        // touching DuckDB.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(duckDbPath);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(settingsRoot);

        TuneSignals signals = new CoachEngine().AnalyzeTune(duckDbPath);

        // An override path that does not exist quietly falls through to the planner lookup instead
        // of throwing.
        if (baselineOverridePath is not null && File.Exists(baselineOverridePath))
        {
            // read the car's current values from the override file, the same one the
            // plan is built from.
            IReadOnlyList<TuneDelta> deltas = ComposeDeltas(signals, SvmFile.Load(baselineOverridePath));
            // The same file gives both the current values and the plan's baseline, so the docket's
            // "from" column matches what the deltas were built from.
            return TuneApplyPlanner.BuildPlanFromBaseline(duckDbPath, baselineOverridePath, deltas);
        }

        // build an empty plan first to locate the baseline, then compose against it.
        ApplyPlan plan = TuneApplyPlanner.BuildPlan(duckDbPath, settingsRoot, Array.Empty<TuneDelta>());
        SvmFile? baseline = plan.BaselineSvmPath is not null
            ? SvmFile.Load(plan.BaselineSvmPath)
            : null;
        IReadOnlyList<TuneDelta> composed = ComposeDeltas(signals, baseline);
        // Only Deltas is replaced; the baseline path and other plan fields stay as the planner
        // located them.
        return plan with { Deltas = composed };
    }
}
