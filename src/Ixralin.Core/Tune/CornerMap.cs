/*
 * Extension methods map each of the four Corner values to its section name and to a pressure key,
 * plus a front-axle test; other Corner values throw from both mappings.
 */
using System;

namespace Ixralin.Core.Tune;

public static class CornerMap
{
    /// <summary>
    /// Every corner section uses this same setting name; only the section tells the corners apart.
    /// </summary>
    public const string PressureSetting = "PressureSetting";

    public static string SvmSection(this Corner c) => c switch
    {
        Corner.FrontLeft => "FRONTLEFT",
        Corner.FrontRight => "FRONTRIGHT",
        Corner.RearLeft => "REARLEFT",
        Corner.RearRight => "REARRIGHT",
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };

    public static string CarSetupPressureKey(this Corner c) => c switch
    {
        Corner.FrontLeft => "WM_PRESSURE-W_FL",
        Corner.FrontRight => "WM_PRESSURE-W_FR",
        Corner.RearLeft => "WM_PRESSURE-W_RL",
        Corner.RearRight => "WM_PRESSURE-W_RR",
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };

    public static bool IsFront(this Corner c) => c is Corner.FrontLeft or Corner.FrontRight;
}
