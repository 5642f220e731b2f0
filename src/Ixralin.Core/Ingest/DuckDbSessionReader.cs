using Ixralin.Core.Telemetry;
using DuckDB.NET.Data;

namespace Ixralin.Core.Ingest;

/// <summary>
/// Reads an SCD (DuckDB) session file from disk.
///
/// Schema:
///   metadata    (key, value)                                session info
///   channelsList (rowid, channelName, frequency, unit, ofType) telemetry channels
///   eventsList   (rowid, eventName, ofType)                    discrete events
///   "&lt;channelName&gt;"  (value FLOAT, value1..4 FLOAT)             per-channel sample data
///   "&lt;eventName&gt;"    (ts DOUBLE, value + optional extras)        per-event sample data
/// </summary>
public sealed class DuckDbSessionReader : IDisposable
{
    private readonly DuckDBConnection _conn;
    private SessionMetadata? _metadata;
    private IReadOnlyList<ChannelInfo>? _channels;
    private IReadOnlyList<EventInfo>? _events;

    public DuckDbSessionReader(string filePath)
    {
        // The file is opened read-only, so nothing here can change the session file.
        _conn = new DuckDBConnection($"DataSource={filePath};ACCESS_MODE=READ_ONLY");
        _conn.Open();
    }

    /// <summary>
    /// Metadata, channels and events are each queried at most once, on first access, and then
    /// cached.
    /// </summary>
    public SessionMetadata Metadata => _metadata ??= ReadMetadata();
    public IReadOnlyList<ChannelInfo> Channels => _channels ??= ReadChannels();
    public IReadOnlyList<EventInfo> Events => _events ??= ReadEvents();

