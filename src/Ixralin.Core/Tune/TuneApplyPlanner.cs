using System.Text;
using System.Text.RegularExpressions;
using Ixralin.Core.Ingest;

namespace Ixralin.Core.Tune;

/// <summary>
/// The end-to-end apply flow — session → track folder → baseline pick → deltas →
/// write the coach <see cref="SvmFile"/>. Planning only reads the car's .svm files; <see cref="Execute"/>
/// writes the coach file.
///
/// <para><b>Track folder</b> comes from <see cref="TrackFolderMap"/>; an unknown track returns
/// <see cref="ApplyStatus.NoTrackMapping"/> and the caller falls back to a manual folder pick.</para>
///
/// <para><b>Baseline pick</b> reads each candidate .svm's <c>VehicleClassSetting=</c> header and picks
/// the file whose class names best match what the session drove. Anyone can author sloppy sub-class
/// names, so we prefer the <i>most specific</i> match (most matching tokens) and break ties
/// toward a race file over a qualy file.</para>
/// </summary>
public static class TuneApplyPlanner
{
    /// <summary>
    /// Best-effort map from <c>session_metadata.track_name</c> to the Coaching-lab track folder.
    /// Extend as new tracks land.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TrackFolderMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Paul Ricard Circuit"] = "Paulricard",
            ["Circuit de Spa-Francorchamps"] = "Spa",
            ["Sebring"] = "Sebring",
            ["Monza"] = "Monza",
            ["Autodromo Enzo e Dino Ferrari"] = "Imola",
            ["Circuit de la Sarthe"] = "Lemans",
            ["Lusail International Circuit"] = "Qatar",
            ["Losail International Circuit"] = "Qatar",
        };

    /// <summary>Resolves a track folder: exact map hit, else loose containment (covers variant names),
    /// else a settings-root folder scan, else null.</summary>
    public static string? ResolveTrackFolder(string? trackName, string? settingsRoot = null)
    {
        // Map lookup uses the trimmed name with case-insensitive keys, so " monza " finds "Monza".
        if (string.IsNullOrWhiteSpace(trackName))
            return null;

        if (TrackFolderMap.TryGetValue(trackName.Trim(), out var folder))
            return folder;

        // Loose containment fallback: folder "Qatar" vs track "Lusail International Circuit" etc.
        // Also consider a settings-root scan so a never-seen track still lands in its folder when one
        // matches by name.
        var norm = NormalizeName(trackName);
        foreach (var (k, v) in TrackFolderMap)
        {
            var kn = NormalizeName(k);
            // Containment runs both ways on normalized strings, and the first map entry that
            // matches wins. Map enumeration order decides which folder is returned when several
            // keys overlap.
            if (norm.Contains(kn, StringComparison.Ordinal) || kn.Contains(norm, StringComparison.Ordinal))
                return v;
        }

        if (!string.IsNullOrWhiteSpace(settingsRoot) && Directory.Exists(settingsRoot))
        {
            string? best = null;
            var bestLen = 0;
            foreach (var dir in Directory.EnumerateDirectories(settingsRoot))
            {
                var name = Path.GetFileName(dir);
                var nn = NormalizeName(name);
                // Names shorter than 4 normalized characters are skipped, because a short name
                // would be contained in too many track names.
                if (nn.Length < 4) continue; // too short to distinguish safely
                if (norm.Contains(nn, StringComparison.Ordinal) || nn.Contains(norm, StringComparison.Ordinal))
                {
                    // The longest contained or containing folder name wins. Among equal lengths,
                    // the first one enumerated is kept.
                    if (nn.Length > bestLen) { best = name; bestLen = nn.Length; }
                }
            }
            if (best != null) return best;
        }

        return null;
    }

    /// <summary>
    /// Picks the baseline .svm under <c>&lt;settingsRoot&gt;/&lt;trackFolder&gt;</c> best matching the car.
    /// The file whose <c>VehicleClassSetting</c> class names match the most class tokens of
    /// <c>carName + " " + carClass</c> wins; ties prefer a race file. Null when no plausible baseline exists.
    /// </summary>
    public static string? ResolveBaseline(string settingsRoot, string trackFolder,
                                          string carName, string? carClass)
    {
        var folder = Path.Combine(settingsRoot, trackFolder);
        if (!Directory.Exists(folder))
            return null;

        // A null carClass interpolates as empty, so only carName tokens remain. If both give no
        // tokens, the method returns null without reading any files.
        var carTokens = Tokenize($"{carName} {carClass}");
        if (carTokens.Count == 0)
            return null;

        string? best = null;
        var bestScore = 0;
        var bestIsRace = false;

        foreach (var file in Directory.EnumerateFiles(folder, "*.svm"))
        {
            // Skip coach-generated files so reruns don't baseline off our own output.
            if (Path.GetFileName(file).EndsWith("_coach.svm", StringComparison.OrdinalIgnoreCase))
                continue;

            var header = ReadVehicleClassHeader(file);
            if (header == null)
                continue; // .svm without a class header — not addressable for this car

            var matched = Tokenize(header).Where(carTokens.Contains).ToList();
            var score = matched.Count;
            if (score == 0)
                continue;

            // Score counts all matched tokens, including generic ones, but a file qualifies only
            // if at least one match is non-generic. FilterForCar applies the same two checks, so a
            // file passes the filter exactly when ResolveBaseline would consider it.
            var matchedNonGeneric = matched.Where(t => !GenericClassTokens.Contains(t)).ToList();
            if (matchedNonGeneric.Count == 0)
                continue; // only generic naming glue matched — not car-specific evidence

            var isRace = LooksLikeRaceFile(file);
            // Strictly higher score replaces the current best; an equal score replaces it only
            // when the new file is race-like and the current best is not. So among equal-scoring
            // race files, or equal-scoring non-race files, the first one enumerated wins, and
            // enumeration order is not sorted.
            if (score > bestScore || (score == bestScore && isRace && !bestIsRace))
            {
                best = file;
                bestScore = score;
                bestIsRace = isRace;
            }
        }

        return best;
    }

    /// <summary>
    /// Every track-folder .svm worth offering in the baseline picker — coach outputs excluded.
    /// <see cref="BaselineOption.VehicleClass"/> is null for files without a <c>VehicleClassSetting</c> header.
    /// Returns empty when the folder doesn't exist.
    /// </summary>
    public static IReadOnlyList<BaselineOption> ListBaselines(string settingsRoot, string trackFolder)
    {
        var folder = Path.Combine(settingsRoot, trackFolder);
        if (!Directory.Exists(folder))
            return Array.Empty<BaselineOption>();

        var options = new List<BaselineOption>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.svm"))
        {
            var fileName = Path.GetFileName(file);
            // Coach-generated files are an apply target, never a baseline — listing them would invite
            // stacking coach-on-coach.
            if (fileName.EndsWith("_coach.svm", StringComparison.OrdinalIgnoreCase))
                continue;
            options.Add(new BaselineOption(
                Path: file,
                FileName: fileName,
                VehicleClass: ReadVehicleClassHeader(file),
                IsRace: IsRaceFileName(fileName)));
        }
        return options;
    }

    /// <summary>
    /// Options that carry class evidence specific to the car — same rule <see cref="ResolveBaseline"/>
    /// trusts: at least one car token matches AND at least one of those matches is non-generic.
    /// A GT3-only baseline must not pass for an LMP2 session. Empty input or empty car tokens → empty.
    /// </summary>
    public static IReadOnlyList<BaselineOption> FilterForCar(
        IReadOnlyList<BaselineOption> options, string carName, string? carClass)
    {
        ArgumentNullException.ThrowIfNull(options);

        var carTokens = Tokenize($"{carName} {carClass}");
        if (carTokens.Count == 0)
            return Array.Empty<BaselineOption>();

        var filtered = new List<BaselineOption>();
        foreach (var o in options)
        {
            // ListBaselines sets VehicleClass to null for files without a header, so those entries
            // never pass this filter.
            if (o.VehicleClass is null)
                continue; // defensive: a class-less entry can't be verified for this car
            var matched = Tokenize(o.VehicleClass).Where(carTokens.Contains).ToList();
            if (matched.Count == 0)
                continue;
            if (matched.All(GenericClassTokens.Contains))
                continue; // glue-only match, not car-specific
            filtered.Add(o);
        }
        return filtered;
    }

    /// <summary>
    /// Builds an apply plan from a session: resolves the track folder, picks the baseline and places the
    /// coach output in the track folder. A failed step returns its status with what was resolved so far.
    /// </summary>
    public static ApplyPlan BuildPlan(string duckdbPath, string settingsRoot,
                                      IReadOnlyList<TuneDelta> deltas)
    {
        ArgumentNullException.ThrowIfNull(deltas);

        // The reader is disposed at the end of the method, and the plan keeps only the metadata
        // values copied from it.
        using var session = new DuckDbSessionReader(duckdbPath);
        var meta = session.Metadata;

        var trackFolder = ResolveTrackFolder(meta.TrackName, settingsRoot);
        if (trackFolder == null)
            return new ApplyPlan(meta.TrackName, meta.CarName, null, null, null,
                deltas, ApplyStatus.NoTrackMapping);

        var baseline = ResolveBaseline(settingsRoot, trackFolder, meta.CarName, meta.CarClass);
        if (baseline == null)
            return new ApplyPlan(meta.TrackName, meta.CarName, trackFolder, null, null,
                deltas, ApplyStatus.NoBaselineFound);

        // Output name is "<sanitized car>_<folder>_coach.svm", e.g. car "Oreca 07" at folder "Spa"
        // gives "Oreca_07_Spa_coach.svm". The "_coach.svm" suffix is what ResolveBaseline and
        // ListBaselines skip, so changing it would let reruns pick their own output as a baseline.
        var outputPath = Path.Combine(settingsRoot, trackFolder, Sanitize(meta.CarName) + "_" + trackFolder + "_coach.svm");
        return new ApplyPlan(meta.TrackName, meta.CarName, trackFolder, baseline, outputPath,
            deltas, ApplyStatus.Ready);
    }

    /// <summary>
    /// Builds an apply plan from an arbitrary .svm path (baseline pickers, designers) — bypasses the
    /// baseline resolution a <see cref="BuildPlan"/> needs. The plan's <see cref="ApplyPlan.TrackFolder"/>
    /// is the session track's mapped folder when it maps to a known track, else the baseline's own parent
    /// folder name; the coach output is written next to the baseline.
    /// </summary>
    public static ApplyPlan BuildPlanFromBaseline(string duckdbPath, string baselineSvmPath,
                                                  IReadOnlyList<TuneDelta> deltas)
    {
        ArgumentNullException.ThrowIfNull(deltas);
        ArgumentException.ThrowIfNullOrWhiteSpace(baselineSvmPath);

        using var session = new DuckDbSessionReader(duckdbPath);
        var meta = session.Metadata;

        // When settingsRoot is null, the folder scan is skipped, so only map hits and containment
        // apply. Otherwise the baseline's parent directory name is used. The `!` assumes the path
        // has a parent directory.
        var trackFolder = ResolveTrackFolder(meta.TrackName, settingsRoot: null)
                          ?? Path.GetFileName(Path.GetDirectoryName(baselineSvmPath))!;
        // Output is written next to the chosen baseline, not under a settings root, so it lands in
        // whatever folder the caller picked.
        var outputPath = Path.Combine(Path.GetDirectoryName(baselineSvmPath)!, Sanitize(meta.CarName) + "_" + trackFolder + "_coach.svm");
        return new ApplyPlan(meta.TrackName, meta.CarName, trackFolder, baselineSvmPath, outputPath,
            deltas, ApplyStatus.Ready);
    }

    /// <summary>
    /// Loads the plan's baseline, applies deltas and writes the coach .svm. Only runs on
    /// <see cref="ApplyStatus.Ready"/> plans — anything else throws.
    /// </summary>
    public static IReadOnlyList<AppliedDelta> Execute(ApplyPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The null checks also reject a plan whose status says Ready but whose paths are missing,
        // which is why no path is dereferenced before this point.
        if (plan.Status != ApplyStatus.Ready || plan.BaselineSvmPath == null || plan.OutputSvmPath == null)
            throw new InvalidOperationException($"Plan is not ready to execute (status={plan.Status}).");

        var file = SvmFile.Load(plan.BaselineSvmPath);
        return SvmWriter.ApplyDeltas(file, plan.Deltas, plan.OutputSvmPath, plan.BaselineSvmPath);
    }

    /// <summary>The class string lives on a <c>VehicleClassSetting=</c> line in the .svm header. Stops at
    /// the first <c>[</c> section so a stray key deep in [GENERAL] can't masquerade as a class.</summary>
    private static string? ReadVehicleClassHeader(string path)
    {
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.TrimStart();
            if (line.StartsWith("VehicleClassSetting=", StringComparison.OrdinalIgnoreCase))
                return line["VehicleClassSetting=".Length..].Trim().Trim('"');
            // Reading stops at the first section header, so a file whose first line is a section
            // returns null.
            if (line.StartsWith('['))
                break; // left the header section
        }
        return null;
    }

    // " R" or "_R" counts only as a word of its own, so an "R" inside a word, or a word such as
    // "rain" or "Road", does not read as a race file.
    private static bool IsRaceFileName(string fileName) =>
        Regex.IsMatch(fileName, @"[ _]R(?![a-z])", RegexOptions.IgnoreCase)
        || fileName.Contains("race", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is stricter than IsRaceFileName: "_R" must be followed by "_" or end the name, while
    /// the picker flag also accepts " R", and "_R" followed by anything but a letter. The same
    /// file can therefore be race-like in the list but not in the tie-break.
    /// </summary>
    private static bool LooksLikeRaceFile(string path) =>
        Path.GetFileNameWithoutExtension(path) is { } n && (n.Contains("_R_", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith("_R", StringComparison.OrdinalIgnoreCase)
            || n.Contains("race", StringComparison.OrdinalIgnoreCase));

    // Delegates to shared CarTokenMatcher (Ixralin.Core.Tune) — Designer and planner must use identical matching.
    private static IReadOnlySet<string> GenericClassTokens => CarTokenMatcher.GenericTokens;

    private static IReadOnlySet<string> Tokenize(string s) => CarTokenMatcher.Tokenize(s);

    /// <summary>Delegates to <see cref="CarTokenMatcher.Normalize"/> for track-name and folder-scan matching.</summary>
    internal static string NormalizeName(string s) => CarTokenMatcher.Normalize(s);

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(invalid.Contains(ch) || ch == ' ' ? '_' : ch);
        // Spaces and invalid filename characters become "_", and leading or trailing underscores
        // are then trimmed. A name made only of such characters yields an empty string.
        return sb.ToString().Trim('_');
    }
}
