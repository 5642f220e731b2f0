namespace Ixralin.Core.Coach;

/// <summary>
/// Complete coaching readout for one session: where the session sits (driver /
/// car / track identity plus <see cref="Signature"/>) and the two punch
/// lists — <see cref="TuneAdvice"/> (setup-addressable) and
/// <see cref="DriverAdvice"/> (driver-addressable).
/// </summary>
public sealed record CoachingResult(
    string DriverName,
    string CarName,
    string TrackName,
    string SessionType,
    DriverSignature Signature,
    IReadOnlyList<Advice> TuneAdvice,
    IReadOnlyList<Advice> DriverAdvice);
