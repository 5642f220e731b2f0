namespace Ixralin.Core.Coach;

/// <summary>
/// Quantified description of how a driver behaves on one telemetry metric, aggregated over the
/// representative portion of a session.
/// </summary>
/// <param name="Mean">Arithmetic mean of the metric.</param>
/// <param name="CvPct">Coefficient of variation of per-lap means, as a percentage.
/// Low values mean a repeatable habit; high values mean the averages spread widely.</param>
public sealed record MetricFingerprint(double Mean, double CvPct);

/// <summary>
/// Personal driving signature derived from a session. Each metric field holds a mean and a
/// coefficient of variation (CV); the scalar fields describe lap-time performance and consistency.
/// </summary>
/// <param name="BrakeOnsetSlope">Brake input ramp rate. Mean is the average ramp; CV measures
/// lap-to-lap consistency of that ramp.</param>
/// <param name="ThrottleAppSlope">Throttle application ramp rate.</param>
/// <param name="SteerBusyness">Steering busyness. Mean is the average level; CV is lap-to-lap
/// spread.</param>
/// <param name="TrailBrakePct">Percentage of representative metres where brake and throttle
/// inputs overlap.</param>
/// <param name="PeakLatG">Per-lap peak lateral g. Mean is the driver's typical best; CV measures
/// how repeatably that ceiling is reached.</param>
/// <param name="BrakePeak">Per-lap peak brake input. Mean shows how hard the driver typically
/// brakes; CV shows how the braking depth varies between laps.</param>
/// <param name="BestLapS">Fastest single lap, in seconds. Lower is faster.</param>
/// <param name="CleanMeanS">Mean lap time of the representative laps, in seconds.</param>
/// <param name="ConsistencySdS">Standard deviation of the representative lap times, in seconds.
/// Lower is more repeatable.</param>
/// <param name="RepLaps">Number of representative laps.</param>
/// <param name="InvalidatedLaps">Number of laps dropped as invalid.</param>
public sealed record DriverSignature(
    MetricFingerprint BrakeOnsetSlope,
    MetricFingerprint ThrottleAppSlope,
    MetricFingerprint SteerBusyness,
    MetricFingerprint TrailBrakePct,
    MetricFingerprint PeakLatG,
    MetricFingerprint BrakePeak,
    double BestLapS,
    double CleanMeanS,
    double ConsistencySdS,
    int RepLaps,
    int InvalidatedLaps);
