using Ixralin.Core.Tune;

namespace Ixralin.Core.Coach;

/// <summary>
/// Deterministic tyre-centric signals a coach can speak about. Kept as a
/// small typed payload so the coach's context stays compact.
/// </summary>
/// <param name="CrownHigh">true when the last session's mean tire-temp crown spread was HIGH.</param>
/// <param name="CrownSpreadAvgC">That mean crown spread in C; 0.0 when unknown.</param>
/// <param name="FrontWearBiasPct">Positive = front tyres wore hardest; negative = rear; 0 when unknown.</param>
/// <param name="LimitingCorner">The limiting corner; null when unknown.</param>
/// <param name="CornerPressures">Per-corner measured cold/hot pressures; null/empty when unknown.</param>
/// <param name="BrakeBiasClick">Current brake-bias setting.</param>
/// <param name="BrakeBiasMin">Lowest brake-bias setting.</param>
/// <param name="BrakeBiasMax">Highest brake-bias setting.</param>
/// <param name="FrontArbClick">Current front anti-roll-bar setting.</param>
/// <param name="FrontArbMin">Lowest front anti-roll-bar setting.</param>
/// <param name="FrontArbMax">Highest front anti-roll-bar setting.</param>
/// <param name="RearArbClick">Current rear anti-roll-bar setting.</param>
/// <param name="RearArbMin">Lowest rear anti-roll-bar setting.</param>
/// <param name="RearArbMax">Highest rear anti-roll-bar setting.</param>
/// <param name="RearWingClick">Current rear-wing setting.</param>
/// <param name="RearWingMin">Lowest rear-wing setting.</param>
/// <param name="RearWingMax">Highest rear-wing setting.</param>
public sealed record TuneSignals(
    bool CrownHigh,
    double CrownSpreadAvgC,
    double FrontWearBiasPct,
    string? LimitingCorner,
    IReadOnlyList<CornerPressure>? CornerPressures,
    int BrakeBiasClick,
    int BrakeBiasMin,
    int BrakeBiasMax,
    int FrontArbClick,
    int FrontArbMin,
    int FrontArbMax,
    int RearArbClick,
    int RearArbMin,
    int RearArbMax,
    int RearWingClick,
    int RearWingMin,
    int RearWingMax);
