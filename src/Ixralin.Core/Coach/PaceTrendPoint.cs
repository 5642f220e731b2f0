namespace Ixralin.Core.Coach;

/// <summary>
/// One point on the <c>/pace-trend</c> 5-session max-line chart.
/// </summary>
public sealed record PaceTrendPoint(
    string         SessionFile,
    DateTimeOffset When,
    double         BestLapS,
    bool           IsTarget);

/// <summary>
/// Ordered series of pace-trend points plus the target's
/// 0-based index for UI emphasis. -1 when the target wasn't in the
/// series.
/// </summary>
public sealed record PaceTrendSeries(
    IReadOnlyList<PaceTrendPoint> Points,
    int                            TargetIndex);

/// <summary>
/// One bar in the <c>/consistency-quality</c> cohort signature
/// chart. Each bar renders the target's own value next to a cohort's
/// median, plus the cohort size so the UI can suppress bars with too-small
/// samples.
/// </summary>
/// <param name="Key">Stable identifier (e.g. <c>corner_avg_s</c>, <c>corner_worst_s</c>, <c>steer_pl</c>).</param>
/// <param name="Label">Human-readable axis label ("avg corner time", "worst corner time", "steering path").</param>
/// <param name="Value">Target session's value (seconds for corners, ratio for steering).</param>
/// <param name="ValueDisplay">Pre-formatted display string ("81.10s", "1.62"). The view uses this verbatim.</param>
/// <param name="CohortMedian">Cohort median of the same metric.</param>
/// <param name="MedianDisplay">Pre-formatted median display string.</param>
/// <param name="PctOfMedian">Target value as a percent of the cohort median. Drives bar length.</param>
/// <param name="CohortN">Sample size for the cohort. UI suppresses the bar when this is below the rule-of-thumb threshold.</param>
public sealed record SignatureBar(
    string Key,
    string Label,
    double Value,
    string ValueDisplay,
    double CohortMedian,
    string MedianDisplay,
    double PctOfMedian,
    int    CohortN);
