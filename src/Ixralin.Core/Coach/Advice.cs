namespace Ixralin.Core.Coach;

/// <summary>
/// One ranked coaching recommendation derived from comparing a driver's DriverSignature
/// against a reference DriverSignature.
/// </summary>
/// <param name="Area">Short label for the driving aspect under review, such as "Braking",
/// "Throttle" or "Consistency".</param>
/// <param name="Observation">What the comparison showed, in plain language with numbers taken
/// from the signatures.</param>
/// <param name="Recommendation">What to adopt and why.</param>
/// <param name="Basis">The statistic this recommendation is grounded in.</param>
/// <param name="Confidence">How well grounded the recommendation is, from 0 to 1.</param>
public sealed record Advice(
    string Area,
    string Observation,
    string Recommendation,
    string Basis,
    double Confidence);
