/*
 * Runs DuckDbWatcher over a temp telemetry folder with rigs from the shared fixture. Sessions are
 * written with SessionFile elsewhere and then moved in. The Watch helper queues the watcher's
 * FileImported and Error events and waits on their counts. The tests then check the ImportedFile
 * summary, the config's ImportedPaths in memory and on disk, the imported-file post, the team
 * upload, the mirror copy, and the error paths.
 */
using System.Collections.Concurrent;
using Ixralin.Core.Tests;
using Ixralin.Overlay.Services;
using Xunit;

namespace Ixralin.Overlay.Tests;

[Collection("stand-in")]
public class DuckDbWatcherTests(StandInFixture f)
{
    /// <summary>
    /// Handlers are attached before Start, so events for files already in the folder when watching
    /// begins are not missed.
    /// </summary>
    private sealed class Watch : IDisposable
    {
        /// <summary>
        /// Concurrent queues are used because the events may be raised off the test's thread while
        /// the test reads the counts.
        /// </summary>
        public ConcurrentQueue<ImportedFile> Imported { get; } = new();
        public ConcurrentQueue<string> Errors { get; } = new();
        public DuckDbWatcher Watcher { get; }

        public Watch(IxralinClient client, AppConfig config, string folder)
        {
            Watcher = new DuckDbWatcher(client, config);
            Watcher.FileImported += Imported.Enqueue;
            Watcher.Error += Errors.Enqueue;
            Watcher.Start(folder);
        }

        /// <summary>Waits for the counts, or, with none expected, long enough for an ingest to finish.</summary>
        public async Task WaitFor(int imported, int errors = 0)
        {
            // When the counts are already met, including the nothing-expected case 0/0, the method
            // waits a flat 2 s so a late, unwanted import would have time to appear.
            if (imported == Imported.Count && errors == Errors.Count)
            {
                await Task.Delay(2000);
                return;
            }
            // Polls every 50 ms for at most 300 rounds, about 15 s, until both counts are reached.
            for (int i = 0; i < 300 && (Imported.Count < imported || Errors.Count < errors); i++) await Task.Delay(50);
            // Time for anything that should not happen to show up.
            await Task.Delay(300);
        }

        /// <summary>
        /// Disposing the helper stops the watcher, so the using blocks end watching before the temp
        /// folder goes away.
        /// </summary>
        public void Dispose() => Watcher.Dispose();
    }

    /// <summary>Writes a session elsewhere, then moves it in, as a finished file arrives.</summary>
    private static string Drop(TempDir dir, string folder, string name, SessionFile? session = null)
    {
        // Returns the final path inside the watched folder, which the tests compare with
        // ImportedPaths and the file's bytes.
        var written = (session ?? new SessionFile()).Write(dir.File("staging-" + name));
        var path = Path.Combine(folder, name);
        File.Move(written, path);
        return path;
    }

    [Fact]
    public async Task A_dropped_session_is_summarised_saved_posted_and_uploaded()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Telemetry")).FullName;
        var (config, client) = await f.RigAsync("rig-import");
        var team = (await client.CreateTeamAsync("Import Team"))!;
        // With a team id set and uploads enabled by default, the watcher also uploads the session
        // to this team.
        config.TeamUploadTeamId = team.id;
        using var watch = new Watch(client, config, folder);

        var path = Drop(dir, folder, "Spa_P_2026-05-14T20_09_25Z.duckdb");
        await watch.WaitFor(1);

