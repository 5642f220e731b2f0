using System.IO;
using System.Text.Json;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Reports the minimum-percentage settings in LMU's player.json (UserData/player beside the
/// telemetry folder) through RemoteLog. No file, no report; never throws.
/// </summary>
internal static class SettingsScan
{
    public static void Run()
    {
        try
        {
            var telemetry = AppConfig.Load().TelemetryFolder;
            if (string.IsNullOrWhiteSpace(telemetry)) telemetry = LmuTelemetryLocator.Resolve();
            if (string.IsNullOrWhiteSpace(telemetry)) return;
            var path = Path.Combine(LmuTelemetryLocator.PlayerFolder(telemetry), "player.json");
            if (!File.Exists(path)) return;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var found = new Dictionary<string, double>();
            Collect(doc.RootElement, "", found);
            if (found.Count > 0) RemoteLog.Info("settings-scan", "player.json min % settings", found);
        }
        catch (Exception ex) { CrashLog.Write("SettingsScan failed: " + ex.Message); }
    }

    /// <summary>Numeric entries whose name holds both "min" and "%", keyed by their section path.</summary>
    private static void Collect(JsonElement e, string section, Dictionary<string, double> found)
    {
        if (e.ValueKind != JsonValueKind.Object) return;
        foreach (var p in e.EnumerateObject())
        {
            var key = section.Length == 0 ? p.Name : section + "/" + p.Name;
            if (p.Value.ValueKind == JsonValueKind.Object) Collect(p.Value, key, found);
            else if (p.Value.ValueKind == JsonValueKind.Number && p.Name.Contains('%')
                     && p.Name.Contains("min", StringComparison.OrdinalIgnoreCase))
                found[key] = p.Value.GetDouble();
        }
    }
}
