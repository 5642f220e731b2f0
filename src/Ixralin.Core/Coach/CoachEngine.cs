using System.Globalization;
using System.Text.Json;
using DuckDB.NET.Data;
using Ixralin.Core.Ingest;

namespace Ixralin.Core.Coach;

/// <summary>
/// Deterministic coaching layer: turns a recorded session into concrete setup-tuning and
/// driver/repeatability advice. Pure DuckDB analysis that reports engineering advice; nothing here
/// changes the car or the game. Tyre data is read and analysed only;
/// advice is reported, not applied.
///
/// Tyre-data: LMU logs tyre CARCASS temp/pressure/wear per corner, not a tread curve, so all signals
/// are cross-corner derivations (spreads between L/C/R, the wear range, neighbouring-axle gradients),
/// which is what a setup engineer uses. Wear is a within-session range (LMU's value is cumulative).
/// </summary>
public sealed class CoachEngine
{
    // ---- smoothed-rate parameters (reproduced byte-identical from the proof query) ----
    private const string BrakeCh = "Brake Pos";
    private const string ThrottleCh = "Throttle Pos";
    private const string SteerCh = "Steering Pos";
    private const string LatGCh = "G Force Lat";
    private const int BrakeHz = 50;
    private const int ThrottleHz = 50;
    private const int SteerHz = 100;
    private const int LatGHz = 10;

    // ---- tyre channel names (4-element LMU channels) ----
    private const string PressureCh = "TyresPressure";
    private const string TempLeftCh = "TyresTempLeft";
    private const string TempCentreCh = "TyresTempCentre";
    private const string TempRightCh = "TyresTempRight";
    private const string WearCh = "Tyres Wear";
    private static readonly string[] CornerNames = { "FL", "FR", "RL", "RR" };

    /// <summary>Full coaching analysis of a session .duckdb, opened read-only.</summary>
    public CoachingResult Analyze(string duckDbPath)
    {
        using var reader = new DuckDbSessionReader(duckDbPath);
        var meta = reader.Metadata;

        // A second read-only connection is opened on the same file; the temp tables created on it
        // exist only for this connection.
        using var conn = new DuckDBConnection($"DataSource={duckDbPath};ACCESS_MODE=READ_ONLY");
        conn.Open();

        BuildLapTables(conn);
        var perLap = ReadPerLapMetrics(conn);
        var (cleanCount, cleanMean, consistencySd, bestLap) = ReadCleanStats(conn);
        var invalidated = ReadInvalidatedCount(conn);
        var signature = BuildSignature(perLap, cleanMean, consistencySd, bestLap, invalidated);
        // This check runs after the signature is built so the no-laps result still carries the
        // clean, invalidated and best-lap figures.
        if (perLap.Count == 0)
        {
            var noLaps = new List<Advice>
            {
                new("Insufficient Data",
                    $"No representative racing laps in this session ({cleanCount} clean lap(s), {invalidated} invalidated). " +
                    "Likely a driver-swap handoff artifact or an out/in-only run.",
                    "Capture a session with at least one clean flying lap to generate coaching.",
                    "representative-lap count = 0", 1.0)
            };
            return new CoachingResult(meta.DriverName, meta.CarName, meta.TrackName, meta.SessionType,
                signature, noLaps, noLaps);
        }
        // Tyre reads and setup parsing are skipped entirely when there are no representative laps.
        var tuneData = ReadCornerTuneData(conn);
        var (repMeanS, slowCleanLaps) = ReadRepeatabilityStats(conn);
        using var setupDoc = ParseCarSetup(meta.CarSetupJson);
        var setupPressures = ReadCarSetupPressures(setupDoc);
        var tune = BuildTuneAdvice(tuneData, setupPressures);
        var drive = BuildDriverAdvice(signature, repMeanS, slowCleanLaps);

        return new CoachingResult(meta.DriverName, meta.CarName, meta.TrackName, meta.SessionType,
            signature, tune, drive);
    }

