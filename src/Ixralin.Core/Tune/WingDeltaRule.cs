using System;
using System.Collections.Generic;

namespace Ixralin.Core.Tune;

/// <summary>
/// Finding -&gt; delta for the rear wing, <c>RWSetting</c> in
/// <c>[REARWING]</c>.
/// More wing = more rear downforce (better traction under power and through
/// fast corners, slightly slower on the straights). The click here is in the
/// SETTING's raw SVM unit, no scale conversion.
///
/// Same clamped-delta contract as <see cref="BrakeBiasDeltaRule"/>/<see cref="ArbDeltaRule"/>:
/// <c>max &lt; min</c> throws; a delta that cannot move is SKIPPED. Bounds are
/// supplied by the caller.
/// </summary>
public static class WingDeltaRule
{
    public const string Setting = "RWSetting";
    public const string Section = "REARWING";

    /// <summary>carSetups.json key for the rear wing.</summary>
    public const string CarSetupKey = "VM_REAR_WING";

    /// <summary>
    /// <paramref name="current"/>±<paramref name="clicks"/> clamped to
    /// [<paramref name="min"/>, <paramref name="max"/>] - NEVER beyond the given
    /// span; if the clamped value equals <paramref name="current"/> no delta is
    /// returned.
    /// </summary>
    public static IReadOnlyList<TuneDelta> Adjust(int current, int clicks, int min, int max, string? why = null)
    {
        // Equal bounds are allowed and simply yield no delta; only an inverted range is an error.
        if (max < min)
        {
            throw new ArgumentException($"max ({max}) < min ({min}).", nameof(max));
        }
        // Example: current 5, clicks 1, range 0..5 gives clamped 5, which equals current, so
        // nothing is proposed.
        int clamped = Math.Clamp(current + clicks, min, max);
        if (clamped == current)
        {
            return Array.Empty<TuneDelta>(); // no change possible (already at the wing floor/cap)
        }
        string word = clamped > current ? "more wing (more rear downforce)" : "less wing";
        // The reason records the raw clicks requested, while the arrow shows the clamped result;
        // when clamping bites they can differ, e.g. "2 click(s): 4 -> 5".
        string reason = $"Rear wing {word} {Math.Abs(clicks)} click(s): {Setting} {current} -> {clamped} " +
                        $"[range {min}..{max}]." + (why is null ? "" : $" WHY: {why}");
        return new[] { new TuneDelta(Setting, clamped, reason, Section) };
    }
}
