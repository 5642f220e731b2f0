using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixralin.Overlay.Services;

/// <summary>
/// The overlay's local config file: %AppData%\ixralin\config.json. Holds the display
/// units choice, per-panel visibility, and the position/size of the hub window.
/// Missing file or bad JSON resolves to defaults. Load/Save only - the caller
/// decides when to persist.
/// </summary>
internal sealed class AppConfig
{
    [JsonPropertyName("units")]
    public string Units { get; set; } = "metric";

    [JsonPropertyName("show_strip")]
    public bool ShowStrip { get; set; } = true;

    [JsonPropertyName("show_tire_grid")]
    public bool ShowTireGrid { get; set; } = true;

    [JsonPropertyName("show_lap_chart")]
    public bool ShowLapChart { get; set; } = true;

    [JsonPropertyName("imported_paths")]
    public List<string> ImportedPaths { get; set; } = new();

    [JsonPropertyName("coached_paths")]
    public List<string> CoachedPaths { get; set; } = new();

    /// <summary>sessions already graded by the results-complete trigger - never re-graded on restart.</summary>
    [JsonPropertyName("results_processed")]
    public List<string> ResultsProcessed { get; set; } = new();

    /// <summary>setup file last applied per car+track context (key "car|track") - pre-selects the browser.</summary>
    [JsonPropertyName("setup_names")]
    public Dictionary<string, string> SetupNames { get; set; } = new();

    /// <summary>race-vs-quali overrides: session file -> "race" | "quali".</summary>
    [JsonPropertyName("race_group_overrides")]
    public Dictionary<string, string> RaceGroupOverrides { get; set; } = new();

    [JsonPropertyName("telemetry_folder")]
    public string? TelemetryFolder { get; set; }

    [JsonPropertyName("sessions_list_width")]
    public double? SessionsListWidth { get; set; }

    [JsonPropertyName("install_id")]
    public Guid? InstallId { get; set; }

    [JsonPropertyName("rig_token")]
    public Guid? RigToken { get; set; }

    [JsonPropertyName("rig_name")]
    public string? RigName { get; set; }

    [JsonPropertyName("setup_done")]
    public bool SetupDone { get; set; }

    [JsonPropertyName("team_upload_team_id")]
    public Guid? TeamUploadTeamId { get; set; }

    /// <summary>whether sessions are uploaded to the team.</summary>
    [JsonPropertyName("team_upload_enabled")]
    public bool TeamUploadEnabled { get; set; } = true;

    /// <summary>
    /// Optional Supabase project this install points at instead of the built-in
    /// one. Nulls = use the built-in constants.
    /// </summary>
    [JsonPropertyName("supabase_url")]
    public string? SupabaseUrl { get; set; }

    [JsonPropertyName("supabase_anon_key")]
    public string? SupabaseAnonKey { get; set; }

    [JsonPropertyName("mirror_folder")]
    public string? MirrorFolder { get; set; }

    /// <summary>
    /// One-shot flag: set once the results reprocess has covered
    /// the v2 schema, so startup doesn't rescan every restart.
    /// </summary>
    [JsonPropertyName("results_reprocessed_v2")]
    public bool ResultsReprocessedV2 { get; set; }

    /// <summary>
    /// A null position means none has been saved yet.
    /// </summary>
    [JsonPropertyName("strip_pos_x")]
    public double? StripPosX { get; set; }

    [JsonPropertyName("strip_pos_y")]
    public double? StripPosY { get; set; }

    [JsonPropertyName("tire_grid_pos_x")]
    public double? TireGridPosX { get; set; }

    [JsonPropertyName("tire_grid_pos_y")]
    public double? TireGridPosY { get; set; }

    [JsonPropertyName("lap_chart_pos_x")]
    public double? LapChartPosX { get; set; }

    [JsonPropertyName("lap_chart_pos_y")]
    public double? LapChartPosY { get; set; }

    [JsonPropertyName("nav_collapsed")]
    public bool NavCollapsed { get; set; }

    [JsonPropertyName("hub_width")]
    public double? HubWidth { get; set; }

    [JsonPropertyName("hub_height")]
    public double? HubHeight { get; set; }

    [JsonPropertyName("hub_left")]
    public double? HubLeft { get; set; }

    [JsonPropertyName("hub_top")]
    public double? HubTop { get; set; }

    /// <summary>label for this rig: the configured name, else IXRALIN_RIG_NAME, else the machine name.</summary>
    public string ResolvedRigName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(RigName)) return RigName!;
            // Uses the environment variable when set, otherwise the machine name.
            return Environment.GetEnvironmentVariable("IXRALIN_RIG_NAME") ?? Environment.MachineName;
        }
    }

    /// <summary>Full path to the config file. Built on demand from SpecialFolder.ApplicationData.</summary>
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ixralin", "config.json");

    /// <summary>
    /// Reads the config file. Missing file or unparseable JSON yields defaults.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            // A missing file returns defaults without writing anything.
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                // A JSON "null" body deserializes to null and also falls back to defaults.
                var loaded = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                // paths that no longer exist would silently skip at startup - drop them now
                loaded.ImportedPaths.RemoveAll(p => !File.Exists(p));
                loaded.CoachedPaths.RemoveAll(p => !File.Exists(p));
                loaded.ResultsProcessed.RemoveAll(p => !File.Exists(p));
                return loaded;
            }
        }
        catch (Exception e) { CrashLog.Write("AppConfig.Load failed: " + e.Message); }
        // After a read or parse failure the bad file stays on disk until a Save replaces it.
        return new AppConfig();
    }

    /// <summary>
    /// Writes the config file, creating its folder as needed. Failures are
    /// swallowed - losing a window-position save is acceptable.
    /// </summary>
    public void Save()
    {
        try
        {
            // The lock is static, so it covers every instance, but only within this process.
            lock (SaveLock)
            {
                var dir = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                // write to tmp then move-over so a concurrent or repeated save can't leave a half-written config
                var tmpPath = ConfigPath + ".tmp";
                // The temp file sits next to the config, so the move stays on the same volume and
                // replaces the file in one step.
                File.WriteAllText(tmpPath, json);
                File.Move(tmpPath, ConfigPath, overwrite: true);
            }
        }
        catch (Exception e) { CrashLog.Write("AppConfig.Save failed (" + ConfigPath + "): " + e.Message); }
    }

    // serializes concurrent config writes - Save is called from any UI handler and the upload chain
    private static readonly object SaveLock = new();
}
