/*
 * Data shapes for session data exchanged as JSON. ImportedFilePayload is the outgoing summary: its
 * PascalCase properties are mapped to snake_case keys by JsonPropertyName. The row types declare
 * their properties already in snake_case and have no attributes, so each property name is also its
 * JSON key. Most row fields are nullable, so a missing or null key deserialises without error.
 */
using System.Text.Json.Serialization;

namespace Ixralin.Overlay.Services;

/// <summary>
/// TryIngest fills this by copying every ImportedFile property one to one.
/// </summary>
internal sealed class ImportedFilePayload
{
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("file_path")]
    public string FilePath { get; set; } = "";

    [JsonPropertyName("file_size_bytes")]
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Parsed with AssumeUniversal and AdjustToUniversal, so when present it has Utc kind.
    /// </summary>
    [JsonPropertyName("recording_time_utc")]
    public DateTime? RecordingTimeUtc { get; set; }

    [JsonPropertyName("driver_name")]
    public string? DriverName { get; set; }

    [JsonPropertyName("car")]
    public string? Car { get; set; }

    [JsonPropertyName("car_class")]
    public string? CarClass { get; set; }

    [JsonPropertyName("track")]
    public string? Track { get; set; }

    [JsonPropertyName("track_layout")]
    public string? TrackLayout { get; set; }

    [JsonPropertyName("weather")]
    public string? Weather { get; set; }

    [JsonPropertyName("session_type")]
    public string? SessionType { get; set; }

    /// <summary>
    /// Counts every non-null lap time, zero-valued ones included.
    /// </summary>
    [JsonPropertyName("lap_count")]
    public int LapCount { get; set; }

    /// <summary>
    /// Null when the file has no lap times. It can be 0 when every lap is zero or no lap exceeds 60
    /// s.
    /// </summary>
    [JsonPropertyName("best_lap_s")]
    public float? BestLapS { get; set; }

    /// <summary>
    /// Laps whose recorded time is exactly 0.0.
    /// </summary>
    [JsonPropertyName("invalidated_count")]
    public int InvalidatedCount { get; set; }
}

internal sealed class SessionRow
{
    public Guid id { get; set; }
    public string? rig { get; set; }
    public DateTimeOffset started_at { get; set; }
    public DateTimeOffset? ended_at { get; set; }
    public int? struct_size { get; set; }
    public string? car { get; set; }
    public string? track { get; set; }
    public string? duckdb_path { get; set; }
}

/// <summary>
/// Holds the imported-file fields plus id, rig, matched_session_id and analyzed_at. Unlike the
/// payload, its counts are nullable.
/// </summary>
internal sealed class ImportedFileRow
{
    public Guid id { get; set; }
    public string? rig { get; set; }
    public Guid? matched_session_id { get; set; }
    public string? file_name { get; set; }
    public string? file_path { get; set; }
    public DateTimeOffset? recording_time_utc { get; set; }
    public string? driver_name { get; set; }
    public string? car { get; set; }
    public string? car_class { get; set; }
    public string? track { get; set; }
    public string? track_layout { get; set; }
    public string? weather { get; set; }
    public string? session_type { get; set; }
    public int? lap_count { get; set; }
    public float? best_lap_s { get; set; }
    public int? invalidated_count { get; set; }
    public DateTimeOffset analyzed_at { get; set; }
}

/// <summary>
/// One lap with its time, an invalidation flag and nullable percentage and speed figures.
/// </summary>
internal sealed class LapRow
{
    public int lap_num { get; set; }
    public float? lap_time_s { get; set; }
    public bool lap_invalidated { get; set; }
    public float? wot_pct { get; set; }
    public float? brake_pct { get; set; }
    public float? vmin_kmh { get; set; }
    public float? vmax_kmh { get; set; }
    public float? vavg_kmh { get; set; }
}

/// <summary>
/// Signature and both advice lists are nullable, so callers check them before use.
/// </summary>
internal sealed class CoachRow
{
    public string? track { get; set; }
    public string? car { get; set; }
    public string? session_type { get; set; }
    public string? session_file { get; set; }
    public DateTimeOffset? recording_time_utc { get; set; }
    public int? start_position { get; set; }
    public int? finish_position { get; set; }
    public CoachSignature? signature { get; set; }
    public List<CoachAdvice>? tune_advice { get; set; }
    public List<CoachAdvice>? driver_advice { get; set; }
    public string? narrative { get; set; }
    public string? status { get; set; }
}

/// <summary>
/// Each _cv field belongs with the metric of the same base name; for example, brake_peak_cv belongs
/// with brake_peak.
/// </summary>
internal sealed class CoachSignature
{
    public float? best_lap_s { get; set; }
    public float? clean_mean_s { get; set; }
    public float? consistency_sd_s { get; set; }
    public int? rep_laps { get; set; }
    public int? invalidated_laps { get; set; }
    public float? brake_onset_slope { get; set; }
    public float? throttle_app_slope { get; set; }
    public float? steer_busyness { get; set; }
    public float? trail_brake_pct { get; set; }
    public float? peak_lat_g { get; set; }
    public float? brake_peak { get; set; }
    public float? brake_onset_slope_cv { get; set; }
    public float? throttle_app_slope_cv { get; set; }
    public float? steer_busyness_cv { get; set; }
    public float? trail_brake_pct_cv { get; set; }
    public float? peak_lat_g_cv { get; set; }
    public float? brake_peak_cv { get; set; }
}

/// <summary>
/// per_track and per_car start as empty lists, so a response that omits them leaves empty lists
/// rather than null.
/// </summary>
internal sealed class StatsRow
{
    public int sessions_total { get; set; }
    public double hours_total { get; set; }
    public int laps_total { get; set; }
    public int laps_valid { get; set; }
    public int distinct_tracks { get; set; }
    public int distinct_cars { get; set; }
    public int coached_total { get; set; }
    public DateTimeOffset? first_session_at { get; set; }
    public List<StatsTrackRow> per_track { get; set; } = new();
    public List<StatsCarRow> per_car { get; set; } = new();
}

internal sealed class StatsTrackRow
{
    public string? track { get; set; }
    public int sessions { get; set; }
    public int laps { get; set; }
}

internal sealed class StatsCarRow
{
    public string? car { get; set; }
    public int sessions { get; set; }
    public int laps { get; set; }
}

internal sealed class CoachAdvice
{
    public string? area { get; set; }
    public string? observation { get; set; }
    public string? recommendation { get; set; }
    public string? basis { get; set; }
}
