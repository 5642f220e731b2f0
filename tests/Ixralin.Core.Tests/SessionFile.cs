/*
 * Builds a synthetic session database for the reader, team-race and tune-plan tests. Public
 * properties set the metadata, the lap list, fuel, tyre channels and an optional refuel, and tests
 * change them before calling Write. Write creates each table in turn and fills it through a DuckDB
 * appender. The lap markers are placed from Anchor onward, while every channel table is sampled
 * from time 0 over Duration. TempDir gives each test its own folder and deletes it afterwards.
 */
using DuckDB.NET.Data;

namespace Ixralin.Core.Tests;

/// <summary>
/// Writes a small LMU-shaped session .duckdb: metadata, channelsList, eventsList, the "Lap" and
/// "Lap Time" events, and one table per channel sampled at its frequency from the anchor on.
/// </summary>
internal sealed class SessionFile
{
    /// <summary>
    /// Written as key/value rows. Tests overwrite entries such as DriverName, CarName, TrackName or
    /// CarSetup before Write to produce other sessions.
    /// </summary>
    public Dictionary<string, string> Metadata { get; } = new()
    {
        ["DriverName"] = "Alex Driver",
        ["CarName"] = "Iron Lynx 2024 #60:WEC",
        ["CarClass"] = "GT3",
        ["TrackName"] = "Circuit de Spa-Francorchamps",
        ["TrackLayout"] = "Grand Prix",
        ["SessionType"] = "Practice",
        ["WeatherConditions"] = "Clear",
        ["RecordingTime"] = "2026-05-14T20_09_25Z",
        ["SessionTime"] = "45.2s",
        ["SteamID"] = "7656",
        ["Version"] = "3",
        ["CarSetup"] = DefaultSetup,
    };

    /// <summary>Lap durations in seconds; an invalid lap's "Lap Time" is 0.</summary>
    public List<(double Seconds, bool Valid)> Laps { get; } = new()
    {
        (90.0, true), (91.0, true), (90.5, true), (92.0, false), (90.8, true),
    };

    /// <summary>
    /// The time of the first "Lap" marker. It only shifts the marker timestamps; the channel tables
    /// store no timestamps at all.
    /// </summary>
    public double Anchor { get; set; } = 500.0;
    /// <summary>
    /// When false, none of the tyre pressure, temperature or wear tables are written, and none of
    /// them appear in channelsList.
    /// </summary>
    public bool Tyres { get; set; } = true;
    /// <summary>Average tyre temperatures (left, centre, right) of every corner.</summary>
    public (float L, float C, float R) TyreTemps { get; set; } = (80f, 86f, 82f);
    /// <summary>Wear lost per second at FL, FR, RL, RR, in percent.</summary>
    public float[] WearRate { get; set; } = { 0.012f, 0.010f, 0.006f, 0.006f };
    /// <summary>
    /// Fuel level at sample time s is FuelStart − FuelPerSecond·s, plus RefuelLitres once s ≥
    /// RefuelAt; for example s = 100 gives 80 − 3 = 77 l.
    /// </summary>
    public float FuelStart { get; set; } = 80f;
    public float FuelPerSecond { get; set; } = 0.03f;
    /// <summary>Seconds after the anchor at which RefuelLitres are added; null for no stop.</summary>
    public double? RefuelAt { get; set; }
    public float RefuelLitres { get; set; } = 40f;

    /// <summary>
    /// "value" is the click index with its min/max range, and "stringValue" is the display label.
    /// </summary>
    public const string DefaultSetup = """
        {"VM_BRAKE_BALANCE":{"value":10,"minValue":0,"maxValue":40,"stringValue":"55.0:45.0"},
         "VM_FRONT_ANTISWAY":{"value":5,"minValue":1,"maxValue":10,"stringValue":"P5"},
         "VM_REAR_ANTISWAY":{"value":4,"minValue":1,"maxValue":10,"stringValue":"P4"},
         "VM_REAR_WING":{"value":6,"minValue":0,"maxValue":12,"stringValue":"6"},
         "WM_PRESSURE-W_FL":{"value":12,"minValue":0,"maxValue":30,"stringValue":"140 kPa"},
         "WM_PRESSURE-W_FR":{"value":12,"minValue":0,"maxValue":30,"stringValue":"140 kPa"},
         "WM_PRESSURE-W_RL":{"value":10,"minValue":0,"maxValue":30,"stringValue":"136 kPa"},
         "WM_PRESSURE-W_RR":{"value":10,"minValue":0,"maxValue":30,"stringValue":"136 kPa"}}
        """;

