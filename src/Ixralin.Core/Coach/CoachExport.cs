/*
 * Turns one recording's analysis into a payload object ready for JSON serialization. BuildPayload
 * runs CoachEngine.Analyze on the given path and returns null when the signature has no rep laps.
 * Otherwise it copies the track, car and session type, flattens each signature metric into a mean
 * and a CV percentage, and maps both advice lists through ToDto. The recording time comes from a
 * stamp in the file name. Tune advice is attached only when the caller asks for it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Ixralin.Core.Coach;

/// <summary>JSON-serializable coaching payload.</summary>
public sealed class CoachingPayload
{
  [JsonPropertyName("session_file")]     public string SessionFile { get; set; } = "";
  [JsonPropertyName("track")]            public string Track { get; set; } = "";
  [JsonPropertyName("car")]              public string Car { get; set; } = "";
  [JsonPropertyName("session_type")]     public string SessionType { get; set; } = "";
  [JsonPropertyName("recording_time_utc")] public string? RecordingTimeUtc { get; set; }

  /// <summary>
  /// Positions are left out of the JSON when null; BuildPayload never assigns them, so payloads it
  /// builds carry neither field.
  /// </summary>
  [JsonPropertyName("start_position")]   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? StartPosition { get; set; }

  [JsonPropertyName("finish_position")]  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? FinishPosition { get; set; }

  /// <summary>Optional; omitted from the JSON when not included.</summary>
  [JsonPropertyName("tune_advice")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public List<AdviceDto>? TuneAdvice { get; set; }

  /// <summary>
  /// Holds plain numbers only: each metric object from the engine is split into its Mean here and
  /// its CvPct below.
  /// </summary>
  [JsonPropertyName("signature")]        public Sig Signature { get; set; } = new();

  [JsonPropertyName("driver_advice")]    public List<AdviceDto> DriverAdvice { get; set; } = new();

  [JsonPropertyName("status")]           public string Status { get; set; } = "analyzed";

  public sealed class Sig
  {
    [JsonPropertyName("best_lap_s")]            public double BestLapS { get; set; }
    [JsonPropertyName("clean_mean_s")]          public double CleanMeanS { get; set; }
    [JsonPropertyName("consistency_sd_s")]      public double ConsistencySdS { get; set; }
    [JsonPropertyName("rep_laps")]              public int RepLaps { get; set; }
    [JsonPropertyName("invalidated_laps")]      public int InvalidatedLaps { get; set; }

    // Slope / smoothness means (required).
    [JsonPropertyName("brake_onset_slope")]     public double BrakeOnsetSlope { get; set; }
    [JsonPropertyName("throttle_app_slope")]    public double ThrottleAppSlope { get; set; }
    [JsonPropertyName("steer_busyness")]        public double SteerBusyness { get; set; }
    [JsonPropertyName("trail_brake_pct")]       public double TrailBrakePct { get; set; }

    // Magnitude means (required).
    [JsonPropertyName("peak_lat_g")]            public double PeakLatG { get; set; }
    [JsonPropertyName("brake_peak")]            public double BrakePeak { get; set; }

    // CVs (optional).
    [JsonPropertyName("brake_onset_slope_cv")]
    public double? BrakeOnsetSlopeCv { get; set; }

    [JsonPropertyName("throttle_app_slope_cv")]
    public double? ThrottleAppSlopeCv { get; set; }

    [JsonPropertyName("steer_busyness_cv")]
    public double? SteerBusynessCv { get; set; }

    [JsonPropertyName("trail_brake_pct_cv")]
    public double? TrailBrakePctCv { get; set; }

    [JsonPropertyName("peak_lat_g_cv")]
    public double? PeakLatGCv { get; set; }

    [JsonPropertyName("brake_peak_cv")]
    public double? BrakePeakCv { get; set; }
  }

  public sealed class AdviceDto
  {
    [JsonPropertyName("area")]           public string Area { get; set; } = "";
    [JsonPropertyName("observation")]    public string Observation { get; set; } = "";
    [JsonPropertyName("recommendation")] public string Recommendation { get; set; } = "";
    [JsonPropertyName("basis")]          public string Basis { get; set; } = "";
    /// <summary>
    /// Copied unchanged from the engine's advice; no range is enforced here.
    /// </summary>
    [JsonPropertyName("confidence")]     public double Confidence { get; set; }
  }
}

public static class CoachExport
{
  /// <summary>Build the check-in payload for a single recording. Returns null
  /// if the recording has no clean reps (nothing to submit).</summary>
  public static CoachingPayload? BuildPayload(string duckDbPath, bool includeTuneAdvice = false)
  {
    var engine = new CoachEngine();
    var result = engine.Analyze(duckDbPath);

    var sig = result.Signature;
    // Checked before anything else is read or built, so a null return means the analysis ran but
    // found no representative laps.
    if (sig.RepLaps == 0) return null;

    // Only the bare name goes into the payload, with no directory, and the timestamp parse runs on
    // that name.
    var fileName = Path.GetFileName(duckDbPath);

    // Each metric contributes two fields, its Mean and its CvPct. Tune advice stays null unless
    // requested, and that null keeps it out of the JSON.
    return new CoachingPayload
    {
      SessionFile = fileName,
      Track = result.TrackName,
      Car = result.CarName,
      SessionType = result.SessionType,
      RecordingTimeUtc = ParseRecordingTime(fileName),
      Signature = new CoachingPayload.Sig
      {
        BestLapS = sig.BestLapS,
        CleanMeanS = sig.CleanMeanS,
        ConsistencySdS = sig.ConsistencySdS,
        RepLaps = sig.RepLaps,
        InvalidatedLaps = sig.InvalidatedLaps,
        BrakeOnsetSlope = sig.BrakeOnsetSlope.Mean,
        ThrottleAppSlope = sig.ThrottleAppSlope.Mean,
        SteerBusyness = sig.SteerBusyness.Mean,
        TrailBrakePct = sig.TrailBrakePct.Mean,
        PeakLatG = sig.PeakLatG.Mean,
        BrakePeak = sig.BrakePeak.Mean,
        BrakeOnsetSlopeCv = sig.BrakeOnsetSlope.CvPct,
        ThrottleAppSlopeCv = sig.ThrottleAppSlope.CvPct,
        SteerBusynessCv = sig.SteerBusyness.CvPct,
        TrailBrakePctCv = sig.TrailBrakePct.CvPct,
        PeakLatGCv = sig.PeakLatG.CvPct,
        BrakePeakCv = sig.BrakePeak.CvPct,
      },
      TuneAdvice = includeTuneAdvice
        ? result.TuneAdvice.Select(ToDto).ToList()
        : null,
      DriverAdvice = result.DriverAdvice.Select(ToDto).ToList(),
      Status = "analyzed",
    };
  }

  /// <summary>
  /// Matches an underscore, one of S, P, Q or R, another underscore, a yyyy-MM-dd date, then T,
  /// hours, minutes and seconds joined by underscores, and a closing Z.
  /// </summary>
  private static readonly Regex StampRe =
    new(@"_[SPQR]_(\d{4}-\d{2}-\d{2})T(\d{2})_(\d{2})_(\d{2})Z", RegexOptions.Compiled);

  private static string? ParseRecordingTime(string fileName)
  {
    var m = StampRe.Match(fileName);
    // A name without the stamp gives a null RecordingTimeUtc. When a name holds several stamps,
    // only the first is used.
    if (!m.Success) return null;
    // Rebuilds an ISO-style UTC string by turning the time underscores into colons, so
    // "_Q_<date>T14_05_30Z" becomes "<date>T14:05:30Z". The digits are not range-checked.
    return $"{m.Groups[1].Value}T{m.Groups[2].Value}:{m.Groups[3].Value}:{m.Groups[4].Value}Z";
  }

  /// <summary>
  /// Copies all five fields one-for-one. Both advice lists share this mapping, so any field added
  /// to the DTO must be filled in here.
  /// </summary>
  private static CoachingPayload.AdviceDto ToDto(Advice a) => new()
  {
    Area = a.Area,
    Observation = a.Observation,
    Recommendation = a.Recommendation,
    Basis = a.Basis,
    Confidence = a.Confidence,
  };
}
