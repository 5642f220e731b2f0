/*
 * Watches a folder for new .duckdb session files, reads a summary from each one and passes it on.
 * Start creates a FileSystemWatcher and also scans files already in the folder in the background.
 * Both paths feed TryIngest, which handles one file at a time under a single-slot semaphore; that
 * semaphore also guards the processed-path set and the retry counts. Each ingest waits for the
 * file size to settle, may mirror the file, reads metadata and lap totals through ExtractSummary,
 * and saves the path to the config. It then posts the summary, may upload the file to a team, and
 * raises FileImported. IO and DuckDB failures raise Error and schedule delayed retries.
 */
using System.IO;
using System.Runtime.Versioning;
using DuckDB.NET.Data;

namespace Ixralin.Overlay.Services;

[SupportedOSPlatform("windows")]
internal sealed class DuckDbWatcher : IDisposable
{
    private FileSystemWatcher? _fsw;
    /// <summary>
    /// Paths already taken this run or in earlier runs, compared case-insensitively. Read and
    /// written only while _ingestGate is held.
    /// </summary>
    private readonly HashSet<string> _processed = new(StringComparer.OrdinalIgnoreCase);
    private readonly IxralinClient _ixralin;
    private readonly AppConfig _config;
    /// <summary>
    /// Single-slot gate that serialises every ingest and the scan's pre-check. It stays held
    /// through the size-settling delays and the network calls, so one slow file delays the next.
    /// </summary>
    private readonly SemaphoreSlim _ingestGate = new(1, 1);
    /// <summary>
    /// Retries already scheduled for each path. Touched only inside TryIngest's catch block, which
    /// runs before the finally releases the gate.
    /// </summary>
    private readonly Dictionary<string, int> _retryCounts = new(StringComparer.OrdinalIgnoreCase);

    public event Action<ImportedFile>? FileImported;
    public event Action<string>? Error;

    public DuckDbWatcher(IxralinClient ixralin, AppConfig config)
    {
        _ixralin = ixralin;
        _config = config;
        // Seeding from the saved list means files imported in earlier runs are skipped by both the
        // startup scan and watcher events.
        foreach (var p in config.ImportedPaths) _processed.Add(p);
    }

