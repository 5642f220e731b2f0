using System.Text.Json.Nodes;
using Ixralin.Core.Coach;
using Ixralin.Core.Telemetry;
using Ixralin.Core.Tests;
using Ixralin.Overlay.Services;
using Xunit;

namespace Ixralin.Overlay.Tests;

[Collection("stand-in")]
public class ClientTests(StandInFixture f)
{
    [Fact]
    public async Task Register_saves_the_token_and_the_same_install_keeps_it()
    {
        var (config, client) = await f.RigAsync("rig-reg");

        Assert.Equal(client.RigToken, config.RigToken);
        // AppConfig.Load reads the file from the fixture's temp config folder, so this shows that
        // registering saved the token to disk and not just to the config object.
        Assert.Equal(config.RigToken, AppConfig.Load().RigToken);
        Assert.Equal("rig-reg", client.DisplayName);
        // A second client built from the same config with a different version string must get back
        // the same token, so the token follows the install's config and not the client instance.
        var again = new IxralinClient(new RigIdentity(config, "1.2.4"));
        Assert.True(await again.RegisterAsync(config));
        Assert.Equal(client.RigToken, again.RigToken);
        // A fresh config with the same rig name gets a new token, so the display name alone does
        // not identify a rig.
        var other = await f.RigAsync("rig-reg");
        Assert.NotEqual(client.RigToken, other.Client.RigToken);
    }

