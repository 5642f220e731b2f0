/*
 * Reads a race results XML document into a ParsedResults object: track fields and a finish time
 * from the RaceResults element, plus one ResultsSession per child element that holds Driver rows.
 * Parse finds RaceResults and pulls the track text with FirstValue. It then turns each Driver
 * element into a ResultsDriverRow through Child and the number and flag helpers. Missing or
 * unparseable values become null rather than errors; only malformed XML or a missing root or
 * RaceResults element stops parsing.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Ixralin.Core.Results;

/// <summary>
/// Parser for a rF2/LMU race results XML file. The tree is walked by
/// local name so the parser tolerates differently named session elements.
/// </summary>
public static class ResultsParser {
    /// <summary>
    /// Reads the whole file into memory and hands the text to Parse, so file errors and parse
    /// errors both reach the caller as exceptions.
    /// </summary>
    public static ParsedResults ParseFile(string path) => Parse(File.ReadAllText(path));

    public static ParsedResults Parse(string xml) {
        var doc  = XDocument.Parse(xml);
        var root = doc.Root ?? throw new FormatException("empty XML document");
        // RaceResults may be the root itself or nested at any depth; when nested, the first one in
        // document order is used.
        var results = LocalName(root) == "RaceResults"
            ? root
            : root.Descendants().FirstOrDefault(e => LocalName(e) == "RaceResults")
                ?? throw new FormatException("no RaceResults element");

        // FirstValue searches all descendants, so these track fields are found even when they sit
        // inside a session element.
        var track = new ParsedResults {
            TrackVenue = FirstValue(results, "TrackVenue"),
            TrackCourse = FirstValue(results, "TrackCourse"),
            TimeString = FirstValue(results, "TimeString"),
        };
        // FinishedAt stays null when TimeString is missing or fits neither parse attempt.
        track.FinishedAt = ParseTimeString(track.TimeString);

        // Walk Race/Qualify/Practice/etc. children. A session element has
        // Driver children.
        foreach (var session in results.Elements()) {
            // Only direct Driver children count; Driver elements nested deeper are not collected.
            var drivers = session.Elements().Where(e => LocalName(e) == "Driver").ToList();
            // Children without any Driver, such as the track fields themselves, are skipped and
            // never become sessions.
            if (drivers.Count == 0) continue;
            // The session type is the element's local name, so a Race element yields SessionType
            // "Race" and IsRace true.
            var s = new ResultsSession { SessionType = LocalName(session) };
            foreach (var d in drivers) s.Drivers.Add(ParseDriver(d));
            track.Sessions.Add(s);
        }

        return track;
    }

    /// <summary>
    /// Each field is null when its element is missing, blank or unparseable; Car falls back to
    /// VehName only when CarType is missing or blank, because Child turns blank text into null.
    /// </summary>
    private static ResultsDriverRow ParseDriver(XElement d) => new() {
        Name           = Child(d, "Name"),
        Car            = Child(d, "CarType") ?? Child(d, "VehName"),
        CarClass       = Child(d, "CarClass"),
        Position       = ParseInt(Child(d, "Position")),
        ClassPosition  = ParseInt(Child(d, "ClassPosition")),
        Laps           = ParseInt(Child(d, "Laps")),
        BestLapTime    = ParseDouble(Child(d, "BestLapTime")),
        FinishStatus   = Child(d, "FinishStatus"),
        IsPlayer       = IsTruthy(Child(d, "isPlayer")),
    };

    // ---- Helpers ---------------------------------------------------------

    private static string LocalName(XElement e) => e.Name.LocalName;

    /// <summary>First non-empty value of the named element anywhere under <paramref name="scope"/>.</summary>
    private static string? FirstValue(XElement scope, string name) {
        foreach (var e in scope.Descendants().Where(x => LocalName(x) == name)) {
            var v = e.Value?.Trim();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Unlike FirstValue, this looks only at direct children and takes the first match even when
    /// its text is blank, returning null in that case.
    /// </summary>
    private static string? Child(XElement parent, string name) {
        var e = parent.Elements().FirstOrDefault(x => LocalName(x) == name);
        var v = e?.Value?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>
    /// Invariant culture keeps parsing independent of the machine locale; null or non-numeric input
    /// gives null.
    /// </summary>
    private static int? ParseInt(string? s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static double? ParseDouble(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Only "1" or "true" in any letter case count as true; null, "0" and anything else give false.
    /// </summary>
    private static bool IsTruthy(string? s) => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parse rF2 TimeString format "yyyy/MM/dd HH:mm:ss".</summary>
    private static DateTime? ParseTimeString(string? s) {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The exact pattern is tried first, so "2024/05/01 14:30:00" reads unambiguously as
        // year/month/day.
        if (DateTime.TryParseExact(s, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var exact)) return exact;
        // A looser invariant parse catches other layouts before giving up with null.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var loose)) return loose;
        return null;
    }
}

/// <summary>
/// Sessions keep document order; any of the string fields may be null when the file lacks them.
/// </summary>
public sealed class ParsedResults {
    public List<ResultsSession> Sessions { get; } = new();
    /// <summary>rF2 <c>&lt;TrackVenue&gt;</c> — human-readable track/venue name.</summary>
    public string? TrackVenue { get; set; }
    public string? TrackCourse { get; set; }
    /// <summary>Raw <c>&lt;TimeString&gt;</c> value as it appeared.</summary>
    public string? TimeString { get; set; }
    /// <summary><see cref="TimeString"/> parsed into a DateTime, or null when unparseable.</summary>
    public DateTime? FinishedAt { get; set; }
}

/// <summary>
/// SessionType defaults to an empty string rather than null, so IsRace can be read safely on a new
/// instance.
/// </summary>
public sealed class ResultsSession {
    public string SessionType { get; set; } = "";   // "Practice 1", "Race", "Qualify", etc.
    /// <summary>
    /// The prefix test ignores letter case, so any type that begins with "race" counts as a race.
    /// </summary>
    public bool IsRace => SessionType.StartsWith("Race", StringComparison.OrdinalIgnoreCase);
    public List<ResultsDriverRow> Drivers { get; } = new();
}

/// <summary>
/// A null numeric field means the value was absent or unparseable, not zero.
/// </summary>
public sealed class ResultsDriverRow {
    public string? Name          { get; set; }
    public string? Car           { get; set; }
    public string? CarClass      { get; set; }
    public int?    Position      { get; set; }
    public int?    ClassPosition { get; set; }
    public int?    Laps          { get; set; }
    public double? BestLapTime   { get; set; }
    public string? FinishStatus  { get; set; }
    public bool    IsPlayer      { get; set; }
}
