/*
 * Data shapes for team features: teams and members, rig pairing, upload tickets, shared files,
 * stints, events and race results. TeamFilePayload is the outgoing summary for a team upload and
 * uses JsonPropertyName for snake_case keys. Most row types declare snake_case property names
 * directly, so their names are the JSON keys. PairRigResult and RaceResultsPayload use PascalCase
 * names with no attributes.
 */
using System.Text.Json.Serialization;

namespace Ixralin.Overlay.Services;

/// <summary>
/// role and joined_at sit on the team row itself, next to the team's own created_at and updated_at.
/// </summary>
internal sealed class TeamRow
{
    public Guid id { get; set; }
    public string? name { get; set; }
    public string? invite_code { get; set; }
    public Guid? owner_rig_token { get; set; }
    public string? discord_guild_id { get; set; }
    public string? discord_channel_id { get; set; }
    public string? role { get; set; }
    public DateTimeOffset? joined_at { get; set; }
    public DateTimeOffset? created_at { get; set; }
    public DateTimeOffset? updated_at { get; set; }
}

internal sealed class TeamMemberRow
{
    public Guid? rig_token { get; set; }
    public string? display_name { get; set; }
    public string? discord_user_id { get; set; }
    public string? role { get; set; }
    public DateTimeOffset? joined_at { get; set; }
}

/// <summary>
/// Holds the paired team and member, or an Error string; every field is nullable.
/// </summary>
internal sealed class PairRigResult
{
    public TeamRow? Team { get; set; }
    public TeamMemberRow? Member { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// signed_url, token and path are all nullable.
/// </summary>
internal sealed class UploadTicket
{
    public string? signed_url { get; set; }
    public string? token { get; set; }
    public string? path { get; set; }
}

/// <summary>
/// BuildTeamPayload fills this from ImportedFile. It carries no driver name, local path or
/// invalidated count.
/// </summary>
internal sealed class TeamFilePayload
{
    [JsonPropertyName("file_name")]        public string FileName { get; set; } = "";
    [JsonPropertyName("track")]            public string? Track { get; set; }
    [JsonPropertyName("session_type")]     public string? SessionType { get; set; }
    [JsonPropertyName("recording_time_utc")] public DateTime? RecordingTimeUtc { get; set; }
    [JsonPropertyName("car")]              public string? Car { get; set; }
    [JsonPropertyName("car_class")]        public string? CarClass { get; set; }
    [JsonPropertyName("track_layout")]     public string? TrackLayout { get; set; }
    [JsonPropertyName("weather")]          public string? Weather { get; set; }
    [JsonPropertyName("lap_count")]        public int LapCount { get; set; }
    [JsonPropertyName("best_lap_s")]       public float? BestLapS { get; set; }
    [JsonPropertyName("file_size_bytes")]  public long FileSizeBytes { get; set; }
}

/// <summary>
/// Every field except id and team_id is nullable, including download_url and storage_path.
/// </summary>
internal sealed class TeamFileRow
{
    public Guid id { get; set; }
    public Guid team_id { get; set; }
    public Guid? race_id { get; set; }
    public Guid? rig_token { get; set; }
    public string? driver_name { get; set; }
    public string? car { get; set; }
    public string? track { get; set; }
    public string? session_type { get; set; }
    public DateTimeOffset? recording_time_utc { get; set; }
    public string? file_name { get; set; }
    public long? file_size_bytes { get; set; }
    public int? lap_count { get; set; }
    public float? best_lap_s { get; set; }
    public string? storage_path { get; set; }
    public string? download_url { get; set; }
    public DateTimeOffset? uploaded_at { get; set; }
}

/// <summary>
/// slot_starts_at and the numeric fields are non-nullable, so each must be present or takes its
/// default.
/// </summary>
internal sealed class MyStintRow
{
    public string? race_name { get; set; }
    public string? team_name { get; set; }
    public DateTimeOffset slot_starts_at { get; set; }
    public int duration_min { get; set; }
    public int hour_idx { get; set; }
    public int stint_minutes { get; set; }
    public string? status { get; set; }
}

/// <summary>
/// One event from list_events; week-precision events carry window_start instead of slot times.
/// </summary>
internal sealed class EventRow
{
    public Guid id { get; set; }
    public string? circuit { get; set; }
    public string? lmu_track { get; set; }
    public string? event_kind { get; set; }
    public string? series { get; set; }
    public string? race_type { get; set; }
    public string? date_precision { get; set; }
    public DateTimeOffset? window_start { get; set; }
    /// <summary>
    /// Starts empty, so a week-precision event without slots has an empty list rather than null.
    /// </summary>
    public List<EventSlotRow> slots { get; set; } = new();
}

internal sealed class EventSlotRow
{
    public Guid id { get; set; }
    public Guid event_id { get; set; }
    public DateTimeOffset starts_at { get; set; }
    public string? label { get; set; }
}

/// <summary>
/// Payload and OurDrivers are typed object, so System.Text.Json writes each one using the shape of
/// its runtime value.
/// </summary>
internal sealed class RaceResultsPayload
{
    public string  FileName        { get; set; } = "";
    public string? SessionType     { get; set; }
    public string? Track           { get; set; }
    public string? Car             { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public object? Payload          { get; set; }
    public object? OurDrivers      { get; set; }
}

/// <summary>
/// race_id, file_count and driver_count are non-nullable. The track, session type and start time
/// may be null.
/// </summary>
internal sealed class TeamRaceRow
{
    public Guid    race_id       { get; set; }
    public string? track         { get; set; }
    public string? session_type  { get; set; }
    public DateTimeOffset? started_at { get; set; }
    public int     file_count    { get; set; }
    public int     driver_count  { get; set; }
}
