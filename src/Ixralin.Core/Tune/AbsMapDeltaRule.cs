/*
 * Turns a requested click change to the ABS map setting into at most one TuneDelta, clamping the
 * new value into min..max and returning an empty list when the clamped value equals the current
 * one.
 */
using System;
using System.Collections.Generic;

namespace Ixralin.Core.Tune;

public static class AbsMapDeltaRule
{
    public const string Setting = "AntilockBrakeSystemMapSetting";
    public const string Section = "CONTROLS";
    public const string CarSetupKey = "VM_ANTILOCKBRAKESYSTEMMAP";

    public static IReadOnlyList<TuneDelta> Adjust(int current, int clicks, int min, int max)
    {
        if (max < min)
        {
            throw new ArgumentException($"max ({max}) < min ({min}).", nameof(max));
        }

        // Example: current 3, clicks +4, range 0..5 gives 5, and the reason still reports 4
        // clicks.
        int newValue = Math.Clamp(current + clicks, min, max);
        if (newValue == current)
        {
            return Array.Empty<TuneDelta>();
        }

        string direction = newValue > current ? "raise (more lock protection)" : "lower (more bite)";
        string reason = $"ABS map {direction} {Math.Abs(clicks)} click(s): {Setting} " +
                        $"{current} -> {newValue} [range {min}..{max}].";
        return new[] { new TuneDelta(Setting, newValue, reason, Section) };
    }
}
