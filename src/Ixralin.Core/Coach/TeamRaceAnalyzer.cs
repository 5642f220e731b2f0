using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixralin.Core.Ingest;

namespace Ixralin.Core.Coach;

/// <summary>
/// Aggregates per-file driver analyses into a team-race view (multi-driver endurance). Each .duckdb file is
/// treated as one stint (one driver in one car). Reports per-driver pace/consistency/tire-wear, sequential
/// time placement (chain validation), and setup divergence — all from real .duckdb fields (BestLapS,
/// CleanMeanS, ConsistencySd, FlWearPctPerMin, FlTempAvgC, DriverName, CarName, SessionType) plus
/// recording_time. No fabrication: missing channels produce empty/zero aggregates, not synthetic values.
/// </summary>
public sealed class TeamRaceAnalyzer
{
    private const string WearCh = "Tyres Wear";        // 10 Hz
    private const int WearHz = 10;
    private const string TempCentreCh = "TyresTempCentre";
    private const string FuelCh = "Fuel Level";        // 20 Hz
    private const int FuelHz = 20;
    private const double ChainToleranceMin = 3d; // max gap/overlap between consecutive stints

    public TeamRaceReport Analyze(IEnumerable<string> duckdbPaths)
    {
        var engine = new CoachEngine();
        var stints = new List<StintRow>();
        var setupSamples = new List<(string Driver, string SetupHash)>();
        string trackName = "", carName = "", sessionType = "";

        foreach (var path in duckdbPaths)
        {
            using var reader = new DuckDbSessionReader(path);
            var md = reader.Metadata;
            var laps = reader.ReadCompletedLaps();
            if (laps.Count == 0) continue; // a file with no completed laps belongs to no stint (e.g. lobby only)
            if (trackName.Length == 0) trackName = md.TrackName;
            if (carName.Length == 0) carName = md.CarName;
            if (sessionType.Length == 0) sessionType = md.SessionType;

            var driverSig = engine.Analyze(path).Signature;
            // Because laps.Count > 0 is guaranteed here, any zero mean comes only from having no
            // positive lap durations.
            var (meanS, sdS) = ComputeCleanPace(laps);      // robust to installation/lobby-contaminated duration files
            var recTime = ParseRecordingTime(md.RecordingTime);

            // TireWear: map the last completed lap end back onto the 10 Hz wear samples via the recording anchor.
            var wear = reader.ReadWheelChannel(WearCh, WearHz).ToList();
            double durationMin;
            double flWearPctPerMin;
            if (wear.Count > 0)
            {
                // Duration comes from the wear sample count, not from lap times. Example: 36000
                // samples / 10 Hz / 60 = 60 min. It also sets each stint's end time in CheckChain,
                // so a stint with no wear channel counts as zero minutes long.
                durationMin = wear.Count / (double)WearHz / 60d;
                var anchorS = reader.RecordingAnchorSeconds;
                var lastLapEndS = laps[^1].EndedAtSeconds;
                // Wear sample index = seconds since the recording anchor × 10 Hz. Example: a last
                // lap ending 1800.04 s after the anchor maps to index 18000.
                var lastIdx = (int)Math.Round((lastLapEndS - anchorS) * WearHz);
                // A lap end outside the recorded wear window is clamped to the first or last
                // sample instead of indexing out of range.
                lastIdx = Math.Clamp(lastIdx, 0, wear.Count - 1);
                var startFl = wear[0].Item2;
                var endFl = wear[lastIdx].Item2;
                // The front-left wear lost up to the last lap end is divided by the time to that
                // sample. Example: 100 → 88 over the first 60 min gives 0.2 per minute.
                var wearMin = lastIdx / (double)WearHz / 60d;
                flWearPctPerMin = wearMin > 0 ? (startFl - endFl) / wearMin : 0;
            }
            else
            {
                durationMin = 0d;
                flWearPctPerMin = 0;
            }

            var flTempAvgC = reader.ReadWheelAverages(TempCentreCh).Item1;

            // Total fuel burn is accumulated from the 20 Hz Fuel-Level trace: each decrement is burn,
            // a rise is a refuel and contributes zero.
            var fuelTotalBurned = SumFuelBurn(reader);

            // Order is 0 here and is assigned only after all files are sorted by recording time.
            stints.Add(new StintRow(0, md.DriverName, md.CarName, recTime, durationMin, laps.Count,
                driverSig.BestLapS, meanS, sdS, flWearPctPerMin, flTempAvgC, fuelTotalBurned));
            setupSamples.Add((md.DriverName, HashSetup(md.CarSetupJson)));
        }

        // Stints in time order, 1-based, regardless of input file order.
        var ordered = stints.OrderBy(s => s.RecordingTimeUtc).Select((s, i) => s with { Order = i + 1 }).ToList();

        var (chainOk, chainDetail) = CheckChain(ordered);
        var profiles = BuildProfiles(ordered);
        var (setupOk, setupNote) = CheckSetup(setupSamples);

        return new TeamRaceReport(trackName, carName, sessionType, ordered.Count, ordered, profiles,
            chainOk, chainDetail, setupOk, setupNote);
    }

