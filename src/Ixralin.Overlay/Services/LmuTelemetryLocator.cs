using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Finds LMU's per-session DuckDB output folder.
///
/// Default install layout is
/// <c>&lt;game&gt;\UserData\Telemetry\</c>, but users put games anywhere —
/// Steam libraries on other drives, custom Steam folders, etc.
/// Best-effort resolver:
///
/// 1. Steam library roots: HKCU registry <c>Software\Valve\Steam → SteamPath</c>
///    and every <c>"path"</c> entry in <c>libraryfolders.vdf</c>, each
///    checked for <c>steamapps/common/&lt;LMU&gt;</c>.
/// 2. Drive sweep: every ready drive's root, checked against the
///    same three relative paths.
///
/// The first Telemetry folder holding .duckdb files wins; otherwise the
/// first existing Telemetry folder is returned, or null if none is found.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LmuTelemetryLocator
{
    private const string GameDir = "Le Mans Ultimate";
    private static readonly string TelemetryRel = Path.Combine("UserData", "Telemetry");

    /// <summary>
    /// Returns null on any exception, including a failure partway through enumerating candidates.
    /// </summary>
    public static string? Resolve()
    {
        try
        {
            // A Telemetry folder that already holds .duckdb files is the
            // strongest signal that this is the live LMU data dir, and wins
            // at once. Otherwise the first existing Telemetry folder under
            // any candidate is the fallback, even if LMU hasn't run a
            // session there yet.
            string? fallback = null;
            foreach (var root in CandidateGameRoots())
            {
                var candidate = Path.Combine(root, TelemetryRel);
                if (!Directory.Exists(candidate)) continue;
                if (fallback is null) fallback = candidate;
                // The roots are produced lazily, so a match found among the Steam libraries never
                // triggers the drive sweep.
                if (Directory.EnumerateFiles(candidate, "*.duckdb").Any())
                    return candidate;
            }
            return fallback;
        }
        catch
        {
            // Any IO/permission failure just yields no result.
        }
        return null;
    }

    /// <summary>LMU's UserData/player folder, beside the given UserData/Telemetry folder.</summary>
    public static string PlayerFolder(string telemetryFolder) =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(telemetryFolder))!, "player");

    private static IEnumerable<string> CandidateGameRoots()
    {
        // Stops the same folder from being checked twice when a Steam library matches a drive-root
        // layout. The comparison ignores case to match Windows paths.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Steam libraries
        foreach (var lib in SteamLibraryRoots())
        {
            var p = Path.Combine(lib, "steamapps", "common", GameDir);
            if (seen.Add(p)) yield return p;
        }

        // 2. Every drive's root × known relative paths
        var layouts = new[]
        {
            Path.Combine("SteamLibrary", "steamapps", "common", GameDir),
            Path.Combine("Program Files (x86)", "Steam", "steamapps", "common", GameDir),
            Path.Combine("Steam", "steamapps", "common", GameDir),
        };
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready, such as empty optical drives, are skipped because reading
            // their root would throw.
            if (!drive.IsReady) continue;
            foreach (var rel in layouts)
            {
                var p = Path.Combine(drive.RootDirectory.FullName, rel);
                if (seen.Add(p)) yield return p;
            }
        }
    }

    /// <summary>Returns the Steam install path plus every library path
    /// listed in libraryfolders.vdf as <c>"path"</c> entries.</summary>
    private static List<string> SteamLibraryRoots()
    {
        var roots = new List<string>();
        string? steamPath = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            steamPath = key?.GetValue("SteamPath") as string;
        }
        catch
        {
            // Registry unavailable.
        }
        // When there is no Steam registry entry, only the drive sweep runs.
        if (string.IsNullOrWhiteSpace(steamPath))
            return roots;

        // SteamPath uses forward slashes in the registry ("D:/SteamLibrary").
        // Normalise to backslashes for the rest of the resolver.
        steamPath = steamPath.Replace('/', '\\');
        // The Steam install path itself counts as a library. Steam's default library is under it.
        roots.Add(steamPath);

        try
        {
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                var text = File.ReadAllText(vdf);
                // VDF is JSON-ish — entries look like:
                //     "path"	"D:\\SteamLibrary"
                // Double backslash is the formatter's escape for one backslash.
                foreach (Match m in Regex.Matches(text, "\"path\"\\s*\"([^\"]+)\""))
                {
                    // Collapses the escaped doubled backslash in VDF strings back to one
                    // separator.
                    var p = m.Groups[1].Value.Replace("\\\\", "\\");
                    if (!string.IsNullOrWhiteSpace(p))
                        roots.Add(p);
                }
            }
        }
        catch
        {
            // Unreadable VDF; ignore.
        }

        return roots;
    }
}
