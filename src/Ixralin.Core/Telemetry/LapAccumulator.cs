/*
 * Folds a stream of telemetry samples into per-lap statistics and produces them as a LapSummary. A
 * caller feeds each sample through Add, asks for a Snapshot at the lap's end, then calls Reset
 * before the next lap, since Snapshot reads the totals without clearing them. Throttle, brake and
 * speed figures are averaged over every sample. Tire and brake temperatures keep running sums or
 * peaks per wheel, and fuel keeps only the first and last readings.
 */
using System;
using Ixralin.Core.LmuSharedMemory.Structs;

namespace Ixralin.Core.Telemetry;

/// <summary>
/// Names in the JSON attributes give the serialized keys; the nullable fields stay null when no
/// usable sample fed them.
/// </summary>
public sealed class LapSummary {
    [System.Text.Json.Serialization.JsonPropertyName("session_id")] public Guid SessionId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lap_num")] public int LapNum { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lap_time_s")] public float LapTimeS { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lap_invalidated")] public bool LapInvalidated { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("wot_pct")] public float WotPct { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("brake_pct")] public float BrakePct { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("avg_throttle")] public float AvgThrottle { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("avg_brake")] public float AvgBrake { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("vmin_kmh")] public float VminKmh { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("vmax_kmh")] public float VmaxKmh { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("vavg_kmh")] public float VavgKmh { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_fl_avg")] public float? TireTempFlAvg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_fr_avg")] public float? TireTempFrAvg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_rl_avg")] public float? TireTempRlAvg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_rr_avg")] public float? TireTempRrAvg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_fl_peak")] public float? TireTempFlPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_fr_peak")] public float? TireTempFrPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_rl_peak")] public float? TireTempRlPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tire_temp_rr_peak")] public float? TireTempRrPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("brake_temp_fl_peak")] public float? BrakeTempFlPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("brake_temp_fr_peak")] public float? BrakeTempFrPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("brake_temp_rl_peak")] public float? BrakeTempRlPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("brake_temp_rr_peak")] public float? BrakeTempRrPeak { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("fuel_l_start")] public float? FuelLStart { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("fuel_l_end")] public float? FuelLEnd { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("fuel_l_used")] public float? FuelLUsed { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("samples")] public int Samples { get; set; }
}

/// <summary>
/// Not synchronized, so Add, Snapshot and Reset must not run at the same time from different
/// threads.
/// </summary>
public sealed class LapAccumulator {
    private int _n;
    private double _throttleSum, _brakeSum, _wotCount, _brakingCount;
    private readonly double[] _tireSum = new double[4];
    /// <summary>
    /// _vmin starts at double.MaxValue so the first sample always replaces it; Snapshot reports 0
    /// if it never does.
    /// </summary>
    private double _vmin = double.MaxValue, _vmax, _vsum;
    /// <summary>
    /// double.MinValue marks a wheel with no reading yet; Snapshot maps it to null.
    /// </summary>
    private readonly double[] _tirePeak = {double.MinValue, double.MinValue, double.MinValue, double.MinValue};
    private readonly double[] _brakePeak = {double.MinValue, double.MinValue, double.MinValue, double.MinValue};
    private double? _fuelStart, _fuelEnd;

    public int Samples => _n;

    /// <summary>
    /// Puts every total back to its starting sentinel, so the next lap is counted from scratch.
    /// </summary>
    public void Reset() {
        _n = 0;
        _throttleSum = _brakeSum = _wotCount = _brakingCount = 0;
        _vmin = double.MaxValue; _vmax = 0; _vsum = 0;
        for (int i = 0; i < 4; i++) { _tireSum[i] = 0; _tirePeak[i] = double.MinValue; _brakePeak[i] = double.MinValue; }
        _fuelStart = _fuelEnd = null;
    }