    /// <summary>
    /// The raw per-session tuning signals, for a cross-session trend view. Reuses the exact
    /// same channel reads as <see cref="Analyze"/> — these are its inputs, not re-derived differently;
    /// <c>CrownHigh == false</c>, with no bias or limiting corner, when the in-proc tyre channels are
    /// absent. Reads and reports, never applies.
    /// </summary>
    public TuneSignals AnalyzeTune(string duckDbPath)
    {
        using var reader = new DuckDbSessionReader(duckDbPath);
        var carSetupJson = reader.Metadata.CarSetupJson;

        using var conn = new DuckDBConnection($"DataSource={duckDbPath};ACCESS_MODE=READ_ONLY");
        conn.Open();

        var tuneData = ReadCornerTuneData(conn);
        using var setupDoc = ParseCarSetup(carSetupJson);
        var setupPressures = ReadCarSetupPressures(setupDoc);
        // Each setting returns (-1, 0, 0) when the setup blob or its key is missing, so the values
        // are still reported when tyre telemetry is absent.
        var (bb, bbMin, bbMax) = ReadCarSetupSetting(setupDoc, Tune.BrakeBiasDeltaRule.CarSetupKey);
        var (f, fMin, fMax) = ReadCarSetupSetting(setupDoc, Tune.ArbDeltaRule.CarSetupKey(Tune.Arb.Front));
        var (r, rMin, rMax) = ReadCarSetupSetting(setupDoc, Tune.ArbDeltaRule.CarSetupKey(Tune.Arb.Rear));
        var (wing, wingMin, wingMax) = ReadCarSetupSetting(setupDoc, Tune.WingDeltaRule.CarSetupKey);

        // With no tyre data the row is invalid but still carries the setup pressures and settings
        // read above.
        if (tuneData is null)
            return new TuneSignals(false, 0, 0, null, setupPressures,
                bb, bbMin, bbMax, f, fMin, fMax, r, rMin, rMax, wing, wingMin, wingMax);

        var m = DeriveCornerMetrics(tuneData);
        bool crownHigh = IsCrownHigh(m);
        // The reported crown is 0 whenever the high-crown test fails, not the measured average
        // spread.
        double crown = crownHigh ? m.CrownSpread.Average() : 0;
        double bias = m.FrontWear - m.RearWear;
        // A limiting corner is named only when the hottest and most-worn indexes match, the same
        // rule BuildTuneAdvice uses.
        string? limiting = m.Hottest == m.MostWorn ? CornerNames[m.Hottest] : null;
        return new TuneSignals(crownHigh, crown, bias, limiting, setupPressures,
            bb, bbMin, bbMax, f, fMin, fMax, r, rMin, rMax, wing, wingMin, wingMax);
    }

