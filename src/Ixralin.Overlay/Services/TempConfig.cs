using System;
using System.Windows;
using System.Windows.Media;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Tire-temp color thresholds + brushes shared across tabs that render
/// temp readouts (Strategy, Drive). Reading-based rather than per-
/// compound.
/// </summary>
internal static class TempConfig
{
    // celsius. Each threshold can be overridden by an environment variable.
    public static readonly double GreenLo  = EnvD("IXRALIN_TEMP_GREEN_LO",  80);
    public static readonly double GreenHi  = EnvD("IXRALIN_TEMP_GREEN_HI",  100);
    public static readonly double YellowLo = EnvD("IXRALIN_TEMP_YELLOW_LO", 70);
    public static readonly double YellowHi = EnvD("IXRALIN_TEMP_YELLOW_HI", 110);

    /// <summary>Snapshot a <see cref="SolidColorBrush"/> as Frozen so cross-
    /// thread bindings don't trip WPF's threading guard.</summary>
    private static Brush Frozen(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes can be read from any thread; an unfrozen one stays tied to the thread
        // that created it.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Runs during type initialization, so Application.Current must already exist and hold this key
    /// as a SolidColorBrush. Otherwise the first use of TempConfig throws.
    /// </summary>
    private static Brush FromToken(string key) =>
        Frozen(((SolidColorBrush)Application.Current.FindResource(key)).Color);

    public static readonly Brush ColdBrush    = Frozen(System.Windows.Media.Color.FromRgb(0x46, 0x8C, 0xDC));
    public static readonly Brush WarmBrush    = Frozen(System.Windows.Media.Color.FromRgb(0xDA, 0xB2, 0x40));
    public static readonly Brush OptimalBrush = FromToken("Success");
    public static readonly Brush HotBrush     = FromToken("Destructive");

    /// <summary>Map a celsius reading to the shared Cold/Warm/Optimal/Hot brush.</summary>
    public static Brush BrushForCelsius(double c)
    {
        // Checks run in order, so the bands hold only while YellowLo <= GreenLo <= GreenHi <=
        // YellowHi; overrides that break this make bands vanish. With defaults, 69.9 is Cold, 80
        // and 100 are Optimal, 110 is Warm and 110.1 is Hot. NaN fails every comparison and falls
        // through to Hot.
        if (c < YellowLo) return ColdBrush;           // below yellow band → too cold to grip
        if (c < GreenLo)  return WarmBrush;           // yellow→green
        if (c <= GreenHi) return OptimalBrush;        // green band
        if (c <= YellowHi) return WarmBrush;          // green→yellow
        return HotBrush;                              // pushing tyres too hard
    }

    // Brake-temp thresholds — different from the tire-temp defaults,
    // since braking carbon runs far hotter.
    //   Cold   < 200
    //   Warm   200-300
    //   Green  300-550  (typical mid-pack)
    //   Warm-hot 550-700  (lap pushing)
    //   Hot    > 700  (qualifying / red zone)
    public static readonly double BrakeColdHi =
        EnvD("IXRALIN_BRAKE_COLD_HI", 200);
    public static readonly double BrakeGreenLo =
        EnvD("IXRALIN_BRAKE_GREEN_LO", 300);
    public static readonly double BrakeGreenHi =
        EnvD("IXRALIN_BRAKE_GREEN_HI", 550);
    public static readonly double BrakeHotLo =
        EnvD("IXRALIN_BRAKE_HOT_LO",  700);

    public static Brush BrushForBrakeCelsius(double c)
    {
        // The same ordering rule applies as for tires: BrakeColdHi <= BrakeGreenLo <= BrakeGreenHi
        // <= BrakeHotLo. Exactly 550 and 700 are still Optimal and Warm.
        if (c < BrakeColdHi) return ColdBrush;        // below 200 → cold/warming
        if (c < BrakeGreenLo) return WarmBrush;       // 200-300 → warming up
        if (c <= BrakeGreenHi) return OptimalBrush;   // 300-550 → green band
        if (c <= BrakeHotLo) return WarmBrush;        // 550-700 → warm/hot
        return HotBrush;                              // > 700 → pushing hard
    }

    /// <summary>Wear-remaining brush (percentage: lower = more worn).
    /// Display thresholds: Optimal &gt;= 60 %, Warm 30-60 %, Hot
    /// &lt; 30 %.</summary>
    public static Brush BrushForWearRemaining(double pct)
    {
        // Exactly 60 is Optimal and exactly 30 is Warm.
        if (pct >= 60) return OptimalBrush;
        if (pct >= 30) return WarmBrush;
        return HotBrush;
    }

    /// <summary>
    /// Unset or unparsable values keep the default. Parsing follows the current culture, so the
    /// decimal separator varies.
    /// </summary>
    private static double EnvD(string key, double dflt) =>
        double.TryParse(Environment.GetEnvironmentVariable(key), out var v) ? v : dflt;
}