    [Fact]
    public async Task Live_session_calls_store_the_session_and_its_laps()
    {
        var (_, client) = await f.RigAsync();
        // The 1234 passed here comes back as struct_size on the session row checked below.
        var id = (await client.PostSessionAsync(1234))!.Value;
        await client.PatchSessionMetaAsync(id, "Oreca 07", "Sebring", "Alex", 7656);
        // Lap 2 is posted before lap 1 so that the ordered comparison below shows
        // LapsForSessionAsync returns laps sorted by lap number.
        await client.PostLapAsync(new LapSummary { SessionId = id, LapNum = 2, LapTimeS = 121.5f, LapInvalidated = true, VminKmh = 80 });
        await client.PostLapAsync(new LapSummary { SessionId = id, LapNum = 1, LapTimeS = 120.25f, VmaxKmh = 280 });
        await client.PatchSessionEndedAsync(id);

        var row = Assert.Single(await client.RecentSessionsAsync(), s => s.id == id);
        Assert.Equal(("Oreca 07", "Sebring", 1234), (row.car, row.track, row.struct_size!.Value));
        Assert.NotNull(row.ended_at);
        var laps = await client.LapsForSessionAsync(id);
        // Lap 1 reads back as not invalidated because LapInvalidated was left at its default when
        // posted.
        Assert.Equal(new[] { (1, 120.25f, false), (2, 121.5f, true) }, laps.Select(l => (l.lap_num, l.lap_time_s!.Value, l.lap_invalidated)));
        // After sorting, laps[0] is lap 1, the one posted with VmaxKmh 280.
        Assert.Equal(280f, laps[0].vmax_kmh);
        // A lap for an unknown session throws instead of returning a flag, while reading laps for
        // an unknown session gives an empty list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.PostLapAsync(new LapSummary { SessionId = Guid.NewGuid(), LapNum = 1 }));
        Assert.Empty(await client.LapsForSessionAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Heal_ends_the_rigs_open_sessions()
    {
        var (_, client) = await f.RigAsync("rig-heal");
        var id = (await client.PostSessionAsync(1))!.Value;
        // The session was opened but never ended; healing must set ended_at. This rig is new, so
        // its recent list holds only this one session.
        await client.HealStaleSessionsAsync();
        var row = Assert.Single(await client.RecentSessionsAsync());
        Assert.Equal(id, row.id);
        Assert.NotNull(row.ended_at);
    }

    [Fact]
    public async Task Imported_files_coaching_and_stats_come_back_from_what_was_posted()
    {
        // Trace for the stats below: two imported files (a: 10 laps, 2 invalid; b: 4 laps) plus
        // one live LMP2 session at Spa with 1 lap give 3 sessions and 15 laps. That leaves 15 − 2
        // = 13 valid laps, 2 tracks (Spa, Monza), 2 cars (GT3, LMP2) and 1 coaching entry.
        var (_, client) = await f.RigAsync("rig-stats");
        await client.PostImportedFileAsync(new ImportedFilePayload
        {
            FileName = "a.duckdb", Track = "Spa", Car = "GT3", LapCount = 10, InvalidatedCount = 2, BestLapS = 137.5f,
            RecordingTimeUtc = new DateTime(2026, 5, 1, 20, 0, 0, DateTimeKind.Utc),
        });
        await client.PostImportedFileAsync(new ImportedFilePayload { FileName = "b.duckdb", Track = "Monza", Car = "GT3", LapCount = 4 });
        var id = (await client.PostSessionAsync(1))!.Value;
        await client.PatchSessionMetaAsync(id, "LMP2", "Spa");
        await client.PostLapAsync(new LapSummary { SessionId = id, LapNum = 1, LapTimeS = 130f });
        await client.PostCoachingAsync(new CoachingPayload { SessionFile = "a.duckdb", Track = "Spa", Car = "GT3",
            DriverAdvice = { new CoachingPayload.AdviceDto { Area = "Repeatability", Basis = "gap" } } });

        var files = await client.RecentImportedFilesAsync();
        // The newest post comes first, so b.duckdb, posted after a.duckdb, leads the list.
        Assert.Equal(new[] { "b.duckdb", "a.duckdb" }, files.Select(x => x.file_name));
        // files[1] is a.duckdb, and its rig column holds the posting rig's display name.
        Assert.Equal((137.5f, 2, "rig-stats"), (files[1].best_lap_s!.Value, files[1].invalidated_count!.Value, files[1].rig));
        var coach = Assert.Single(await client.CoachingAsync());
        Assert.Equal(("a.duckdb", "Repeatability", "gap"), (coach.session_file, coach.driver_advice![0].area, coach.driver_advice[0].basis));

        var stats = (await client.GetStatsAsync())!;
        Assert.Equal((3, 15, 13, 2, 2, 1), (stats.sessions_total, stats.laps_total, stats.laps_valid, stats.distinct_tracks, stats.distinct_cars, stats.coached_total));
        // first_session_at comes back as the recording time posted with a.duckdb.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 20, 0, 0, TimeSpan.Zero), stats.first_session_at);
        var spa = stats.per_track.Single(t => t.track == "Spa");
        // Spa has a.duckdb (10 laps) and the live session (1 lap): 2 sessions, 11 laps.
        Assert.Equal((2, 11), (spa.sessions, spa.laps));
        // GT3 has both imported files: 10 + 4 = 14 laps over 2 sessions. The live session is LMP2
        // and does not count here.
        Assert.Equal((2, 14), stats.per_car.Where(c => c.car == "GT3").Select(c => (c.sessions, c.laps)).Single());
    }

    [Fact]
    public async Task Teams_can_be_created_joined_paired_updated_and_left()
    {
        var (_, owner) = await f.RigAsync("owner-rig");
        var (_, driver) = await f.RigAsync("driver-rig");

        var team = (await owner.CreateTeamAsync("Night Shift", "guild-1"))!;
        // The creating rig comes back with the owner role.
        Assert.Equal(("Night Shift", "owner", "guild-1"), (team.name, team.role, team.discord_guild_id));
        // The lower-cased invite code still finds the team, so code matching ignores case. "Dee"
        // becomes the joining member's display name.
        var joined = (await driver.JoinTeamAsync(team.invite_code!.ToLowerInvariant(), "Dee"))!;
        Assert.Equal((team.id, "driver"), (joined.id, joined.role));
        // An unknown invite code gives null rather than an exception.
        Assert.Null(await driver.JoinTeamAsync("NOPE00"));

        var members = await owner.ListTeamMembersAsync(team.id);
        // The owner gave no display name and is listed under its rig name, ahead of the driver.
        Assert.Equal(new[] { ("owner-rig", "owner"), ("Dee", "driver") }, members.Select(m => (m.display_name!, m.role!)));
        // A driver's rename is refused with null; the owner's rename on the next line returns the
        // updated team.
        Assert.Null(await driver.UpdateTeamAsync(team.id, name: "Mine now"));
        Assert.Equal(("Day Shift", "guild-1"), ((await owner.UpdateTeamAsync(team.id, name: "Day Shift"))!.name, team.discord_guild_id));

        // The first leave returns true and a second one returns false. After leaving, the rig no
        // longer sees the team or its member list.
        Assert.True(await driver.LeaveTeamAsync(team.id));
        Assert.DoesNotContain(await driver.ListMyTeamsAsync(), t => t.id == team.id);
        Assert.False(await driver.LeaveTeamAsync(team.id));
        Assert.Empty(await driver.ListTeamMembersAsync(team.id));

        // Pairing uses a code from the shipped seed and places the rig in a seeded team under its
        // rig name. The code works once; a second try returns the error text checked below.
        var paired = await driver.PairRigAsync("PAIR-7Q2X");
        Assert.Equal(("Endurance Crew", "driver-rig"), (paired.Team!.name, paired.Member!.display_name));
        Assert.Contains(await driver.ListMyTeamsAsync(), t => t.name == "Endurance Crew" && t.role == "driver");
        Assert.Equal("pairing code not found or already used", (await driver.PairRigAsync("PAIR-7Q2X")).Error);
    }

    [Fact]
    public async Task Stints_and_events_come_from_the_seed()
    {
        var (_, client) = await f.RigAsync("rig-one");
        // With no team yet, the rig has no stints.
        Assert.Empty(await client.GetMyStintsAsync());
        // Joining with this seeded invite code is what brings in the seeded stints and events
        // checked below.
        Assert.NotNull(await client.JoinTeamAsync("CREW24"));

        var stints = await client.GetMyStintsAsync();
        Assert.Equal(new[] { 1, 3 }, stints.Select(s => s.hour_idx));
        Assert.Equal(("Spa 6h", "Endurance Crew", 60), (stints[0].race_name, stints[0].team_name, stints[0].stint_minutes));
        var events = await client.ListEventsAsync();
        // The first event has slot precision with exactly one slot; the second has week precision
        // and a window start instead.
        Assert.Equal(new[] { "slot", "week" }, events.Select(e => e.date_precision));
        Assert.Equal(new DateTimeOffset(2027, 3, 6, 12, 0, 0, TimeSpan.Zero), Assert.Single(events[0].slots).starts_at);
        Assert.Equal(("Sebring", new DateTimeOffset(2027, 3, 15, 0, 0, 0, TimeSpan.Zero)), (events[1].lmu_track, events[1].window_start!.Value));
    }

    [Fact]
    public async Task Race_results_are_stored_and_assigned_to_a_team()
    {
        var (_, client) = await f.RigAsync("rig-results");
        var team = (await client.CreateTeamAsync("Results Team"))!;
        Assert.True(await client.PostRaceResultsAsync(new RaceResultsPayload
        {
            FileName = "2026_05_14_race.xml", SessionType = "Race", Track = "Spa", Payload = new { laps = 24 }, OurDrivers = new[] { "Alex" },
        }));

        Assert.True(await client.SetResultTeamAsync("2026_05_14_race.xml", team.id));
        var stored = f.State.RaceResults.Single(r => (string?)r["file_name"] == "2026_05_14_race.xml");
        Assert.Equal((team.id, 24, "Alex"), ((Guid)stored["team_id"]!, (int)stored["payload"]!["laps"]!, (string)stored["our_drivers"]![0]!));
        Assert.True(await client.SetResultTeamAsync("2026_05_14_race.xml", null));
        Assert.Null(stored["team_id"]);
        // An unknown file name, and then an unknown team id, both return false.
        Assert.False(await client.SetResultTeamAsync("unknown.xml", team.id));
        Assert.False(await client.SetResultTeamAsync("2026_05_14_race.xml", Guid.NewGuid()));
    }

    [Fact]
    public async Task Upload_chain_stores_the_file_and_groups_it_into_a_race()
    {
        using var dir = new TempDir();
        var (_, a) = await f.RigAsync("stint-a");
        var (_, b) = await f.RigAsync("stint-b");
        var team = (await a.CreateTeamAsync("Upload Team"))!;
        await b.JoinTeamAsync(team.invite_code!);
        File.WriteAllBytes(dir.File("s1.duckdb"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(dir.File("s2.duckdb"), new byte[] { 4, 5 });
        // Parsing with AdjustToUniversal turns the "Z" strings into UTC times.
        TeamFilePayload Meta(string name, string time) => new()
        {
            FileName = name, Track = "Spa", SessionType = "Race", LapCount = 12, FileSizeBytes = 3,
            RecordingTimeUtc = DateTime.Parse(time, null, System.Globalization.DateTimeStyles.AdjustToUniversal),
        };

        // Two different members upload files for the same track and session type, an hour apart;
        // the race listing below groups them.
        Assert.True(await a.UploadDuckDbToTeamAsync(team.id, dir.File("s1.duckdb"), Meta("s1.duckdb", "2026-05-14T20:00:00Z")));
        Assert.True(await b.UploadDuckDbToTeamAsync(team.id, dir.File("s2.duckdb"), Meta("s2.duckdb", "2026-05-14T21:00:00Z")));
        // Registering metadata for a file that was never uploaded returns false.
        Assert.False(await a.RegisterTeamFileAsync(team.id, Meta("never-put.duckdb", "2026-05-14T22:00:00Z")));
        // A rig built without registering can neither upload nor get an upload URL (checked at the
        // end).
        var (_, unregistered) = await f.RigAsync("nobody", register: false);
        Assert.False(await unregistered.UploadDuckDbToTeamAsync(team.id, dir.File("s1.duckdb"), Meta("s1.duckdb", "2026-05-14T20:00:00Z")));

        // Both uploads fall into one race with two files and two drivers.
        var race = Assert.Single(await a.ListTeamRacesAsync(team.id));
        Assert.Equal(("Spa", 2, 2), (race.track, race.file_count, race.driver_count));
        var files = await b.ListTeamFilesAsync(team.id, race.race_id);
        // Each file lists its uploader's rig name as the driver.
        Assert.Equal(new[] { ("s1.duckdb", "stint-a"), ("s2.duckdb", "stint-b") }, files.Select(x => (x.file_name!, x.driver_name!)));
        Assert.Empty(await a.ListTeamFilesAsync(team.id, Guid.NewGuid()));
        // The download URL from the listing fetches the same 3 bytes that were uploaded.
        Assert.True(await b.DownloadToFileAsync(files[0].download_url!, dir.File("cache/s1.duckdb")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dir.File("cache/s1.duckdb")));
        // A missing storage object returns false rather than throwing.
        Assert.False(await b.DownloadToFileAsync(f.Url + "/storage/v1/object/missing", dir.File("cache/x.duckdb")));
        Assert.Null(await unregistered.GetUploadUrlAsync(team.id, "x.duckdb"));
    }

    [Fact]
    public async Task RemoteLog_entries_reach_the_stand_in_after_start()
    {
        // Logging is started before the rig registers, yet the entry below still carries this
        // client's rig token.
        RemoteLog.Start();
        var (_, client) = await f.RigAsync("rig-log");
        RemoteLog.Warn("test-area", "something odd", new { n = 3 });

        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonObject? entry = null;
        while (entry is null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            // The search runs over a copy of the log list, because entries may still be added
            // while the test looks.
            entry = f.State.Logs.ToArray().FirstOrDefault(e => (string?)e?["area"] == "test-area");
        }
        Assert.NotNull(entry);
        Assert.Equal(("warn", "something odd", 3, client.RigToken), ((string)entry["level"]!, (string)entry["message"]!, (int)entry["data"]!["n"]!, (Guid?)entry["rig_token"]));
        // The same entry is also written to the local crash log in "[level] area: message" form.
        Assert.Contains("[warn] test-area: something odd", File.ReadAllText(CrashLog.LogPath));
    }

    [Fact]
    public void AppConfig_round_trips_and_falls_back_to_defaults()
    {
        var path = AppConfig.ConfigPath;
        // With no config file, Load returns defaults; Units defaults to "metric".
        if (File.Exists(path)) File.Delete(path);
        Assert.Equal("metric", AppConfig.Load().Units);

        var c = new AppConfig { Units = "imperial", HubWidth = 900, TeamUploadEnabled = false, MirrorFolder = "/tmp/m" };
        c.ImportedPaths.Add(path);
        // One path that exists (the config file itself) and one that does not: after reload only
        // the existing path remains.
        c.ImportedPaths.Add("/gone/file.duckdb");
        c.Save();
        // The saved file uses snake_case names in indented JSON.
        Assert.Contains("\"team_upload_enabled\": false", File.ReadAllText(path));
        var back = AppConfig.Load();
        Assert.Equal(("imperial", 900.0, false, "/tmp/m"), (back.Units, back.HubWidth!.Value, back.TeamUploadEnabled, back.MirrorFolder));
        Assert.Equal(new[] { path }, back.ImportedPaths);

        // A file that is not valid JSON makes Load fall back to defaults, and ShowStrip defaults
        // to true.
        File.WriteAllText(path, "{ not json");
        Assert.True(AppConfig.Load().ShowStrip);
        // The file is removed so later tests start without a saved config.
        File.Delete(path);
    }
}
