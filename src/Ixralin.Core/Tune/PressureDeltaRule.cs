/*
 * Lowers cold pressure by a click count on either the front corners or all corners, emitting one
 * TuneDelta per corner whose clamped value actually changes. Both public entry points share Drop,
 * which validates input, skips corners, and writes each delta against that corner's own section.
 */
using System;
using System.Collections.Generic;

namespace Ixralin.Core.Tune;

public static class PressureDeltaRule
{
    public static IReadOnlyList<TuneDelta> DropFrontPressure(
        IReadOnlyList<CornerPressure> corners, int clicks, string? why = null) =>
        Drop(corners, clicks, frontsOnly: true, why);

    public static IReadOnlyList<TuneDelta> DropAllPressure(
        IReadOnlyList<CornerPressure> corners, int clicks, string? why = null) =>
        Drop(corners, clicks, frontsOnly: false, why);

    private static IReadOnlyList<TuneDelta> Drop(
        IReadOnlyList<CornerPressure> corners, int clicks, bool frontsOnly, string? why)
    {
        ArgumentNullException.ThrowIfNull(corners);
        if (clicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clicks), "Click count must be positive.");
        }

        List<TuneDelta> list = new(4);
        foreach (CornerPressure c in corners)
        {
            if (frontsOnly && !c.Corner.IsFront())
            {
                continue;
            }

            // A corner already at its floor is skipped: ClickValue 2, clicks 3, MinClick 0 gives
            // 0, while ClickValue 0 gives 0 and nothing is emitted.
            int target = Math.Clamp(c.ClickValue - clicks, c.MinClick, c.MaxClick);
            if (target == c.ClickValue)
            {
                continue;
            }

            string reason = $"Drop {(frontsOnly ? "front " : "")}cold pressure {clicks} click(s): " +
                            $"{c.Corner.SvmSection()} {c.ClickValue} -> {target} (was {c.StringValue})." +
                            (why is null ? "" : " WHY: " + why);
            list.Add(new TuneDelta(CornerMap.PressureSetting, target, reason, c.Corner.SvmSection()));
        }

        return list;
    }
}