    private SessionMetadata ReadMetadata()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "SELECT key, value FROM metadata";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // A key that appears more than once keeps its last value, and a NULL value is
                // stored as "".
                raw[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
            }
        }

        return new SessionMetadata(
            DriverName: raw.GetValueOrDefault("DriverName", ""),
            CarName: raw.GetValueOrDefault("CarName", ""),
            CarClass: raw.GetValueOrDefault("CarClass", ""),
            TrackName: raw.GetValueOrDefault("TrackName", ""),
            TrackLayout: raw.GetValueOrDefault("TrackLayout", ""),
            SessionType: raw.GetValueOrDefault("SessionType", ""),
            WeatherConditions: raw.GetValueOrDefault("WeatherConditions", ""),
            RecordingTime: raw.GetValueOrDefault("RecordingTime", ""),
            SessionTime: raw.GetValueOrDefault("SessionTime", ""),
            SteamId: raw.GetValueOrDefault("SteamID", "0"),
            SchemaVersion: int.TryParse(raw.GetValueOrDefault("Version", "0"), out var v) ? v : 0,
            CarSetupJson: raw.GetValueOrDefault("CarSetup", ""));
    }

    private IReadOnlyList<ChannelInfo> ReadChannels()
    {
        var list = new List<ChannelInfo>();
        using var cmd = _conn.CreateCommand();
        // Sorting by name gives a stable channel order, and FindChannel matches names regardless
        // of case.
        cmd.CommandText = "SELECT channelName, frequency, unit FROM channelsList ORDER BY channelName";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new ChannelInfo(
                Name: rd.GetString(0),
                FrequencyHz: rd.GetInt32(1),
                Unit: rd.IsDBNull(2) ? "" : rd.GetString(2)));
        }
        return list;
    }

    private IReadOnlyList<EventInfo> ReadEvents()
    {
        var list = new List<EventInfo>();
        using var cmd = _conn.CreateCommand();
        // eventsList has no unit column, so every event's Unit is empty.
        cmd.CommandText = "SELECT eventName FROM eventsList ORDER BY eventName";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new EventInfo(
                Name: rd.GetString(0),
                Unit: ""));
        }
        return list;
    }

    /// <summary>
    /// Streams every sample of a channel as (timeSec, value). Time is derived from the sample
    /// index and the channel's nominal frequency; SCD does not record per-sample timestamps for
    /// regular channels (only events have ts).
    /// </summary>
    public IEnumerable<(double Time, float Value)> ReadChannel(string channelName, int frequencyHz)
    {
        using var cmd = _conn.CreateCommand();
        // The channel name goes in as a double-quoted identifier. Escape doubles any embedded
        // quotes so the name stays one identifier.
        cmd.CommandText = $"SELECT value FROM \"{Escape(channelName)}\"";
        using var rd = cmd.ExecuteReader();
        int i = 0;
        double dt = 1.0 / frequencyHz;
        while (rd.Read())
        {
            // Time is index / frequency. For example, sample 120 at 60 Hz gives 2.0 s, so any
            // dropped sample shifts every later time.
            yield return (i * dt, rd.GetFloat(0));
            i++;
        }
    }

    /// <summary>
    /// Streams event occurrences as (time, value) where time comes from the per-sample `ts` column.
    /// </summary>
    public IEnumerable<(double Time, float Value)> ReadEvent(string eventName)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"SELECT ts, value FROM \"{Escape(eventName)}\" ORDER BY ts";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Converting from the raw value lets the event's value column have any numeric type,
            // not just FLOAT.
            yield return (rd.GetDouble(0), Convert.ToSingle(rd.GetValue(1)));
        }
    }

    /// <summary>
    /// Streams a wheel-set channel (FL/FR/RL/RR) as (time, FL, FR, RL, RR).
    /// </summary>
    public IEnumerable<(double Time, float Fl, float Fr, float Rl, float Rr)> ReadWheelChannel(
        string channelName,
        int frequencyHz)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"SELECT value1, value2, value3, value4 FROM \"{Escape(channelName)}\"";
        using var rd = cmd.ExecuteReader();
        int i = 0;
        double dt = 1.0 / frequencyHz;
        while (rd.Read())
        {
            // value1..value4 are read in FL, FR, RL, RR order, and the time is the index divided
            // by frequency, as in ReadChannel.
            yield return (i * dt, rd.GetFloat(0), rd.GetFloat(1), rd.GetFloat(2), rd.GetFloat(3));
            i++;
        }
    }

    /// <summary>
    /// Mean of FL/FR/RL/RR for a wheel-set channel (Haldex / Diff Bias) — useful as a session-level summary.
    /// </summary>
    public (double Fl, double Fr, double Rl, double Rr) ReadWheelAverages(string channelName)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"SELECT avg(value1), avg(value2), avg(value3), avg(value4) FROM \"{Escape(channelName)}\"";
        using var rd = cmd.ExecuteReader();
        // Mean over a column accumulates into double precision and so may arrive as DOUBLE.
        static double D(DuckDBDataReader r, int i) => r.IsDBNull(i) ? 0.0 : Convert.ToDouble(r.GetValue(i));
        // An aggregate query always returns exactly one row. On an empty table each avg is NULL,
        // which D maps to 0.
        rd.Read();
        return (D(rd, 0), D(rd, 1), D(rd, 2), D(rd, 3));
    }

    /// <summary>
    /// The earliest "Lap" event time (0 when there is none). Subtract it from event times to get
    /// time relative to the start of the recording.
    /// </summary>
    public double RecordingAnchorSeconds
    {
        get
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT min(ts) FROM \"Lap\"";
            object? v = cmd.ExecuteScalar();
            // With no Lap rows, min(ts) is NULL, and the anchor becomes 0.
            return v is null or DBNull ? 0.0 : Convert.ToDouble(v);
        }
    }

    /// <summary>
    /// Completed laps whose "Lap Time" event shares the lap marker's timestamp and carries a
    /// positive laptime in its <c>value</c>, ordered by time.
    /// </summary>
    public IReadOnlyList<LapTime> ReadCompletedLaps()
    {
        var list = new List<LapTime>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT l.ts, l.value AS lap_no, lt.value AS duration
            FROM "Lap" l
            JOIN "Lap Time" lt ON l.ts = lt.ts
            WHERE lt.value > 0
            ORDER BY l.ts
            """;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new LapTime(
                LapNumber: Convert.ToInt32(rd.GetValue(1)),
                EndedAtSeconds: rd.GetDouble(0),
                DurationSeconds: Convert.ToSingle(rd.GetValue(2))));
        }
        return list;
    }

    /// <summary>
    /// Every Lap event (regardless of whether Lap Time confirms it), with a duration derived
    /// by subtracting consecutive start times. The caller can then filter using Lap Time as
    /// the truth set or as a display column.
    /// </summary>
    public IReadOnlyList<LapDisplay> ReadAllLaps()
    {
        var raw = new List<(double StartedAt, int LapNumber, float? TimingDuration)>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT l.ts, l.value AS lap_no, lt.value AS duration
                FROM "Lap" l
                LEFT JOIN "Lap Time" lt ON l.ts = lt.ts
                ORDER BY l.ts
                """;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                raw.Add((
                    StartedAt: rd.GetDouble(0),
                    LapNumber: Convert.ToInt32(rd.GetValue(1)),
                    TimingDuration: rd.IsDBNull(2) ? null : Convert.ToSingle(rd.GetValue(2))));
            }
        }

        // Each Lap event after the first closes the lap that began at the previous one.
        // Lap Time value 0 means "marker" (start line, finish, etc.), not a completed lap,
        // so those are dropped.
        var list = new List<LapDisplay>(raw.Count);
        // Starts at 1 because the first Lap event has no earlier start, so it never produces an
        // entry of its own.
        for (int i = 1; i < raw.Count; i++)
        {
            var (at, lapNumber, timing) = raw[i];
            // A Lap Time of 0 drops the row, but its start time is still used as the previous
            // start for the next row.
            if (timing is { } t && t == 0f) continue;
            bool isFallback = timing is null;
            // If there is no matching Lap Time, the duration is the gap between markers. For
            // example, 190.5 - 100.0 gives 90.5 s, flagged as Invalid.
            float dur = (float)(timing ?? (at - raw[i - 1].StartedAt));
            list.Add(new LapDisplay(
                LapNumber: lapNumber,
                StartedAtSeconds: raw[i - 1].StartedAt,
                EndedAtSeconds: at,
                DurationSeconds: dur,
                Invalid: isFallback));
        }
        return list;
    }

    /// <summary>
    /// Per-Lap summary statistics for the channels most relevant to "input plausibility"
    /// filtering: throttle (full-throttle ratio), brake (any-brake ratio), wheel speed (min
    /// observed). Single streaming pass over each channel, bucketing each sample into the
    /// lap that contains it.
    /// </summary>
    public IReadOnlyDictionary<int, LapChannelStats> ComputeLapInputStats(IReadOnlyList<LapDisplay> laps)
    {
        var result = new Dictionary<int, LapChannelStats>();
        if (laps.Count == 0) return result;

        // The sort is by end time because bucketing advances whenever a sample reaches the current
        // lap's end.
        var ordered = laps.OrderBy(l => l.EndedAtSeconds).ToList();
        var n        = new int[ordered.Count];
        var wot      = new int[ordered.Count];
        var braking  = new int[ordered.Count];
        var minSpeed = new double[ordered.Count];
        // double.MaxValue marks a lap with no speed sample, and it is turned into null below.
        Array.Fill(minSpeed, double.MaxValue);
        var speedN   = new int[ordered.Count];

        // Channel sample times start at 0; shift them onto the lap-marker time scale.
        double anchor = RecordingAnchorSeconds;

        // Throttle + brake: bucket each sample into a lap.
        WalkChannel("Throttle Pos", (i, v) =>
        {
            n[i]++;
            // A reading of 99 or more counts as full throttle, which leaves room for values that
            // never quite reach 100.
            if (v >= 99f) wot[i]++;
        });
        WalkChannel("Brake Pos", (i, v) =>
        {
            if (v > 0f) braking[i]++;
        });

        // Wheel speed: average FL/FR/RL/RR per sample, take the min within the lap.
        if (FindChannel("Wheel Speed") is { } ws)
        {
            int j = 0;
            foreach (var (tRaw, fl, fr, rl, rr) in ReadWheelChannel(ws.Name, ws.FrequencyHz))
            {
                double t = anchor + tRaw;
                while (j < ordered.Count && t >= ordered[j].EndedAtSeconds) j++;
                if (j >= ordered.Count) break;
                if (t < ordered[j].StartedAtSeconds) continue;
                // Divides the four-wheel sum by 4 and multiplies by 3.6 to turn m/s into km/h. For
                // example, wheels at 25, 25, 26 and 24 give 25 m/s, which is 90 km/h.
                double kph = (fl + fr + rl + rr) / 4.0 * 3.6;
                if (kph < minSpeed[j]) minSpeed[j] = kph;
                speedN[j]++;
            }
        }

        void WalkChannel(string name, Action<int, float> add)
        {
            if (FindChannel(name) is not { } ch) return;
            int j = 0;
            foreach (var (tRaw, v) in ReadChannel(ch.Name, ch.FrequencyHz))
            {
                double t = anchor + tRaw;
                while (j < ordered.Count && t >= ordered[j].EndedAtSeconds) j++;
                // Once a sample is past the last lap's end, every later sample is too, so the walk
                // stops.
                if (j >= ordered.Count) return;
                // This sample falls in a gap before the current lap's start, or before the first
                // lap, so it is not counted.
                if (t < ordered[j].StartedAtSeconds) continue;
                add(j, v);
            }
        }

        ChannelInfo? FindChannel(string name) =>
            Channels.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        for (int i = 0; i < ordered.Count; i++)
        {
            // Results are keyed by lap number, so a repeated lap number keeps the stats of the lap
            // that ends later.
            result[ordered[i].LapNumber] = new LapChannelStats(
                WotPct: n[i] > 0 ? (float)(wot[i]     * 100.0 / n[i]) : null,
                BrakePct: n[i] > 0 ? (float)(braking[i] * 100.0 / n[i]) : null,
                VminKmh: speedN[i] > 0 && minSpeed[i] != double.MaxValue ? (float)minSpeed[i] : null);
        }
        return result;
    }

    /// <summary>
    /// Doubling quotes is the SQL way to write a literal " inside a quoted identifier, for example
    /// a"b becomes "a""b".
    /// </summary>
    private static string Escape(string ident) => ident.Replace("\"", "\"\"");

    public void Dispose() => _conn.Dispose();
}