    public void Add(in TelemInfoV01 vt) {
        _n++;
        _throttleSum += vt.FilteredThrottle;
        _brakeSum    += vt.FilteredBrake;
        // Throttle counts as wide open from 0.99 upward, while any brake above zero counts as
        // braking.
        if (vt.FilteredThrottle >= 0.99) _wotCount++;
        if (vt.FilteredBrake    > 0.0)   _brakingCount++;

        // Speed is the length of the local velocity vector times 3.6; a velocity of (3, 4, 0)
        // gives 5, reported as 18 km/h.
        double kmh = Math.Sqrt(vt.LocalVel.X * vt.LocalVel.X + vt.LocalVel.Y * vt.LocalVel.Y + vt.LocalVel.Z * vt.LocalVel.Z) * 3.6;
        if (kmh < _vmin) _vmin = kmh;
        if (kmh > _vmax) _vmax = kmh;
        _vsum += kmh;

        // Only the first sample sets the start fuel, while every sample overwrites the end fuel.
        if (_fuelStart is null) _fuelStart = vt.Fuel;
        _fuelEnd = vt.Fuel;

        var wheels = vt.Wheels;
        // Wheel data is used only when exactly four wheels are present, indexed front-left,
        // front-right, rear-left, rear-right as Snapshot maps them.
        if (wheels is { Length: 4 }) {
            for (int i = 0; i < 4; i++) {
                var w = vt.Wheels[i];
                // The second entry of the inner layer temperatures is taken only when at least
                // three entries exist; it is converted from Kelvin to Celsius by subtracting
                // 273.15.
                double innerKelvin = w.TireInnerLayerTemperature is { Length: >= 3 } layers
                    ? layers[1]
                    : double.NaN;
                if (!double.IsNaN(innerKelvin)) {
                    double c = innerKelvin - 273.15;
                    _tireSum[i] += c;
                    if (c > _tirePeak[i]) _tirePeak[i] = c;
                }
                // Brake temperature is tracked as a raw peak without unit conversion.
                if (w.BrakeTemp > _brakePeak[i]) _brakePeak[i] = w.BrakeTemp;
            }
        }
    }

    public LapSummary Snapshot(Guid sessionId, int lapNum, float lapTime, bool invalidated) {
        // Tire averages divide by the total sample count, and are null only when no sample was
        // added at all.
        float? Avg(double sum) => _n == 0 ? null : (float)(sum / _n);
        float? Peak(double v)  => v == double.MinValue ? null : (float)v;
        // Flooring the divisor at 1 makes an empty lap report zeros instead of dividing by zero;
        // 150 wide-open samples out of 300 give a WotPct of 50.
        int div = Math.Max(1, _n);
        // Fuel used is start minus end, so 40.0 then 37.5 gives 2.5; it is null unless both
        // readings exist.
        return new LapSummary {
            SessionId        = sessionId,
            LapNum           = lapNum,
            LapTimeS         = lapTime,
            LapInvalidated   = invalidated,
            WotPct           = (float)(_wotCount * 100.0 / div),
            BrakePct         = (float)(_brakingCount * 100.0 / div),
            AvgThrottle      = (float)(_throttleSum / div),
            AvgBrake         = (float)(_brakeSum / div),
            VminKmh          = (float)(_vmin == double.MaxValue ? 0 : _vmin),
            VmaxKmh          = (float)_vmax,
            VavgKmh          = (float)(_vsum / div),
            TireTempFlAvg    = Avg(_tireSum[0]),
            TireTempFrAvg    = Avg(_tireSum[1]),
            TireTempRlAvg    = Avg(_tireSum[2]),
            TireTempRrAvg    = Avg(_tireSum[3]),
            TireTempFlPeak   = Peak(_tirePeak[0]),
            TireTempFrPeak   = Peak(_tirePeak[1]),
            TireTempRlPeak   = Peak(_tirePeak[2]),
            TireTempRrPeak   = Peak(_tirePeak[3]),
            BrakeTempFlPeak  = Peak(_brakePeak[0]),
            BrakeTempFrPeak  = Peak(_brakePeak[1]),
            BrakeTempRlPeak  = Peak(_brakePeak[2]),
            BrakeTempRrPeak  = Peak(_brakePeak[3]),
            FuelLStart       = (float?)_fuelStart,
            FuelLEnd         = (float?)_fuelEnd,
            FuelLUsed        = _fuelStart is { } s && _fuelEnd is { } e ? (float?)(s - e) : null,
            Samples          = _n,
        };
    }
}
