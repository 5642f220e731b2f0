namespace Ixralin.Core.Ingest;

/// <summary>
/// UI-side lap shape — what the Lap detail/Lap compare pages render.
/// Crossing-loader returns <see cref="ComputedLap"/>; this is the same row
/// enriched with the per-lap channel aggregations the UI prints today.
/// </summary>
public sealed record LapDisplay(
    int    LapNumber,
    double StartedAtSeconds,
    double EndedAtSeconds,
    float  DurationSeconds,
    bool   Invalid);

/// <summary>
/// Per-lap channel aggregations the Lap detail page derives ad-hoc from
/// the LapSamples table. Materialized for the derivation pipeline so the
/// historical analyzers (Driving lines, Corners) can read them without
/// re-running SQL per session.
/// </summary>
public sealed record LapChannelStats(
    float? WotPct,
    float? BrakePct,
    float? VminKmh);
