/*
 * Immutable positional records holding per-stint rows, per-driver summaries and a combined team
 * race report, with no logic or validation of their values.
 */
namespace Ixralin.Core.Coach;

public sealed record StintRow(
    int Order, string Driver, string Car, DateTime RecordingTimeUtc,
    double DurationMin, int Laps,
    double BestLapS, double CleanMeanS, double ConsistencySd,
    double FlWearPctPerMin, double FlTempAvgC, double FuelUsedL);

public sealed record DriverProfile(
    string Driver,
    double BestLapS, double CleanMeanS, double ConsistencySd,
    double FlWearPctPerMin, double FlTempAvgC, string Style);

/// <summary>
/// Record equality compares the Stints and Drivers lists by reference, not by their contents.
/// </summary>
public sealed record TeamRaceReport(
    string Track, string Car, string SessionType,
    int StintCount,
    IReadOnlyList<StintRow> Stints,
    IReadOnlyList<DriverProfile> Drivers,
    bool ChainSeamless, string ChainNote,
    bool SetupDivergence, string SetupNote);