    // Clean pace robust to installation laps (huge first laps) and lobby/qualifying-contaminated durations:
    // positive lap times, median over the positive set, drop laps > 1.07 × median, then mean (and sample SD) of the rest.
    private static (double Mean, double Sd) ComputeCleanPace(IReadOnlyList<Ixralin.Core.Telemetry.LapTime> laps)
    {
        var durations = laps.Select(l => l.DurationSeconds).Where(d => d > 0d).ToList();
        if (durations.Count == 0) return (0d, 0d);
        var median = Median(durations);
        // The cutoff is relative to the median. Example: a median of 100 s keeps laps up to 107 s.
        // The median itself always passes, so clean is never empty once durations is non-empty.
        var clean = durations.Where(d => d <= median * 1.07d).ToList();
        if (clean.Count == 0) return (0d, 0d);
        var mean = clean.Average();
        if (clean.Count < 2) return (mean, 0d);
        // The sample variance divides by n − 1, which is why at least two clean laps are required.
        var avgSq = clean.Sum(d => (d - mean) * (d - mean)) / (clean.Count - 1);
        return (mean, Math.Sqrt(avgSq));
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        var n = sorted.Length;
        var mid = n / 2;
        // For an even count this averages the two middle values. Example: {90, 92, 95, 99} gives
        // 93.5.
        return n % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2d : sorted[mid];
    }

    /// <summary>
    /// Total fuel burned across the stint, computed from the 20 Hz Fuel-Level trace: each decrement is burn,
    /// a rise is a refuel and contributes zero, and successive burns sum across refuel events.
    /// </summary>
    private static double SumFuelBurn(DuckDbSessionReader reader)
    {
        double burned = 0d;
        float? prev = null;
        foreach (var sample in reader.ReadChannel(FuelCh, FuelHz))
        {
            var level = sample.Item2;
            if (prev is null) { prev = level; continue; }
            var delta = level - prev.Value; // negative = fuel burned; positive = refuel
            // A rise in level is a refuel and is skipped, so burn keeps adding up across pit
            // stops. Example: 50→40, refuel to 80, then 80→70 gives 20.
            if (delta < 0f) burned += -delta; // skip upward deltas (refuel); burn contributes only when level decreased
            prev = level;
        }
        return burned;
    }

    private static (bool Ok, string Detail) CheckChain(IReadOnlyList<StintRow> stints)
    {
        if (stints.Count <= 1)
            return (true, $"Single stint ({stints.Count}); no chain to verify.");

        var notes = new List<string>();
        var maxGap = 0d;
        var ok = true;
        for (int i = 1; i < stints.Count; i++)
        {
            var prev = stints[i - 1];
            var curr = stints[i];
            var prevEnd = prev.RecordingTimeUtc.AddMinutes(prev.DurationMin);
            // A positive gap means the next stint started after the previous one ended, and a
            // negative gap means they overlap. Both are judged by absolute value against the
            // 3-minute tolerance.
            var gap = (curr.RecordingTimeUtc - prevEnd).TotalMinutes;
            maxGap = Math.Max(maxGap, Math.Abs(gap));
            if (Math.Abs(gap) > ChainToleranceMin)
            {
                ok = false;
                var kind = gap > 0 ? "gap" : "overlap";
                notes.Add($"stint {prev.Order}->{curr.Order}: {Math.Abs(gap):0.0}m {kind}");
            }
        }

        return ok
            ? (true, $"Seamless: each stint starts when the prior ends (max drift {maxGap:0.0}m, within {ChainToleranceMin:0.0}m tolerance over {stints.Count} stints).")
            : (false, $"Not seamless ({stints.Count} stints): " + string.Join("; ", notes) + $". Max drift {maxGap:0.0}m.");
    }

