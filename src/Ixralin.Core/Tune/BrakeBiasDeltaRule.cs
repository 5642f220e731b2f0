/*
 * Produces at most one TuneDelta that moves the rear brake setting by a click count, clamped to
 * min..max, with an optional why appended to its reason; no change after clamping yields an empty
 * list.
 */
using System;
using System.Collections.Generic;

namespace Ixralin.Core.Tune;

public static class BrakeBiasDeltaRule
{
    public const string Setting = "RearBrakeSetting";
    public const string Section = "CONTROLS";
    public const string CarSetupKey = "VM_BRAKE_BALANCE";

    public static IReadOnlyList<TuneDelta> Adjust(int current, int clicks, int min, int max, string? why = null)
    {
        if (max < min)
        {
            throw new ArgumentException($"max ({max}) < min ({min}).", nameof(max));
        }

        // A larger value is reported as rearward bias: 52 with +2 in 40..60 gives 54, described as
        // rearward.
        int newValue = Math.Clamp(current + clicks, min, max);
        if (newValue == current)
        {
            return Array.Empty<TuneDelta>();
        }

        string direction = newValue > current ? "rearward (relieve fronts)" : "forward (more front authority)";
        string reason = $"Brake bias {direction} {Math.Abs(clicks)} click(s): {Setting} " +
                        $"{current} -> {newValue} [range {min}..{max}]." +
                        (why is null ? "" : " WHY: " + why);
        return new[] { new TuneDelta(Setting, newValue, reason, Section) };
    }
}