    /// <summary>Parses the session's per-car CarSetup blob. Null when the blob is
    /// empty or malformed JSON — readers fall back to the "no setup data" value rather than throwing.</summary>
    private static JsonDocument? ParseCarSetup(string? carSetupJson)
    {
        if (string.IsNullOrWhiteSpace(carSetupJson))
            return null;
        try { return JsonDocument.Parse(carSetupJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads one CarSetup key's step-value / legal-bounds from the parsed blob ({value, minValue,
    /// maxValue}). (-1, 0, 0) when the key is absent, its object is absent, or the setup itself is null/
    /// malformed — the sentinel-value convention this project already uses for "no setup data".</summary>
    private static (int Value, int MinClick, int MaxClick) ReadCarSetupSetting(JsonDocument? setup, string key)
    {
        // A key whose value is not a JSON object reads as absent; a present object missing value,
        // minValue or maxValue, or one holding a non-integer, throws rather than returning the
        // sentinel.
        if (setup is null || !setup.RootElement.TryGetProperty(key, out var obj) || obj.ValueKind != JsonValueKind.Object)
            return (-1, 0, 0);
        return (obj.GetProperty("value").GetInt32(),
                obj.GetProperty("minValue").GetInt32(),
                obj.GetProperty("maxValue").GetInt32());
    }

    /// <summary>
    /// The actual pressure the driver/preset ran per corner, read straight out of the session's own
    /// per-car CarSetup blob for checking a low-pressure recommendation against what was really
    /// used: the setup's raw click (<c>value</c>), the corner's adjustable range
    /// (<c>minValue</c>..<c>maxValue</c>), AND its human label (<c>stringValue</c>, the game's own presentation of the click, e.g.
    /// "22.1 psi"). Empty when any corner can't be read — the same "insufficient, not wrong"
    /// treatment as every other missing/zero channel in this class. FL, FR, RL, RR in a fixed order.
    /// </summary>
    private static IReadOnlyList<Tune.CornerPressure> ReadCarSetupPressures(JsonDocument? setup)
    {
        if (setup is null) return Array.Empty<Tune.CornerPressure>();
        var root = setup.RootElement;
        Tune.Corner[] order = { Tune.Corner.FrontLeft, Tune.Corner.FrontRight, Tune.Corner.RearLeft, Tune.Corner.RearRight };
        var result = new List<Tune.CornerPressure>(4);
        foreach (var corner in order)
        {
            var cPath = Tune.CornerMap.CarSetupPressureKey(corner);
            // One unreadable corner empties the whole list, so callers see either four corners in
            // FL, FR, RL, RR order or none.
            if (!root.TryGetProperty(cPath, out var obj) || obj.ValueKind != JsonValueKind.Object)
                return Array.Empty<Tune.CornerPressure>();
            int value = obj.GetProperty("value").GetInt32();
            int minClick = obj.GetProperty("minValue").GetInt32();
            int maxClick = obj.GetProperty("maxValue").GetInt32();
            // tolerate an absent/non-string stringValue (treated as empty rather than erroring) so an
            // older/odd blob can't throw here.
            string display = obj.TryGetProperty("stringValue", out var dispEl) && dispEl.ValueKind == JsonValueKind.String
                ? dispEl.GetString() ?? ""
                : "";
            result.Add(new Tune.CornerPressure(corner, value, display, minClick, maxClick));
        }
        return result;
    }

    /// <summary>
    /// Builds two temp tables over the proof-query source of truth: the clean laps (<c>claps</c>) AND
    /// the representatives used for fingerprinting (<c>rlaps</c>, clean &amp; within 3 % of best).
    /// Mirrors the validated proof-query shape exactly.
    /// </summary>
    private static void BuildLapTables(DuckDBConnection conn)
    {
        // clean = completed lap whose boundary-derived time agrees with the in-proc Lap Time.
        Exec(conn, """
            CREATE TEMP TABLE claps AS
            WITH lb AS (
              SELECT value AS lap_no, ts AS t_start, lead(ts) OVER (ORDER BY ts) AS t_end FROM "Lap"
            ), lt AS (SELECT ts, value AS lap_time FROM "Lap Time")
            SELECT lb.lap_no, lb.t_start, lb.t_end, lt.lap_time
            FROM lb JOIN lt ON lt.ts = lb.t_end
            WHERE lb.t_end IS NOT NULL AND lt.lap_time > 0
              AND abs((lb.t_end - lb.t_start) - lt.lap_time) < 0.5
              AND lt.lap_time BETWEEN 60 AND 600;
            """);
        // representatives = clean within 3 % of best, normalised to session-relative seconds.
        Exec(conn, """
            CREATE TEMP TABLE rlaps AS
            SELECT lap_no,
                   t_start - (SELECT min(ts) FROM "Lap") AS t_start,
                   t_end   - (SELECT min(ts) FROM "Lap") AS t_end,
                   lap_time
            FROM claps WHERE lap_time <= (SELECT min(lap_time) FROM claps) * 1.03;
            """);
    }

    private List<PerLap> ReadPerLapMetrics(DuckDBConnection conn)
    {
        // Per-lap metrics for representative laps only. Sample grids are BrakeHz=50, ThrottleHz=50,
        // SteerHz=100, LatGHz=10 (from the proof query); steer-rate is the busyness proxy.
        var sql = $"""
            WITH brake AS (SELECT (row_number() OVER () - 1) AS i, value AS v FROM "{BrakeCh}"),
                 thr   AS (SELECT (row_number() OVER () - 1) AS i, value AS v FROM "{ThrottleCh}"),
                 steer AS (SELECT (row_number() OVER () - 1) AS i, value AS v FROM "{SteerCh}"),
                 latg  AS (SELECT (row_number() OVER () - 1) AS i, value AS v FROM "{LatGCh}"),
                 b AS (
                   SELECT c.lap_no, x.v, (x.v - lag(x.v) OVER (ORDER BY x.i)) * {BrakeHz} AS dv
                   FROM brake x JOIN rlaps c ON x.i >= c.t_start * {BrakeHz} AND x.i < c.t_end * {BrakeHz}
                 ),
                 t AS (
                   SELECT c.lap_no, x.v, (x.v - lag(x.v) OVER (ORDER BY x.i)) * {ThrottleHz} AS dv
                   FROM thr x JOIN rlaps c ON x.i >= c.t_start * {ThrottleHz} AND x.i < c.t_end * {ThrottleHz}
                 ),
                 bt AS (
                   SELECT b.lap_no,
                     max(b.v) AS brake_peak,
                     quantile_cont(CASE WHEN b.dv > 0 THEN b.dv END, 0.9) AS brake_onset_p90,
                     (SELECT quantile_cont(CASE WHEN t.dv > 0 THEN t.dv END, 0.9) FROM t WHERE t.lap_no = b.lap_no) AS thr_app_p90
                   FROM b GROUP BY b.lap_no
                 ),
                 s AS (
                   SELECT c.lap_no, (x.v - lag(x.v) OVER (ORDER BY x.i)) * {SteerHz} AS dv
                   FROM steer x JOIN rlaps c ON x.i >= c.t_start * {SteerHz} AND x.i < c.t_end * {SteerHz}
                 ),
                 st AS (SELECT lap_no, sqrt(avg(dv * dv)) AS steer_rate_rms FROM s GROUP BY lap_no),
                 al AS (
                   SELECT c.lap_no, b.v AS bv, sr.v AS sv
                   FROM brake b JOIN rlaps c ON b.i >= c.t_start * {BrakeHz} AND b.i < c.t_end * {BrakeHz}
                   JOIN steer sr ON sr.i = b.i * 2
                   WHERE b.v > 10
                 ),
                 tb AS (
                   SELECT lap_no, 100.0 * sum(CASE WHEN abs(sv) > 3 THEN 1 ELSE 0 END) / count(*) AS trail_brake_pct
                   FROM al GROUP BY lap_no
                 ),
                 lg AS (
                   SELECT c.lap_no, max(abs(x.v)) AS peak_lat_g
                   FROM latg x JOIN rlaps c ON x.i >= c.t_start * {LatGHz} AND x.i < c.t_end * {LatGHz}
                   GROUP BY c.lap_no
                 )
            SELECT c.lap_no, c.lap_time,
                   bt.brake_peak, bt.brake_onset_p90, bt.thr_app_p90,
                   st.steer_rate_rms, tb.trail_brake_pct, lg.peak_lat_g
            FROM rlaps c
            JOIN bt USING(lap_no) JOIN st USING(lap_no) JOIN tb USING(lap_no) JOIN lg USING(lap_no);
            """;

        var list = new List<PerLap>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // lap_no and lap_time are not read: this metric set doesn't depend on them.
            // cols: 0=lap_no 1=lap_time 2=brake_peak 3=brake_onset_p90 4=thr_app_p90
            // 5=steer_rate_rms 6=trail_brake_pct 7=peak_lat_g
            list.Add(new PerLap(GetD(r, 2), GetD(r, 3), GetD(r, 4), GetD(r, 5), GetD(r, 6), GetD(r, 7)));
        }
        return list;
    }

    private static (int CleanCount, double CleanMeanS, double ConsistencySd, double BestLap) ReadCleanStats(DuckDBConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*), avg(lap_time), stddev_samp(lap_time), min(lap_time) FROM claps;";
        using var r = cmd.ExecuteReader();
        r.Read();
        int cnt = Convert.ToInt32(r.GetValue(0));
        // avg, stddev_samp and min are NULL with no clean laps, and stddev_samp is also NULL with
        // one, so each falls back to 0.
        double mean = r.IsDBNull(1) ? 0 : GetD(r, 1);
        double sd = r.IsDBNull(2) ? 0 : GetD(r, 2);
        double best = r.IsDBNull(3) ? 0 : GetD(r, 3);
        return (cnt, mean, sd, best);
    }

    /// <summary>
    /// The repeatable pace per the proof query's own stated rule ("clean laps within 3 % of
    /// best"): the mean lap time of the representative laps, with no clean-count cap. Also reports
    /// the number of clean laps more than 10 % off the best, so the caller can disclose when the
    /// session spanned a real conditions change. (0, 0) when the query comes back empty; the caller's
    /// own <c>perLap.Count == 0</c> gate already short-circuits that case before this is ever read.
    /// </summary>
    private static (double RepMeanS, int SlowCleanLaps) ReadRepeatabilityStats(DuckDBConnection conn)
    {
        // The 10 % cut is taken against the best clean lap: with a 100 s best, clean laps over 110
        // s count as slow.
        const string sql = """
            SELECT (SELECT avg(lap_time) FROM rlaps) AS rep_mean,
                   (SELECT count(*) FROM claps
                      WHERE lap_time > (SELECT min(lap_time) FROM claps) * 1.10) AS slow_clean;
            """;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        r.Read();
        double repMean = r.IsDBNull(0) ? 0 : GetD(r, 0);
        int slowClean = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
        return (repMean, slowClean);
    }

    private static int ReadInvalidatedCount(DuckDBConnection conn)
    {
        // Invalidated means a Lap Time of 0 on a boundary whose own duration is 60 to 200 s; this
        // upper bound is tighter than the 600 s cap on clean laps.
        const string sql = """
            WITH lb AS (SELECT value AS lap_no, ts AS t_start, lead(ts) OVER (ORDER BY ts) AS t_end FROM "Lap"),
                 lt AS (SELECT ts, value AS lap_time FROM "Lap Time")
            SELECT count(*)
            FROM lb JOIN lt ON lt.ts = lb.t_end
            WHERE lb.t_end IS NOT NULL AND lt.lap_time = 0
              AND (lb.t_end - lb.t_start) BETWEEN 60 AND 200;
            """;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---- driver signature ------------------------------------------------

    private static DriverSignature BuildSignature(List<PerLap> perLap, double cleanMean, double consistencySd, double bestLap, int invalidated)
    {
        if (perLap.Count == 0)
        {
            // No representative racing laps (e.g. a driver-swap handoff artifact or an out/in-only run):
            // return a neutral zero signature rather than dividing by zero. The caller (Analyze) replaces
            // this with an "Insufficient Data" result via the perLap.Count == 0 gate.
            var zero = new MetricFingerprint(0, 0);
            return new DriverSignature(zero, zero, zero, zero, zero, zero, bestLap, cleanMean, consistencySd, 0, invalidated);
        }
        return new DriverSignature(
            Fingerprint(perLap.Select(p => p.BrakeOnsetP90)),
            Fingerprint(perLap.Select(p => p.ThrAppP90)),
            Fingerprint(perLap.Select(p => p.SteerRateRms)),
            Fingerprint(perLap.Select(p => p.TrailBrakePct)),
            Fingerprint(perLap.Select(p => p.PeakLatG)),
            Fingerprint(perLap.Select(p => p.BrakePeak)),
            bestLap, cleanMean, consistencySd, perLap.Count, invalidated);
    }

    private static MetricFingerprint Fingerprint(IEnumerable<double> values)
    {
        var v = values.ToList();
        if (v.Count == 0) return new MetricFingerprint(0, 0);
        double mean = v.Average();
        // CV is sample SD as a percentage of the mean, e.g. mean 10 and SD 1.5 give 15 %; it is 0
        // for a zero mean or a single value rather than dividing by zero.
        double cv = mean != 0 && v.Count > 1 ? 100.0 * StdDevSamp(v) / mean : 0;
        return new MetricFingerprint(mean, cv);
    }

    private static double StdDevSamp(IReadOnlyList<double> v)
    {
        // Fewer than two values have no sample deviation; returning 0 avoids dividing by zero in
        // Count - 1.
        if (v.Count < 2) return 0;
        double mean = v.Average();
        return Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / (v.Count - 1));
    }

    // ---- tyre tune read (read + report only, never apply) -------

    /// <summary>
    /// Reads the per-corner tyre telemetry used for the tune heuristics. Returns null when
    /// the in-proc tyre channels are absent/empty (LMU recording setting unchecked), switching the
    /// coach to a single "Insufficient Data" signal.
    /// </summary>
    private CornerTuneData? ReadCornerTuneData(DuckDBConnection conn)
    {
        // A missing table would make the later SELECT throw, so every tyre channel is checked
        // first and any absence yields null.
        if (new[] { PressureCh, TempLeftCh, TempCentreCh, TempRightCh, WearCh }
            .Any(ch => !TableExists(conn, ch)))
            return null;

        var avgP = ReadPerWheelAvg(conn, PressureCh);
        var tempL = ReadPerWheelAvg(conn, TempLeftCh);
        var tempC = ReadPerWheelAvg(conn, TempCentreCh);
        var tempR = ReadPerWheelAvg(conn, TempRightCh);
        var wear = ReadPerWheelRange(conn, WearCh);

        // If every pressure/temp channel is zero the recording is empty — treat as insufficient.
        if (avgP.All(v => v == 0) && tempL.All(v => v == 0) && tempC.All(v => v == 0) && tempR.All(v => v == 0))
            return null;

        return new CornerTuneData(avgP, tempL, tempC, tempR, wear);
    }

    private static bool TableExists(DuckDBConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        // Single quotes are doubled because the name is placed inside a SQL string literal here,
        // not inside a quoted identifier.
        cmd.CommandText = $"SELECT count(*) FROM information_schema.tables WHERE table_name = '{name.Replace("'", "''")}';";
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>avg(value1..4) for one channel — order FL, FR, RL, RR.</summary>
    private static double[] ReadPerWheelAvg(DuckDBConnection conn, string channel)
    {
        using var cmd = conn.CreateCommand();
        // The identifier is escaped for the quoted table name; avg over an empty table returns
        // NULL, which reads as 0.
        cmd.CommandText = $"SELECT avg(value1), avg(value2), avg(value3), avg(value4) FROM \"{Escape(channel)}\";";
        using var r = cmd.ExecuteReader();
        r.Read();
        return new[] { GetDN(r, 0), GetDN(r, 1), GetDN(r, 2), GetDN(r, 3) };
    }

    /// <summary>max(value1..4) - min(value1..4) for one channel (active-tread wear range) — order FL, FR, RL, RR.</summary>
    private static double[] ReadPerWheelRange(DuckDBConnection conn, string channel)
    {
        using var cmd = conn.CreateCommand();
        // Wear is stored cumulatively, so max minus min gives the wear taken within this session;
        // an empty table gives NULLs that GetDN turns into 0.
        cmd.CommandText = $"""
            SELECT max(value1) - min(value1), max(value2) - min(value2),
                   max(value3) - min(value3), max(value4) - min(value4)
            FROM "{Escape(channel)}";
            """;
        using var r = cmd.ExecuteReader();
        r.Read();
        return new[] { GetDN(r, 0), GetDN(r, 1), GetDN(r, 2), GetDN(r, 3) };
    }

    /// <summary>
    /// Crown spread (max-min across the centre and the shoulder temps per corner) and the per-corner
    /// "centre hottest" flag — computed once rather than re-derived inline by each reader
    /// (BuildTuneAdvice's over-inflation advice, AnalyzeTune's TuneSignals row). Caller already
    /// verified <paramref name="c"/> is non-null.
    /// </summary>
    private static CornerMetrics DeriveCornerMetrics(CornerTuneData c)
    {
        var centreHottest = new bool[4];
        var crownSpread = new double[4];
        var avgTemp = new double[4];
        for (int i = 0; i < 4; i++)
        {
            double l = c.TempLeft[i], cent = c.TempCentre[i], rr = c.TempRight[i];
            // Example: L 80, C 86, R 82 gives a spread of 6 °C, a centre-hottest flag, and an
            // average of 82.7 °C.
            crownSpread[i] = Math.Max(Math.Max(l, cent), rr) - Math.Min(Math.Min(l, cent), rr);
            centreHottest[i] = cent >= l && cent >= rr;
            avgTemp[i] = (l + cent + rr) / 3.0;
        }
        // Indexes 0 and 1 are the front pair and 2 and 3 the rear pair, following the FL, FR, RL,
        // RR order of value1 to value4.
        double frontWear = (c.WearRange[0] + c.WearRange[1]) / 2.0;
        double rearWear = (c.WearRange[2] + c.WearRange[3]) / 2.0;
        return new CornerMetrics(centreHottest, crownSpread, avgTemp,
            MaxIndex(avgTemp), MaxIndex(c.WearRange), frontWear, rearWear);
    }

    /// <summary>
    /// Every corner must have its centre at least as hot as both shoulders, and at least one crown
    /// spread must exceed 0.5 °C.
    /// </summary>
    private static bool IsCrownHigh(CornerMetrics m) =>
        m.CentreHottest.All(x => x) && m.CrownSpread.Any(s => s > 0.5);

    private static List<Advice> BuildTuneAdvice(CornerTuneData? c, IReadOnlyList<Tune.CornerPressure> setupPressures)
    {
        if (c is null)
        {
            return new List<Advice>
            {
                new("Tyre Telemetry",
                    "Insufficient tyre telemetry in this session: the tyre pressure/temp/wear channels are missing or empty, so no per-corner tune signals could be measured.",
                    "No tune advice for this session. If this repeats, check LMU's telemetry recording settings; tune advice resumes with the next session that carries tyre channels.",
                    "tyre channel tables absent or all-zero in the session .duckdb", 1.0)
            };
        }

        var advice = new List<Advice>();
        var m = DeriveCornerMetrics(c);
        var crown = m.CrownSpread;
        var avgTemp = m.AvgTemp;

        // 1 — tyre pressures. The over-inflation signature is the classic: max-min gap inside the
        // tyre (crown spread) is large AND the CENTRE band is hottest on every corner.
        // Also check whether the session's existing cold pressures are at the
        // adjustable floor — if they are, recommending "drop a step" is unactionable, so swap to a
        // reframe naming the real cause.
        if (IsCrownHigh(m))
        {
            double avgCrown = crown.Average();
            // Being at the floor is only claimed when all four corners were read and each click
            // sits at or below its minimum; an empty list always falls through to the
            // drop-pressure advice.
            bool atFloor = setupPressures.Count == 4 && setupPressures.All(p => p.ClickValue <= p.MinClick);
            if (atFloor)
            {
                advice.Add(new Advice("Tyre Pressures",
                                      $"All four tyres run centre-band hottest (crown spread avg {avgCrown:0.0}°C), but cold pressures are already at the adjustable minimum, so there is no room to drop further.",
                                      "Pressure is not the lever here: with cold pressures already on the floor, the crown heat is structural (camber, track energy, or driving load). Chase it with more negative camber or accept it; do not expect a pressure change to flatten it.",
                                      "Crown-spread over-inflation signature present, but CarSetup cold pressures sit at MinClick on all four corners.",
                                      Confidence: 0.55));
            }
            else
            {
                advice.Add(new Advice("Tyre Pressures",
                                      $"All four tyres run centre-band hottest (crown spread avg {avgCrown:0.0}°C), the classic over-inflation signature.",
                                      "Drop cold pressures a step on all corners until the centre/shoulder temp spread flattens, growing the contact patch.",
                                      "Per-corner tyre-temp crown spread = max(Left,Centre,Right) - min(...); centre hottest on every corner.",
                                      Confidence: 0.7));
            }
        }

        // 2 — limiting corner: the corner that is BOTH hottest on average AND most worn.
        int hottest = m.Hottest;
        int mostWorn = m.MostWorn;
        // Ties resolve to the lowest index in both MaxIndex calls, so all-equal temps and wear
        // name FL as the limiting corner.
        if (hottest == mostWorn)
        {
            advice.Add(new Advice("Limiting Corner",
                                  $"{CornerNames[hottest]} is both the hottest tyre (avg {avgTemp[hottest]:0.0}°C) and the most-worn ({c.WearRange[hottest]:0.0}% range over the race).",
                                  "Bias setup changes to relieve " + CornerNames[hottest] + ": it is the corner that will define tyre life and pace fade.",
                                  "Limiting corner = corner that is simultaneously hottest (avg L/C/R temp) and most-worn (wear max-min).",
                                  Confidence: 0.65));
        }
        else
        {
            // When no single corner is both the hottest and the most worn, name the balanced
            // state explicitly with the hottest-to-coolest and wear spreads. MinIndex here is arithmetic
            // on already-read fields, not new session reads.
            int coolest = MinIndex(avgTemp);
            int leastWorn = MinIndex(c.WearRange);
            // The balanced wording needs small spreads, judged by the same limits as the lateral
            // (3 °C) and wear-balance (0.5 %-pt) checks below.
            double tempSpread = avgTemp[hottest] - avgTemp[coolest];
            double wearSpread = c.WearRange[mostWorn] - c.WearRange[leastWorn];
            bool tight = tempSpread <= 3.0 && wearSpread <= 0.5;
            advice.Add(new Advice("Limiting Corner",
                                  $"No single corner is the limiter this run: heat and wear load different tyres (hottest {CornerNames[hottest]} at {avgTemp[hottest]:0.0}°C, most-worn {CornerNames[mostWorn]} at {c.WearRange[mostWorn]:0.0}% range). " + (tight
                                      ? $"The spreads are tight: {tempSpread:0.0}°C hottest-to-coolest tyre and {wearSpread:0.0}% across the wear range, so the car is thermally and wear-balanced across the corners."
                                      : $"The spreads are wide: {tempSpread:0.0}°C hottest-to-coolest tyre and {wearSpread:0.0}% across the wear range, so the car is not balanced across the corners."),
                                  tight
                                      ? "This is a healthy setup state: with no corner running away on heat or wear, tyre balance is not the limiting factor here, so there is nothing to chase in the tune for a single dominant tyre. The time left on the table is in execution (lines, braking, throttle application), not in the setup."
                                      : "Treat heat and wear as two separate problems: cool " + CornerNames[hottest] + " and relieve the wear on " + CornerNames[mostWorn] + ", one change at a time.",
                                  tight
                                      ? "Limiting corner = hottest AND most-worn corner; here they diverge and the corner-to-corner temp and wear spreads are small, i.e. a balanced car."
                                      : "Limiting corner = hottest AND most-worn corner; here they diverge and the corner-to-corner temp or wear spread is large.",
                                  Confidence: 0.6));
        }

        // 3 — wear balance: front vs rear axle, flagged when axles diverge > 0.5%-pt.
        double frontWear = m.FrontWear;
        double rearWear = m.RearWear;
        double wearBias = frontWear - rearWear;
        // Example: front 2.4 % and rear 1.6 % give a 0.8-point bias and a front-axle note; 0.5 or
        // less adds nothing.
        if (Math.Abs(wearBias) > 0.5)
        {
            string hotAxle = wearBias > 0 ? "front" : "rear";
            string coldAxle = wearBias > 0 ? "rear" : "front";
            advice.Add(new Advice("Wear Balance",
                                  $"{hotAxle} axle wears faster (front {frontWear:0.0}% vs rear {rearWear:0.0}% over the race), a {Math.Abs(wearBias):0.0}% bias.",
                                  hotAxle == "front"
                                      ? "Front-limited wear: soften front / add mechanical front grip or reduce understeer-inducing entry load so the fronts aren't scrubbing."
                                      : "Rear-limited wear: stabilise the rear (more wing, softer rear, or diff on power) so it isn't sliding and overheating on exit.",
                                  $"Front-vs-rear wear bias from per-corner Tyres Wear range; {hotAxle} axle carries more wear than the {coldAxle}.",
                                  Confidence: 0.6));
        }

        // 4 — lateral balance: left vs right average tyre temp (corner gradient).
        double leftAvg = (avgTemp[0] + avgTemp[2]) / 2.0;
        double rightAvg = (avgTemp[1] + avgTemp[3]) / 2.0;
        double lateralBias = leftAvg - rightAvg;
        if (Math.Abs(lateralBias) > 3.0)
        {
            string hotSide = lateralBias > 0 ? "left" : "right";
            advice.Add(new Advice("Lateral Balance",
                                  $"{hotSide}-side tyres run {Math.Abs(lateralBias):0.0}°C hotter (left {leftAvg:0.0}°C vs right {rightAvg:0.0}°C), reflecting the track's corner balance.",
                                  "Expect the " + hotSide + " side to be the life-limiter on a track that loads it more; account for it in pressures rather than treating both sides identically.",
                                  "Left-vs-right average tyre temperature asymmetry across the four corners.",
                                  Confidence: 0.45));
        }

        return advice;
    }

    // ---- driver advice builder -------------------------------------------

    private static List<Advice> BuildDriverAdvice(DriverSignature s, double repMeanS, int slowCleanLaps)
    {
        var advice = new List<Advice>();

        // repeatability — the gap between the representative-lap mean (laps within 3 % of best, the same
        // laps DriverSignature is built from; falls back to the clean-lap mean when absent) and the best
        // lap, as seconds and as % of best, thresholded at 1.5 %, also requiring at most one
        // invalidated lap, so a "best" the driver didn't reliably finish doesn't read as tight.
        // Off-pace clean laps (over 10 % slower) are disclosed as a conditions change.
        double repMean = repMeanS > 0 ? repMeanS : s.CleanMeanS;
        double gapS = repMean - s.BestLapS;
        // Example: a 101.2 s mean against a 100.0 s best gives 1.2 s and 1.2 %, below the 1.5 %
        // line. With no best lap the percentage is 0, so only the invalidated count can push it
        // into the gap branch.
        double gap = s.BestLapS > 0 ? 100.0 * gapS / s.BestLapS : 0;
        string slowNote = slowCleanLaps > 0
            ? $" Session spanned changing conditions ({slowCleanLaps} off-pace clean lap(s) over 10% slower were excluded); repeatability is measured on consistent-condition laps."
            : "";
        string repWording; string repNext; double conf;
        if (gap < 1.5 && s.InvalidatedLaps <= 1)
        {
            repWording = $"Tight repeatability: representative-lap mean is only {gapS:0.00}s ({gap:0.0}%) off the {s.BestLapS:0.00}s best, with {s.InvalidatedLaps} invalidated lap(s).{slowNote}";
            repNext = "Consistency is a strength: push the limit a touch harder knowing you reliably land laps; there is untapped time at the edge.";
            conf = 0.7;
        }
        else
        {
            repWording = $"Repeatability gap: representative-lap mean sits {gapS:0.00}s ({gap:0.0}%) above the {s.BestLapS:0.00}s best, with {s.InvalidatedLaps} invalidated lap(s).{slowNote}";
            repNext = "Focus on banking the lap you can already do rather than the hero lap. The time is in cutting the slow laps, not raising the ceiling.";
            conf = 0.65;
        }
        advice.Add(new Advice("Repeatability", repWording, repNext,
                              $"best vs representative-lap mean gap (consistent-condition laps within 3% of best) + invalidated lap count.", conf));

        // style fingerprint — the platform-invariant input signature.
        bool committed = s.SteerBusyness.CvPct < 15 && s.PeakLatG.CvPct < 8 && s.TrailBrakePct.CvPct < 15;
        string styleWording = $"Style fingerprint: {s.TrailBrakePct.Mean:0.0}% trail-braking, " +
                               $"{s.PeakLatG.Mean:0.00}g peak lateral, steer-busyness {s.SteerBusyness.Mean:0.0} " +
                               $"(CVs: trail {s.TrailBrakePct.CvPct:0}%, lat-g {s.PeakLatG.CvPct:0}%, steer {s.SteerBusyness.CvPct:0}%).";
        advice.Add(new Advice("Driving Style", styleWording,
                              committed
                                  ? "A repeatable, committed trail-brake/high-grip style — this fingerprint is platform-invariant, so lean on it when adapting to a new car: keep the inputs, retune the car."
                                  : "Style metrics show some lap-to-lap scatter; tightening input consistency (especially the higher-CV channel) will unlock pace before any setup change.",
                              "trail_brake_pct + peak_lat_g + per-metric CV% across representative laps.", committed ? 0.65 : 0.55));

        return advice;
    }

    private static int MaxIndex(double[] a)
    {
        int idx = 0;
        for (int i = 1; i < a.Length; i++)
            if (a[i] > a[idx]) idx = i;
        return idx;
    }

    private static int MinIndex(double[] a) // argmin, used for the tight-spread-no-limiter framing
    {
        int idx = 0;
        for (int i = 1; i < a.Length; i++)
            if (a[i] < a[idx]) idx = i;
        return idx;
    }

    private static void Exec(DuckDBConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Invariant culture keeps any string-to-double conversion independent of the machine's locale.
    /// </summary>
    private static double GetD(System.Data.IDataReader r, int i) => Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>Nullable → 0 variant for the tyre aggregates (avg/max/min are NULL on an empty channel).</summary>
    private static double GetDN(System.Data.IDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>Escapes double quotes for use inside a quoted SQL identifier (channel table names).</summary>
    private static string Escape(string ident) => ident.Replace("\"", "\"\"");

    /// <summary>One lap's representative-lap metrics, extracted from the per-lap join.</summary>
    private readonly record struct PerLap(double BrakePeak, double BrakeOnsetP90, double ThrAppP90,
                               double SteerRateRms, double TrailBrakePct, double PeakLatG);

    /// <summary>
    /// Per-corner tuning signals for a single session, consumed by the tune-advice heuristics.
    /// </summary>
    private sealed record CornerTuneData(double[] AvgPressure, double[] TempLeft, double[] TempCentre, double[] TempRight, double[] WearRange);

    /// <summary>
    /// Per-corner measured signals derived once from <see cref="CornerTuneData"/> rather than
    /// each reader re-deriving temperature spreads / wear hotspots inline.
    /// </summary>
    private sealed record CornerMetrics(bool[] CentreHottest, double[] CrownSpread, double[] AvgTemp,
                                       int Hottest, int MostWorn, double FrontWear, double RearWear);
}