    private static IReadOnlyList<DriverProfile> BuildProfiles(IReadOnlyList<StintRow> stints)
    {
        var byDriver = stints.GroupBy(s => s.Driver)
            .Select(g => new
            {
                Driver = g.Key,
                BestLapS = g.Min(s => s.BestLapS),
                // The mean of the stints' clean paces; a stint without one (0) is left out.
                CleanMeanS = g.Select(s => s.CleanMeanS).Where(m => m > 0).DefaultIfEmpty().Average(),
                ConsistencySd = g.Average(s => s.ConsistencySd),
                FlWearPctPerMin = g.Average(s => s.FlWearPctPerMin),
                FlTempAvgC = g.Average(s => s.FlTempAvgC),
            }).ToList();
        if (byDriver.Count == 0) return Array.Empty<DriverProfile>();

        // On ties, OrderBy is stable, so the first driver group in stint order wins. The fastest
        // label is checked before saver, so a driver who is both is called fastest.
        var fastest = byDriver.OrderBy(d => d.BestLapS).First().Driver;
        var saver = byDriver.OrderBy(d => d.FlWearPctPerMin).First().Driver;

        return byDriver.Select(d => new DriverProfile(
            d.Driver, d.BestLapS, d.CleanMeanS, d.ConsistencySd, d.FlWearPctPerMin, d.FlTempAvgC,
            byDriver.Count == 1 ? "balanced anchor"
                 : d.Driver == fastest ? "raw speed, high tire load"
                 : d.Driver == saver ? "tire saver"
                 : "balanced anchor")).OrderBy(d => d.BestLapS).ToList();
    }

    private static (bool Ok, string Note) CheckSetup(IReadOnlyList<(string Driver, string SetupHash)> setups)
    {
        // Empty/unreadable car_setup across all samples → we genuinely have no basis to claim a match.
        var present = setups.Where(s => s.SetupHash.Length > 0).ToList();
        // Files whose setup hashes to "" are ignored. If none remain, the result is false with a
        // note rather than claiming a match.
        if (present.Count == 0)
            return (false, "No CarSetup blobs present in the files; cannot compare setups.");

        var distinct = present.Select(s => s.SetupHash).Distinct().Count();
        // Ok is true only when the setups differ. One distinct hash reports false even though the
        // setups agree.
        if (distinct <= 1)
            return (false, $"All {present.Count} stints ran an identical CarSetup (single distinct setup hash).");

        var byDriver = present.GroupBy(s => s.Driver)
            .Select(g => $"{g.Key}: {g.Select(x => x.SetupHash).Distinct().Count()} setup(s)").ToList();
        return (true, $"{distinct} distinct CarSetups across {present.Count} stints ({string.Join(", ", byDriver)}). Drivers ran materially different setups.");
    }

    /// <summary>
    /// Stable summary of a car's setup: parse CarSetup JSON, keep object entries whose <c>value</c> is numeric,
    /// canonicalize as sorted "{name}={raw}" pairs joined by ';', and SHA-256 the UTF-8 string.
    /// Returns "" when the JSON is missing, unparseable or holds no numeric settings.
    /// </summary>
    private static string HashSetup(string carSetupJson)
    {
        if (string.IsNullOrWhiteSpace(carSetupJson)) return "";

        JsonDocument doc;
        try { doc = JsonDocument.Parse(carSetupJson); }
        catch (JsonException) { return ""; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return "";
            // Ordinal sorting makes the canonical string independent of JSON property order and
            // culture, so identical setups hash identically.
            var pairs = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in doc.RootElement.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                if (!entry.Value.TryGetProperty("value", out var valueEl)) continue;
                if (valueEl.ValueKind != JsonValueKind.Number) continue; // only numeric-payload entries
                // The raw number text is kept, so 1.0 and 1 hash differently. A duplicate property
                // name keeps the last value.
                pairs[entry.Name] = valueEl.GetRawText();
            }
            if (pairs.Count == 0) return "";

            var canonical = string.Join(";", pairs.Select(kv => $"{kv.Key}={kv.Value}"));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        }
    }

    /// <summary>
    /// recording_time is e.g. "2026-05-14T20_09_25Z" — the trailing 'Z' marks UTC but '_' stands in for ':'.
    /// Normalize each time portion ('_' → ':') and parse as a UTC instant. Returns DateTime.MinValue if unparseable.
    /// </summary>
    private static DateTime ParseRecordingTime(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return DateTime.MinValue;
        var s = raw.Trim();
        var t = s.IndexOf('T');
        if (t >= 0)
        {
            var datePart = s[..t];
            // Only the time portion is rewritten, so the dashes in the date stay intact. Example:
            // "2026-05-14T20_09_25Z" becomes "2026-05-14T20:09:25Z".
            var timePart = s[(t + 1)..].Replace('_', ':');
            s = datePart + "T" + timePart;
        }
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }
}
