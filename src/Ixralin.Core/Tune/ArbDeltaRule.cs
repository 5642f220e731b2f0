/*
 * Builds at most one anti-roll bar TuneDelta for the front or rear bar. The bar chooses the
 * setting name, the value moves by the clicks and is clamped into min..max, and an empty list
 * means nothing changes. An optional why text is appended to the reason.
 */
using System;
using System.Collections.Generic;

namespace Ixralin.Core.Tune;

public static class ArbDeltaRule
{
    public const string Section = "SUSPENSION";

    /// <summary>
    /// Any Arb value other than Front or Rear throws here, but Adjust only calls this after the
    /// no-change check, so such a value with no change returns an empty list.
    /// </summary>
    public static string SvmSetting(Arb arb) => arb switch
    {
        Arb.Front => "FrontAntiSwaySetting",
        Arb.Rear => "RearAntiSwaySetting",
        _ => throw new ArgumentOutOfRangeException(nameof(arb)),
    };

    public static string CarSetupKey(Arb arb) => arb switch
    {
        Arb.Front => "VM_FRONT_ANTISWAY",
        Arb.Rear => "VM_REAR_ANTISWAY",
        _ => throw new ArgumentOutOfRangeException(nameof(arb)),
    };

    public static IReadOnlyList<TuneDelta> Adjust(
        Arb arb, int current, int clicks, int min, int max, string? why = null)
    {
        if (max < min)
        {
            throw new ArgumentException($"max ({max}) < min ({min}).", nameof(max));
        }

        int newValue = Math.Clamp(current + clicks, min, max);
        if (newValue == current)
        {
            return Array.Empty<TuneDelta>();
        }

        string setting = SvmSetting(arb);
        string direction = newValue > current ? "stiffer" : "softer";
        string reason = $"{arb} anti-roll bar {direction} {Math.Abs(clicks)} click(s): {setting} " +
                        $"{current} -> {newValue} [range {min}..{max}]." +
                        (why is null ? "" : " WHY: " + why);
        return new[] { new TuneDelta(setting, newValue, reason, Section) };
    }
}
