namespace Ixralin.Overlay.Services;

/// <summary>
/// Metric (km/h, C) vs Imperial (mph, F) display for the overlay + history
/// charts. Backed by AppConfig.Units. Values are kept in metric and converted
/// at DISPLAY time only.
/// </summary>
internal static class Units
{
    public static bool Imperial { get; set; }

    public static void Load(AppConfig cfg)
    {
        Imperial = string.Equals(cfg.Units, "imperial", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts km/h to mph for display only; 100 km/h shows as about 62.1 mph. Metric values are
    /// never overwritten.
    /// </summary>
    public static double Speed(double kmh) => Imperial ? kmh * 0.621371 : kmh;
    public static string SpeedUnit => Imperial ? "mph" : "km/h";
    /// <summary>
    /// 100 C shows as 212 F and 0 C as 32 F.
    /// </summary>
    public static double Temp(double celsius) => Imperial ? celsius * 9.0 / 5.0 + 32.0 : celsius;
    public static string TempUnit => Imperial ? "F" : "C";
    // Pressure is sampled in kPa and always shown in psi.
    public static double Pressure(double kPa) => kPa * 0.1450377;
    public static string PressureUnit => "psi";
}