        var s = Assert.Single(watch.Imported);
        Assert.Equal(("Alex Driver", "Iron Lynx 2024 #60:WEC", "GT3", "Circuit de Spa-Francorchamps", "Practice", "Clear"),
            (s.DriverName, s.Car, s.CarClass, s.Track, s.SessionType, s.Weather));
        Assert.Equal(new DateTime(2026, 5, 14, 20, 9, 25, DateTimeKind.Utc), s.RecordingTimeUtc);
        // The opening marker and the invalid lap carry a 0 "Lap Time": 6 rows, 2 of them 0, best from the > 60 s laps.
        Assert.Equal((6, 2, 90f), (s.LapCount, s.InvalidatedCount, s.BestLapS!.Value));
        // The reported size is the on-disk length of the moved file.
        Assert.Equal(new FileInfo(path).Length, s.FileSizeBytes);
        Assert.Contains(path, config.ImportedPaths);
        // The imported path is also saved to the config file, not only to the in-memory config.
        Assert.Contains(path, AppConfig.Load().ImportedPaths);
        var posted = Assert.Single(await client.RecentImportedFilesAsync());
        Assert.Equal(("Spa_P_2026-05-14T20_09_25Z.duckdb", 90f), (posted.file_name, posted.best_lap_s!.Value));
        var uploaded = Assert.Single(await client.ListTeamFilesAsync(team.id));
        Assert.Equal(("Spa_P_2026-05-14T20_09_25Z.duckdb", 6, "Practice"), (uploaded.file_name, uploaded.lap_count!.Value, uploaded.session_type));
        Assert.True(await client.DownloadToFileAsync(uploaded.download_url!, dir.File("back.duckdb")));
        // The bytes downloaded from the team listing match the local file.
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(dir.File("back.duckdb")));
        Assert.Empty(watch.Errors);
    }

    [Fact]
    public async Task Nothing_is_uploaded_with_team_upload_off_or_without_laps()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Telemetry")).FullName;
        var (config, client) = await f.RigAsync("rig-noupload");
        var team = (await client.CreateTeamAsync("Quiet Team"))!;
        config.TeamUploadTeamId = team.id;
        // Upload is off for the first file, then switched back on before a lapless file arrives.
        // Neither gets uploaded, but both are still imported and posted.
        config.TeamUploadEnabled = false;
        using var watch = new Watch(client, config, folder);
        Drop(dir, folder, "a.duckdb");
        await watch.WaitFor(1);
        config.TeamUploadEnabled = true;
        var lapless = new SessionFile();
        // Clearing the laps makes a session with no laps, which is the no-upload case.
        lapless.Laps.Clear();
        Drop(dir, folder, "lobby.duckdb", lapless);
        await watch.WaitFor(2);

        Assert.Equal(2, watch.Imported.Count);
        Assert.Equal(2, (await client.RecentImportedFilesAsync()).Count);
        Assert.Empty(await client.ListTeamFilesAsync(team.id));
    }

    [Fact]
    public async Task The_mirror_gets_a_copy_and_its_own_files_are_not_imported()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Telemetry")).FullName;
        // The nested mirror folder does not exist beforehand, so the copy checked below had to
        // create it.
        var mirror = dir.File("Mirror/nested");
        var (config, client) = await f.RigAsync("rig-mirror");
        config.MirrorFolder = mirror;
        using (var watch = new Watch(client, config, folder))
        {
            var path = Drop(dir, folder, "m.duckdb");
            await watch.WaitFor(1);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(mirror, "m.duckdb")));
        }

        // The first watcher has been disposed. A new one watching the mirror folder itself must
        // not import files there, so only the first import stays posted.
        using var inMirror = new Watch(client, config, mirror);
        Drop(dir, mirror, "copy.duckdb");
        await inMirror.WaitFor(0);
        Assert.Empty(inMirror.Imported);
        Assert.Single(await client.RecentImportedFilesAsync());
    }

    [Fact]
    public async Task Earlier_and_already_imported_files_are_each_imported_once()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Telemetry")).FullName;
        var (config, client) = await f.RigAsync("rig-once");
        // known.duckdb is marked as imported and earlier.duckdb is not; both are in the folder
        // before watching starts.
        var known = Drop(dir, folder, "known.duckdb");
        Drop(dir, folder, "earlier.duckdb");
        config.ImportedPaths.Add(known);
        using var watch = new Watch(client, config, folder);
        Drop(dir, folder, "later.duckdb");
        await watch.WaitFor(2);
        // Touching known.duckdb's write time and restarting the same watcher still imports nothing
        // new: each of earlier and later is imported once and known never is.
        File.SetLastWriteTimeUtc(known, DateTime.UtcNow);
        watch.Watcher.Start(folder);
        await watch.WaitFor(2);

        Assert.Equal(new[] { "earlier.duckdb", "later.duckdb" }, watch.Imported.Select(i => i.FileName).Order());
        Assert.Equal(2, (await client.RecentImportedFilesAsync()).Count);
    }

    [Fact]
    public async Task A_file_that_is_not_a_session_raises_an_error_and_posts_nothing()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(dir.File("Telemetry")).FullName;
        var (config, client) = await f.RigAsync("rig-bad");
        using var watch = new Watch(client, config, folder);
        // A plain-text file is moved in under a .duckdb name; it must raise one error prefixed
        // with its file name and leave nothing imported, recorded or posted.
        File.WriteAllText(dir.File("junk"), "this is not a database");
        File.Move(dir.File("junk"), Path.Combine(folder, "junk.duckdb"));
        await watch.WaitFor(0, errors: 1);

        Assert.StartsWith("junk.duckdb: ", Assert.Single(watch.Errors));
        Assert.Empty(watch.Imported);
        Assert.Empty(config.ImportedPaths);
        Assert.Empty(await client.RecentImportedFilesAsync());
        // The missing-folder error is checked right after construction with no wait, so Start
        // raises it at once.
        var missing = new Watch(client, config, dir.File("nowhere"));
        Assert.Equal("folder not found: " + dir.File("nowhere"), Assert.Single(missing.Errors));
    }
}
