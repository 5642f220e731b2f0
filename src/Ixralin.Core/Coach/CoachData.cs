using System.Text.Json.Serialization;

namespace Ixralin.Core.Coach;

/// <summary>
/// Per-session inputs for the coaching engine: session identity plus the
/// scalar measures. Every measure is nullable, so a session with missing
/// data comes through as a partially-filled record.
/// </summary>
public sealed record CoachSessionData(
    string SessionFile,
    string Car,
    string Track,
    string SessionType,
    DateTimeOffset? When,
    double? BestLapS,
    double? CleanMeanS,
    double? ConsistencySdS,
    int? InvalidatedLaps,
    double? PeakLatG,
    double? TrailBrakePct,
    double? SteerBusyness);

/// <summary>One metric, this session vs. personal-bests cohort.</summary>
public sealed record MetricComparison(
    string Key, string Label, double Value, string ValueDisplay,
    int CohortN, double? CohortBest, double? CohortMedian,
    int? RankAsc, int RankOf, Verdict Verdict, string Narrative);

/// <summary>
/// Record equality compares these lists by reference, so two comparisons holding equal contents in
/// separate lists are not equal.
/// </summary>
public sealed record SessionComparison(
    List<MetricComparison> Metrics,
    List<string> Highlights,
    string CohortSummary);
