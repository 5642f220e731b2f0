namespace Ixralin.Core.Telemetry;

/// <summary>
/// A completed lap: its number, the time of the "Lap" marker that closed it, and its "Lap Time".
/// The lap started at EndedAtSeconds - DurationSeconds.
/// </summary>
public sealed record LapTime(int LapNumber, double EndedAtSeconds, double DurationSeconds);