    /// <summary>
    /// The lap times plus a 2 s tail; with the default laps this is 454.3 + 2 = 456.3 s.
    /// </summary>
    public double Duration => Laps.Sum(l => l.Seconds) + 2.0;

    public string Write(string path)
    {
        // Without this, writing again to the same path would reopen the existing database, and the
        // CREATE TABLE statements would fail on tables that already exist.
        if (File.Exists(path)) File.Delete(path);
        using var conn = new DuckDBConnection($"DataSource={path}");
        conn.Open();
        Exec(conn, "CREATE TABLE metadata(key VARCHAR, value VARCHAR)");
        Append(conn, "metadata", Metadata.Select(kv => new object[] { kv.Key, kv.Value }));

        Exec(conn, "CREATE TABLE eventsList(eventName VARCHAR, ofType VARCHAR)");
        Append(conn, "eventsList", new[] { new object[] { "Lap", "int" }, new object[] { "Lap Time", "float" } });
        Exec(conn, "CREATE TABLE \"Lap\"(ts DOUBLE, value INTEGER)");
        Exec(conn, "CREATE TABLE \"Lap Time\"(ts DOUBLE, value FLOAT)");
        // The first marker opens lap 1 and carries a 0 "Lap Time"; each later marker closes a lap.
        // A session without laps has no markers at all.
        var lapRows = new List<object[]>();
        var timeRows = new List<object[]>();
        if (Laps.Count > 0)
        {
            lapRows.Add(new object[] { Anchor, 0 });
            timeRows.Add(new object[] { Anchor, 0f });
        }
        double t = Anchor;
        for (int i = 0; i < Laps.Count; i++)
        {
            // Marker i+1 sits at the running total of lap times; by default these are 590, 681,
            // 771.5, 863.5 and 954.3.
            t += Laps[i].Seconds;
            lapRows.Add(new object[] { t, i + 1 });
            timeRows.Add(new object[] { t, Laps[i].Valid ? (float)Laps[i].Seconds : 0f });
        }
        Append(conn, "Lap", lapRows);
        Append(conn, "Lap Time", timeRows);

        Exec(conn, "CREATE TABLE channelsList(channelName VARCHAR, frequency INTEGER, unit VARCHAR)");
        var channels = new List<object[]>();
        // Records the channel in channelsList, creates a one-column table, and fills it with f
        // evaluated at each sample time.
        void Channel(string name, int hz, string unit, Func<double, float> f)
        {
            channels.Add(new object[] { name, hz, unit });
            Exec(conn, $"CREATE TABLE \"{name}\"(value FLOAT)");
            Append(conn, name, Samples(hz).Select(s => new object[] { f(s) }));
        }
        // Like Channel, but with four columns for wheel indices 0..3, which are FL, FR, RL and RR
        // as in WearRate.
        void Wheels(string name, int hz, string unit, Func<double, int, float> f)
        {
            channels.Add(new object[] { name, hz, unit });
            Exec(conn, $"CREATE TABLE \"{name}\"(value1 FLOAT, value2 FLOAT, value3 FLOAT, value4 FLOAT)");
            Append(conn, name, Samples(hz).Select(s => new object[] { f(s, 0), f(s, 1), f(s, 2), f(s, 3) }));
        }

        // A 10 s corner cycle: brake for 2 s, coast, then throttle to full; depth varies by cycle.
        static double Phase(double s) => s % 10.0;
        // (int)(s/10) % 5 takes the values 0..4, giving depths 0.90, 0.93, 0.96, 0.99 and 1.02,
        // repeating every 50 s.
        static double Depth(double s) => 0.9 + 0.03 * ((int)(s / 10.0) % 5);
        // Brake ramps at 60 %/s and caps at 100, times the depth, and is only non-zero inside the
        // first 2 s of each cycle.
        Channel("Brake Pos", 50, "%", s => Phase(s) < 2 ? (float)(Math.Min(100, 60 * Phase(s)) * Depth(s)) : 0f);
        // Throttle ramps at 50 %/s from 2.5 s and reaches 100 at 4.5 s, so it is at full for 5.5
        // of every 10 s.
        Channel("Throttle Pos", 50, "%", s => Phase(s) >= 2.5 ? (float)Math.Min(100, 50 * (Phase(s) - 2.5)) : 0f);
        Channel("Steering Pos", 100, "deg", s => (float)(20 * Math.Sin(2 * Math.PI * s / 10.0)));
        Channel("G Force Lat", 10, "g", s => (float)(1.6 * Depth(s) * Math.Sin(2 * Math.PI * s / 10.0)));
        // Ground speed swings between 90 and 210 km/h.
        Channel("Ground Speed", 10, "km/h", s => (float)(150 + 60 * Math.Sin(2 * Math.PI * s / 10.0)));
        Channel("Fuel Level", 20, "l", s => FuelStart - FuelPerSecond * (float)s + (RefuelAt is { } r && s >= r ? RefuelLitres : 0f));
        // Wheel speed swings between 25 and 55 m/s; its minimum of 25 m/s is the 90 km/h that the
        // stats test expects.
        Wheels("Wheel Speed", 50, "m/s", (s, w) => (float)(40 + 15 * Math.Sin(2 * Math.PI * s / 10.0)));
        if (Tyres)
        {
            // The fronts (w < 2) read 180 kPa and the rears 176 kPa.
            Wheels("TyresPressure", 10, "kPa", (_, w) => w < 2 ? 180f : 176f);
            // FL runs hottest; the others a degree or two cooler.
            Wheels("TyresTempLeft", 10, "C", (_, w) => TyreTemps.L - w);
            // Each corner is one degree cooler than the previous, so the centre temperatures are
            // 86, 85, 84 and 83.
            Wheels("TyresTempCentre", 10, "C", (_, w) => TyreTemps.C - w);
            Wheels("TyresTempRight", 10, "C", (_, w) => TyreTemps.R - w);
            // Wear starts at 100 % and falls linearly by that corner's WearRate.
            Wheels("Tyres Wear", 10, "%", (s, w) => 100f - WearRate[w] * (float)s);
        }
        // Written last, so its rows follow the order of the Channel and Wheels calls, which puts
        // "Brake Pos" first.
        Append(conn, "channelsList", channels);
        return path;
    }

    private IEnumerable<double> Samples(int hz)
    {
        // Truncates, so with the default 456.3 s at 10 Hz there are 4563 samples, at times 0 to
        // 456.2.
        int n = (int)(Duration * hz);
        for (int i = 0; i < n; i++) yield return i / (double)hz;
    }

    private static void Exec(DuckDBConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each object array must give values in the table's column order. Only string, int, float and
    /// double values are handled.
    /// </summary>
    private static void Append(DuckDBConnection conn, string table, IEnumerable<object[]> rows)
    {
        using var appender = conn.CreateAppender(table);
        foreach (var values in rows)
        {
            var row = appender.CreateRow();
            foreach (var v in values)
            {
                switch (v)
                {
                    case string s: row.AppendValue(s); break;
                    case int i: row.AppendValue(i); break;
                    case float f: row.AppendValue(f); break;
                    case double d: row.AppendValue(d); break;
                }
            }
            row.EndRow();
        }
    }
}

/// <summary>A temp folder per test, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets a new, uniquely named folder under the system temp path.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("ixralin-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// A failure to delete is ignored, so cleanup never makes a test fail.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