    public void Start(string folder)
    {
        // Calling Start again replaces the current watcher instead of running a second one
        // alongside it.
        Stop();
        if (!Directory.Exists(folder))
        {
            Error?.Invoke($"folder not found: {folder}");
            return;
        }
        _fsw = new FileSystemWatcher(folder, "*.duckdb")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
            IncludeSubdirectories = false,
        };
        // Created and Renamed both lead to a fresh ingest, so a rename that produces a .duckdb
        // name is handled like a new file.
        _fsw.Created += async (_, e) => await TryIngest(e.FullPath);
        _fsw.Renamed += async (_, e) => await TryIngest(e.FullPath);
        // The scan runs in the background so Start returns at once. Overlap with watcher events is
        // settled by the gate.
        _ = Task.Run(() => ScanExistingAsync(folder));
    }

    private async Task ScanExistingAsync(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(folder, "*.duckdb"))
        {
            // Pre-check only, under the gate as watcher events add to the set. TryIngest re-checks
            // under the gate, so a file reported by both the scan and an event is ingested once.
            await _ingestGate.WaitAsync();
            try { if (_processed.Contains(file)) continue; }
            finally { _ingestGate.Release(); }
            await TryIngest(file);
        }
    }

    public void Stop()
    {
        if (_fsw is null) return;
        // Events are switched off before disposal. Ingests already running and retries already
        // scheduled are not cancelled here.
        _fsw.EnableRaisingEvents = false;
        _fsw.Dispose();
        _fsw = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Watcher events and the scan use this overload, so they always go through the duplicate
    /// check.
    /// </summary>
    private async Task TryIngest(string path) => await TryIngest(path, isRetry: false);

    private async Task TryIngest(string path, bool isRetry)
    {
        // The gate is held for the whole ingest, including the early returns, which release it
        // through the finally block.
        await _ingestGate.WaitAsync();
        try
        {
            // Only add on fresh ingest. On retry the path was already added
            // on the original attempt; re-running Add would no-op and then
            // every Add-side-effect (mirror, post, team-upload) would be
            // skipped on retry — defeating the retry entirely.
            if (!isRetry && !_processed.Add(path))
                return;
            // Skip files that are already sitting inside the configured
            // mirror folder, so the watcher never picks up the mirror's
            // own output as new sessions and re-mirrors them.
            if (IsUnderMirrorFolder(path))
                return;
            // Starting at -1 means the first poll can never count as settled.
            long lastSize = -1;
            // Polls up to 12 times, 500 ms apart, until a non-zero size repeats. For sizes 0,
            // 4096, 8192, 8192 it stops on the fourth poll after 1.5 s. If the size never settles,
            // the ingest goes ahead after about 6 s.
            for (int i = 0; i < 12; i++)
            {
                // A file that vanishes ends the ingest quietly. Its path stays in _processed, so
                // later events for it this run are ignored.
                if (!File.Exists(path)) return;
                var info = new FileInfo(path);
                if (info.Length > 0 && info.Length == lastSize) break;
                lastSize = info.Length;
                await Task.Delay(500);
            }

            // Mirroring is optional. A mirror failure is only logged and does not stop the import.
            if (!string.IsNullOrWhiteSpace(_config.MirrorFolder))
            {
                try
                {
                    MirrorService.Mirror(path, _config.MirrorFolder);
                    RemoteLog.Info("mirror",
                        "mirrored",
                        new { file = Path.GetFileName(path) });
                }
                catch (Exception mex)
                {
                    RemoteLog.Error("mirror", mex.Message,
                        new { file = Path.GetFileName(path) });
                }
            }

            // An exception from ExtractSummary skips everything below and goes to the catch block,
            // where it may lead to a retry.
            var summary = ExtractSummary(path);

            // The path is saved only after the summary has been read, so a file that fails to open
            // is scanned again on the next start. The Contains check keeps retries from adding
            // duplicates.
            if (!_config.ImportedPaths.Contains(path))
            {
                _config.ImportedPaths.Add(path);
                _config.Save();
            }

            // The post and the team upload need a registered client. Without one, the file is
            // still recorded locally and FileImported still fires.
            if (_ixralin.Registered)
            {
                await _ixralin.PostImportedFileAsync(new ImportedFilePayload
                {
                    FileName          = summary.FileName,
                    FilePath          = summary.FilePath,
                    FileSizeBytes     = summary.FileSizeBytes,
                    RecordingTimeUtc  = summary.RecordingTimeUtc,
                    DriverName        = summary.DriverName,
                    Car               = summary.Car,
                    CarClass          = summary.CarClass,
                    Track             = summary.Track,
                    TrackLayout       = summary.TrackLayout,
                    Weather           = summary.Weather,
                    SessionType       = summary.SessionType,
                    LapCount          = summary.LapCount,
                    BestLapS          = summary.BestLapS,
                    InvalidatedCount  = summary.InvalidatedCount,
                });

                // Runs only after the post has finished. It catches its own failures, so a failed
                // upload never blocks FileImported.
                await TryTeamUpload(summary);
            }

            // Subscribers run while the gate is still held.
            FileImported?.Invoke(summary);
        }
        catch (Exception ex)
        {
            Error?.Invoke($"{Path.GetFileName(path)}: {ex.Message}");
            // A failure while logging is swallowed so that the retry scheduling below still runs.
            try { RemoteLog.Error("ingest", ex.Message,
                    new { file = Path.GetFileName(path) }); }
            catch { }

            // A locked or half-written file is the common case: an IOException, or the
            // DuckDBException that DuckDB throws for both. Retry up to 5x at 60s intervals before
            // giving up.
            if (ex is IOException or DuckDBException)
            {
                // The count starts at 0. Failures one to five store 1 to 5 and each schedule a
                // retry; the sixth failure sees 5 and stops. That gives at most six attempts per
                // path this run.
                var n = _retryCounts.TryGetValue(path, out var c) ? c : 0;
                if (n < 5)
                {
                    _retryCounts[path] = n + 1;
                    // The retry is detached, and the finally block releases the gate before the 60
                    // s wait. The retry then queues for the gate like any other ingest.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(60));
                        await TryIngest(path, isRetry: true);
                    });
                }
            }
        }
        finally
        {
            _ingestGate.Release();
        }
    }

    /// <summary>
    /// Returns true only for paths strictly inside the mirror folder. An unset folder or any path
    /// error returns false.
    /// </summary>
    private bool IsUnderMirrorFolder(string path)
    {
        var mirror = _config.MirrorFolder;
        if (string.IsNullOrWhiteSpace(mirror)) return false;
        try
        {
            // GetFullPath normalises ./, ..\, double separators, and a
            // trailing slash, so both sides end up in the same canonical
            // shape and a StartsWith compare is reliable.
            var fullPath = Path.GetFullPath(path);
            var fullMirror = Path.GetFullPath(mirror).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Mirror "D:\Mirror\" is trimmed to "D:\Mirror", and "D:\Mirror\a.duckdb" matches.
            // Adding the separator keeps a sibling such as "D:\MirrorOld\a.duckdb" from matching.
            return fullPath.StartsWith(fullMirror + Path.DirectorySeparatorChar,
                                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task TryTeamUpload(ImportedFile summary)
    {
        try
        {
            if (!_ixralin.Registered) return;
            if (!_config.TeamUploadEnabled) return;
            // Skips when no team is set or the id is the empty Guid.
            if (_config.TeamUploadTeamId is not Guid teamId || teamId == Guid.Empty) return;
            if (summary.LapCount <= 0) return;
            // Files over 500 MiB (524,288,000 bytes) are not uploaded.
            if (summary.FileSizeBytes > 500L * 1024 * 1024) return;
            await _ixralin.UploadDuckDbToTeamAsync(teamId, summary.FilePath, BuildTeamPayload(summary));
        }
        catch (Exception ex)
        {
            // Upload failures go only to the crash log and never reach the ingest's retry logic.
            CrashLog.Write("TryTeamUpload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the summary for a team upload. Driver name, local path and invalidated count are left
    /// out.
    /// </summary>
    internal static TeamFilePayload BuildTeamPayload(ImportedFile s)
        => new()
        {
            FileName         = s.FileName,
            Track            = s.Track,
            SessionType      = s.SessionType,
            RecordingTimeUtc = s.RecordingTimeUtc,
            Car              = s.Car,
            CarClass         = s.CarClass,
            TrackLayout      = s.TrackLayout,
            Weather          = s.Weather,
            LapCount         = s.LapCount,
            BestLapS         = s.BestLapS,
            FileSizeBytes    = s.FileSizeBytes,
        };

    /// <summary>
    /// Pull metadata rows + lap-count summary from a .duckdb file.
    ///
    /// Read-only open (<c>ACCESS_MODE=READ_ONLY</c>) so we never block
    /// LMU's writer. Each <c>DuckDBConnection</c> / <c>DuckDBCommand</c>
    /// block is <c>using</c>-wrapped so nothing leaks when a read throws.
    /// </summary>
    internal static ImportedFile ExtractSummary(string path)
    {
        // The size is read before the database opens, so it reflects the file at that moment.
        var info = new FileInfo(path);
        var summary = new ImportedFile
        {
            FilePath      = path,
            FileName      = info.Name,
            FileSizeBytes = info.Length,
        };

        // READ_ONLY so opening the file does not try to take a write lock
        // that conflicts with the game's writer.
        using var conn = new DuckDBConnection($"DataSource={path};ACCESS_MODE=READ_ONLY");
        // If the open fails, the exception goes to TryIngest, which decides whether to retry.
        conn.Open();

        using (var metaCmd = conn.CreateCommand())
        {
            metaCmd.CommandText = "SELECT key, value FROM metadata";
            using var reader = metaCmd.ExecuteReader();
            while (reader.Read())
            {
                string key   = reader.GetString(0);
                // A NULL value becomes "", so a present key always sets a non-null string.
                string value = reader.IsDBNull(1) ? "" : reader.GetString(1);
                // Keys not listed are ignored. If a key repeats, the last row wins.
                switch (key)
                {
                    case "DriverName":       summary.DriverName       = value; break;
                    case "RecordingTime":
                        // Each underscore becomes a colon before parsing. A value with no offset
                        // is taken as UTC and stays UTC. If parsing fails, RecordingTimeUtc stays
                        // null.
                        if (DateTime.TryParse(value.Replace('_', ':'), null,
                                              System.Globalization.DateTimeStyles.AdjustToUniversal
                                              | System.Globalization.DateTimeStyles.AssumeUniversal,
                                              out var rt))
                            summary.RecordingTimeUtc = rt;
                        break;
                    case "SessionType":      summary.SessionType      = value; break;
                    case "TrackName":        summary.Track            = value; break;
                    case "TrackLayout":      summary.TrackLayout      = value; break;
                    case "WeatherConditions":summary.Weather          = value; break;
                    case "CarName":          summary.Car              = value; break;
                    case "CarClass":         summary.CarClass         = value; break;
                }
            }
        }

        using (var lapCmd = conn.CreateCommand())
        {
            // An aggregate with no GROUP BY returns exactly one row. When no laps exist, MIN is
            // NULL and both counts are 0. Zero-valued laps count toward lap_count as well as
            // invalid_count.
            lapCmd.CommandText = """
                SELECT
                    MIN(value)::REAL AS best,
                    COUNT(*)         AS lap_count,
                    COUNT(*) FILTER (WHERE value = 0.0) AS invalid_count
                FROM "Lap Time"
                WHERE value IS NOT NULL
                """;
            using var reader = lapCmd.ExecuteReader();
            if (reader.Read())
            {
                summary.BestLapS         = reader.IsDBNull(0) ? null : reader.GetFloat(0);
                // COUNT comes back as a 64-bit value and is narrowed to int.
                summary.LapCount         = reader.IsDBNull(1) ? 0     : (int)reader.GetInt64(1);
                summary.InvalidatedCount = reader.IsDBNull(2) ? 0     : (int)reader.GetInt64(2);
            }
        }

        // A zero best lap means an invalid lap was the minimum.
        // Fall back to the cleanest lap > 60 s.
        if (summary.BestLapS is 0f)
        {
            // Laps 0.0, 95.2 and 93.8 give best 0 and invalid 1, and this query then yields 93.8.
            // Laps of 60 s or less are excluded. If none qualify, BestLapS stays 0.
            using var altCmd = conn.CreateCommand();
            altCmd.CommandText = """
                SELECT MIN(value)::REAL
                FROM "Lap Time"
                WHERE value IS NOT NULL AND value > 60
                """;
            using var reader = altCmd.ExecuteReader();
            if (reader.Read() && !reader.IsDBNull(0))
                summary.BestLapS = reader.GetFloat(0);
        }

        return summary;
    }
}

/// <summary>
/// Mutable summary that ExtractSummary fills. The API payload, the team payload and FileImported
/// subscribers all read it. FileName and FilePath default to "" so they are never null.
/// </summary>
internal sealed class ImportedFile
{
    public string  FileName         { get; set; } = "";
    public string  FilePath         { get; set; } = "";
    public long    FileSizeBytes    { get; set; }
    public DateTime? RecordingTimeUtc { get; set; }
    public string? DriverName       { get; set; }
    public string? SessionType      { get; set; }
    public string? Track            { get; set; }
    public string? TrackLayout      { get; set; }
    public string? Weather          { get; set; }
    public string? Car              { get; set; }
    public string? CarClass         { get; set; }
    public int     LapCount         { get; set; }
    public float?  BestLapS         { get; set; }
    public int     InvalidatedCount { get; set; }
}
