namespace Ixralin.Core.Telemetry;

/// <summary>
/// Session metadata read from the session file's metadata table.
/// Contains driver info, car details, track info, and session conditions.
/// </summary>
/// <param name="DriverName">Driver's in-game name.</param>
/// <param name="CarName">Name of the car being driven.</param>
/// <param name="CarClass">Car class (e.g., "GT3", "Formula 1600").</param>
/// <param name="TrackName">Track name.</param>
/// <param name="TrackLayout">Track configuration/layout name.</param>
/// <param name="SessionType">Session type (e.g., "Practice", "Qualifying", "Race").</param>
/// <param name="WeatherConditions">Weather conditions during session.</param>
/// <param name="RecordingTime">When the recording was made (real-world time).</param>
/// <param name="SessionTime">Time within the session when recording occurred (e.g., "45.2s").</param>
/// <param name="SteamId">Steam ID of the driver, or "0" if not available.</param>
/// <param name="SchemaVersion">Version of the telemetry file schema.</param>
/// <param name="CarSetupJson">Raw JSON string of the full sim setup object.
/// Use this to display or search specific setup parameters without expanding
/// the database schema. Empty string if setup data is not available.</param>
public sealed record SessionMetadata(
    string DriverName,
    string CarName,
    string CarClass,
    string TrackName,
    string TrackLayout,
    string SessionType,
    string WeatherConditions,
    string RecordingTime,
    string SessionTime,
    string SteamId,
    int SchemaVersion,
    string CarSetupJson
)
{
    /// <summary>
    /// Empty session metadata instance: string fields are empty, except SteamId which is "0",
    /// and SchemaVersion is 0.
    /// </summary>
    public static SessionMetadata Empty { get; } = new(
        DriverName: "",
        CarName: "",
        CarClass: "",
        TrackName: "",
        TrackLayout: "",
        SessionType: "",
        WeatherConditions: "",
        RecordingTime: "",
        SessionTime: "",
        SteamId: "0",
        SchemaVersion: 0,
        CarSetupJson: ""
    );
}
