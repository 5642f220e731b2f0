/*
 * Sends every request to one edge-function URL taken from the rig identity, as a JSON POST whose
 * "action" field selects the server operation. All JSON calls go through SendAsync, which adds the
 * rig token header once a token is known. Responses are unwrapped from a named property by
 * PostObjAsync, PostListAsync and ListAsync. RegisterAsync has to succeed before the team upload
 * path, which refuses to run without a token. Team file uploads take three steps: ask for a signed
 * URL, PUT the bytes on a separate long-timeout client, then register the file's metadata. Most
 * methods log failures to CrashLog and return false, null or an empty list, though several session
 * and lap calls let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ixralin.Core.Coach;
using Ixralin.Core.Telemetry;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Talks to the <c>ixralin</c> edge function. One POST per call, carrying the
/// rig token as a header once the rig is registered.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class IxralinClient
{
    public const string IngestUrl =
        "https://your-project-ref.supabase.co/functions/v1/ixralin";

    /// <summary>
    /// Shared identity object; RegisterAsync writes the new token into it, so later SendAsync calls
    /// pick it up without any other hand-off.
    /// </summary>
    private readonly RigIdentity _id;
    /// <summary>
    /// Used only by SendAsync, so every edge-function call fails after 15 seconds; an expiry
    /// surfaces as an exception, caught or not depending on the method.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // longer-timeout client for raw file PUTs (a DuckDB can be hundreds of MB)
    private readonly HttpClient _uploadHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// A missing token and an all-empty Guid both count as unregistered, so a cleared token never
    /// passes as valid.
    /// </summary>
    public bool Registered => _id.RigToken is { } t && t != Guid.Empty;
    public Guid? RigToken => _id.RigToken;
    /// <summary>
    /// Stays empty until RegisterAsync gets as far as reading the response body.
    /// </summary>
    public string DisplayName { get; private set; } = "";

    public IxralinClient(RigIdentity id)
    {
        _id = id;
        // RemoteLog starts before any client exists; from here on it sends through this one.
        RemoteLog.Attach(this);
    }

    /// <summary>
    /// Sends without the token header, stores the returned token both in the identity and in the
    /// saved config, and reports whether a usable token is now held; HTTP and parse failures are
    /// logged and give false.
    /// </summary>
    public async Task<bool> RegisterAsync(AppConfig cfg)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                action  = "register",
                install_id = _id.InstallId,
                hwid_hash = _id.HwidHash,
                machine_name = _id.MachineName,
                app_version = _id.AppVersion
            });
            // No token is sent here, since registering is how the rig gets one.
            using var resp = await SendAsync(body, withToken: false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"IxralinClient.RegisterAsync HTTP {(int)resp.StatusCode}: {err}");
                return false;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // GetProperty throws if "rig_token" is absent; the outer catch turns that into a
            // logged false.
            var tokenStr = doc.RootElement.GetProperty("rig_token").GetString();
            var dn = doc.RootElement.TryGetProperty("display_name", out var e) ? e.GetString() : null;
            // An unparseable token leaves the previous token in place, so the return value then
            // reflects whatever token the rig already had.
            if (Guid.TryParse(tokenStr, out var g))
            {
                _id.RigToken = g;
                // Config is rewritten only when the token actually changed, so registering again
                // with the same token does not touch the saved file.
                if (cfg.RigToken != g) { cfg.RigToken = g; cfg.Save(); }
            }
            // Falls back to the machine name when the server sends no display name.
            DisplayName = dn ?? _id.MachineName;
            return Registered;
        }
        catch (Exception ex)
        {
            CrashLog.Write("IxralinClient.RegisterAsync failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Opens a server session and returns its id; a non-success status or a missing or unparseable
    /// "id" gives null, while network errors and timeouts are not caught and reach the caller.
    /// </summary>
    public async Task<Guid?> PostSessionAsync(int structSize)
    {
        var body = JsonSerializer.Serialize(new
        {
            action = "post_session",
            struct_size = structSize
        });
        using var resp = await SendAsync(body);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (doc.RootElement.TryGetProperty("id", out var e) && Guid.TryParse(e.GetString(), out var id))
            return id;
        return null;
    }

    /// <summary>
    /// Updates car and track on an existing session; the response status is ignored and exceptions
    /// are not caught.
    /// </summary>
    public async Task PatchSessionMetaAsync(Guid sessionId, string car, string track, string? driverName = null, ulong steamId = 0)
    {
        // Example: driverName "  " and steamId 0 serialize as "driver_name":null and
        // "steam_id":null, because the nullable ulong cast lets 0 become null.
        var body = JsonSerializer.Serialize(new
        {
            action = "patch_session_meta",
            session_id = sessionId,
            car,
            track,
            // null/0 are sent as null
            driver_name = string.IsNullOrWhiteSpace(driverName) ? null : driverName,
            steam_id = steamId != 0 ? steamId : (ulong?)null
        });
        // The response is only disposed; a failed status passes silently.
        using var resp = await SendAsync(body);
    }

    /// <summary>
    /// Marks a session as ended; like PatchSessionMetaAsync, the status is ignored and exceptions
    /// propagate.
    /// </summary>
    public async Task PatchSessionEndedAsync(Guid sessionId)
    {
        var body = JsonSerializer.Serialize(new
        {
            action = "patch_session_ended",
            session_id = sessionId
        });
        using var resp = await SendAsync(body);
    }

    /// <summary>
    /// Unlike most calls here, a rejected lap throws, so the caller has to handle the failure.
    /// </summary>
    public async Task PostLapAsync(LapSummary summary)
    {
        var body = JsonSerializer.Serialize(new
        {
            action = "post_lap",
            lap = summary
        });
        using var resp = await SendAsync(body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            // The message carries status code, reason phrase and server body, giving the caller
            // everything needed to log or retry.
            throw new InvalidOperationException(
                $"post_lap {(int)resp.StatusCode} {resp.ReasonPhrase}: {err}");
        }
    }

    /// <summary>
    /// A non-success status is only logged, but network exceptions are not caught and still reach
    /// the caller.
    /// </summary>
    public async Task PostImportedFileAsync(ImportedFilePayload file)
    {
        var body = JsonSerializer.Serialize(new
        {
            action = "post_imported_file",
            file
        });
        using var resp = await SendAsync(body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            CrashLog.Write($"post_imported_file {(int)resp.StatusCode}: {err}");
        }
    }

    /// <summary>
    /// Every failure, HTTP or exception, is logged and swallowed, so coaching uploads never
    /// interrupt the caller.
    /// </summary>
    public async Task PostCoachingAsync(CoachingPayload payload)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                action = "post_coaching",
                payload
            });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"post_coaching {(int)resp.StatusCode}: {err}");
            }
        }
        catch (Exception ex) { CrashLog.Write("PostCoachingAsync failed: " + ex.Message); }
    }

    /// <summary>Sends queued RemoteLog entries. Action `log`, body <c>{ action, entries }</c>.</summary>
    public async Task<bool> PostLogAsync(IReadOnlyList<object> entries)
    {
        // No try block: RemoteLog gets either the status result or the exception, and can decide
        // from that whether to keep its queued entries.
        var body = JsonSerializer.Serialize(new { action = "log", entries });
        using var resp = await SendAsync(body);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Fire-and-forget server housekeeping; the response status is ignored and only exceptions are
    /// logged.
    /// </summary>
    public async Task HealStaleSessionsAsync()
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "heal_stale_sessions" });
            using var resp = await SendAsync(body);
        }
        catch (Exception ex) { CrashLog.Write("HealStaleSessions failed: " + ex.Message); }
    }

    /// <summary>
    /// The three list calls share ListAsync, which expects the array under "rows"; limit is passed
    /// through unchecked.
    /// </summary>
    public async Task<List<SessionRow>> RecentSessionsAsync(int limit = 20)
        => await ListAsync<SessionRow>("list_sessions", limit);

    public async Task<List<ImportedFileRow>> RecentImportedFilesAsync(int limit = 30)
        => await ListAsync<ImportedFileRow>("list_imported_files", limit);

    public async Task<List<CoachRow>> CoachingAsync(int limit = 500)
        => await ListAsync<CoachRow>("get_coaching", limit);

    /// <summary>
    /// Returns null on any failure or when the response has no "stats" property.
    /// </summary>
    public Task<StatsRow?> GetStatsAsync()
        => PostObjAsync<StatsRow>(new { action = "get_stats" }, "stats");

    /// <summary>
    /// A non-success status gives an empty list, so callers cannot tell a failed call from a
    /// session with no laps.
    /// </summary>
    public async Task<List<LapRow>> LapsForSessionAsync(Guid sessionId)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "laps_for_session", session_id = sessionId });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode) return new();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A response without "rows" throws inside the try and also ends as an empty list.
            return JsonSerializer.Deserialize<List<LapRow>>(doc.RootElement.GetProperty("rows").GetRawText(), ListJson) ?? new();
        }
        catch (Exception ex) { CrashLog.Write("LapsForSessionAsync failed: " + ex.Message); return new(); }
    }

    // ---------------------------------------------------------------- teams

    /// <summary>Create a team. Returns the team from the "team" property of the response.</summary>
    public Task<TeamRow?> CreateTeamAsync(string name, string? discordGuildId = null, string? discordChannelId = null)
        => PostObjAsync<TeamRow>(new
        {
            action = "create_team",
            name,
            discord_guild_id = discordGuildId,
            discord_channel_id = discordChannelId
        }, "team");

    /// <summary>Join a team by invite code.</summary>
    public Task<TeamRow?> JoinTeamAsync(string inviteCode, string? displayName = null, string? discordUserId = null)
        => PostObjAsync<TeamRow>(new
        {
            action = "join_team",
            invite_code = inviteCode,
            display_name = displayName,
            discord_user_id = discordUserId
        }, "team");

    /// <summary>Pair this rig to a team using the one-time code the user typed.</summary>
    public async Task<PairRigResult> PairRigAsync(string pairingCode)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "pair_rig", pairing_code = pairingCode });
            using var resp = await SendAsync(body);
            // The body is read before the status check so that both the error path and the success
            // path can parse the same text.
            var raw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                CrashLog.Write($"pair_rig {(int)resp.StatusCode}: {raw}");
                // Error bodies may not be JSON; the inner try swallows parse failures, and the
                // message then falls back to the HTTP status, e.g. "pairing failed (HTTP 404)".
                string? error = null;
                try
                {
                    using var d = JsonDocument.Parse(raw);
                    if (d.RootElement.TryGetProperty("error", out var e))
                        error = e.GetString();
                }
                catch { }
                return new PairRigResult { Error = error ?? $"pairing failed (HTTP {(int)resp.StatusCode})" };
            }
            using var doc = JsonDocument.Parse(raw);
            var result = new PairRigResult();
            // A "team" that is null or not an object is skipped rather than deserialized, leaving
            // Team null.
            if (doc.RootElement.TryGetProperty("team", out var tEl) && tEl.ValueKind == JsonValueKind.Object)
                result.Team = JsonSerializer.Deserialize<TeamRow>(tEl.GetRawText(), ListJson);
            if (doc.RootElement.TryGetProperty("member", out var mEl) && mEl.ValueKind == JsonValueKind.Object)
                result.Member = JsonSerializer.Deserialize<TeamMemberRow>(mEl.GetRawText(), ListJson);
            // A success status is not enough: without a team the result still carries an Error,
            // though Member may already be filled in.
            if (result.Team == null)
                result.Error = "pairing succeeded but no team returned";
            return result;
        }
        catch (Exception ex)
        {
            CrashLog.Write("PairRigAsync failed: " + ex.Message);
            // Exceptions come back as the result's Error text, so callers only need to check Error
            // and do not need their own try.
            return new PairRigResult { Error = ex.Message };
        }
    }

    /// <summary>Teams the activation (rig_token) is a member of.</summary>
    public Task<List<TeamRow>> ListMyTeamsAsync()
        => PostListAsync<TeamRow>(new { action = "list_my_teams" }, "teams");

    /// <summary>Roster of a team.</summary>
    public Task<List<TeamMemberRow>> ListTeamMembersAsync(Guid teamId)
        => PostListAsync<TeamMemberRow>(new { action = "list_team_members", team_id = teamId }, "members");

    /// <summary>Update a team. Only the non-null fields are sent.</summary>
    public Task<TeamRow?> UpdateTeamAsync(Guid teamId, string? name = null,
        string? discordGuildId = null, string? discordChannelId = null)
    {
        // A dictionary serializes its keys as JSON property names, so only the entries added below
        // appear in the body.
        var dict = new Dictionary<string, object?>
        {
            ["action"] = "update_team",
            ["team_id"] = teamId,
        };
        // include each non-null field; null fields are left out of the body.
        if (name             != null) dict["name"]              = name;
        if (discordGuildId   != null) dict["discord_guild_id"]   = discordGuildId;
        if (discordChannelId != null) dict["discord_channel_id"] = discordChannelId;
        return PostObjAsync<TeamRow>(dict, "team");
    }

    /// <summary>Leave a team you are a member of.</summary>
    public async Task<bool> LeaveTeamAsync(Guid teamId)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "leave_team", team_id = teamId });
            using var resp = await SendAsync(body);
            // Only the status is reported; the response body is never read.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) { CrashLog.Write("LeaveTeamAsync failed: " + ex.Message); return false; }
    }

    // ---------------------------------------------------- pilot stats (rig-first)

    /// <summary>
    /// Per-stint lap history for the calling pilot (the activation behind this rig token).
    /// Action `get_my_stints`; the array is read from a `stints` or a `rows` property.
    /// </summary>
    public async Task<List<MyStintRow>> GetMyStintsAsync()
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "get_my_stints" });
            using var resp = await SendAsync(body);
            // Failures yield an empty list, which looks the same as a pilot with no stints.
            if (!resp.IsSuccessStatusCode) return new List<MyStintRow>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // When both properties are present "stints" wins; anything that is not an array is
            // ignored.
            if (doc.RootElement.TryGetProperty("stints", out var a) && a.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<MyStintRow>>(a.GetRawText(), ListJson) ?? new();
            // tolerate a different envelope name rather than silently returning nothing
            if (doc.RootElement.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<MyStintRow>>(r.GetRawText(), ListJson) ?? new();
            return new List<MyStintRow>();
        }
        catch (Exception ex) { CrashLog.Write("GetMyStintsAsync failed: " + ex.Message); return new List<MyStintRow>(); }
    }

    /// <summary>
    /// All events known to the server. Action `list_events` → `{ events: [...] }`.
    /// </summary>
    public async Task<List<EventRow>> ListEventsAsync()
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "list_events" });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode) return new List<EventRow>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A missing or non-array "events" gives an empty list rather than an exception.
            if (doc.RootElement.TryGetProperty("events", out var a) && a.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<EventRow>>(a.GetRawText(), ListJson) ?? new();
            return new List<EventRow>();
        }
        catch (Exception ex) { CrashLog.Write("ListEventsAsync failed: " + ex.Message); return new List<EventRow>(); }
    }

    /// <summary>
    /// Commit a race result. Action `post_race_results`, body:
    /// <c>{ action, file_name, session_type, track, car, finished_at, payload, our_drivers }</c>.
    /// </summary>
    public async Task<bool> PostRaceResultsAsync(RaceResultsPayload results)
    {
        try
        {
            // The payload's fields are flattened into the top level of the body next to the
            // action, not nested under a property.
            var body = JsonSerializer.Serialize(new
            {
                action        = "post_race_results",
                file_name     = results.FileName,
                session_type  = results.SessionType,
                track         = results.Track,
                car           = results.Car,
                finished_at   = results.FinishedAt,
                payload       = results.Payload,
                our_drivers   = results.OurDrivers
            });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"post_race_results {(int)resp.StatusCode}: {err}");
                return false;
            }
            return true;
        }
        catch (Exception ex) { CrashLog.Write("PostRaceResultsAsync failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Assign a committed result to a team, or clear it with null. Action `set_result_team`.
    /// </summary>
    public async Task<bool> SetResultTeamAsync(string fileName, Guid? teamId)
    {
        try
        {
            // A null teamId serializes as "team_id":null, and that is how the assignment is
            // cleared.
            var body = JsonSerializer.Serialize(new
            {
                action    = "set_result_team",
                file_name = fileName,
                team_id   = teamId
            });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"set_result_team {(int)resp.StatusCode}: {err}");
                return false;
            }
            return true;
        }
        catch (Exception ex) { CrashLog.Write("SetResultTeamAsync failed: " + ex.Message); return false; }
    }

    // --- telemetry storage -------------------------------------------------
    // Metadata goes to the edge function, bytes straight to storage via a
    // signed URL, then the file is registered. Failures are logged and
    // reported as false/null.

    /// <summary>Signed PUT URL for one file.</summary>
    public async Task<UploadTicket?> GetUploadUrlAsync(Guid teamId, string fileName)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                action = "get_upload_url",
                team_id = teamId,
                file_name = fileName
            });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"get_upload_url {(int)resp.StatusCode}: {err}");
                return null;
            }
            // The whole response body is the ticket; no wrapper property is unwrapped here.
            var raw = await resp.Content.ReadAsStringAsync();
            // ListJson matches names ignoring case only, so a ticket property must equal the
            // server's key apart from case.
            return JsonSerializer.Deserialize<UploadTicket>(raw, ListJson);
        }
        catch (Exception ex)
        {
            CrashLog.Write("GetUploadUrlAsync failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>PUT raw bytes to a signed upload URL. Plain HttpClient request,
    /// without the rig token header that SendAsync adds.</summary>
    public async Task<bool> PutFileToSignedUrlAsync(string signedUrl, string filePath)
    {
        try
        {
            // Returns false before any request when the URL is blank or the file is gone.
            if (string.IsNullOrWhiteSpace(signedUrl) || !File.Exists(filePath)) return false;
            // FileShare.Read lets other readers keep the file open while it uploads, but blocks
            // writers until the stream closes.
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var content = new StreamContent(fs);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var req = new HttpRequestMessage(HttpMethod.Put, signedUrl) { Content = content };
            // Sent on the long-timeout client with no token header, because the signed URL alone
            // authorizes the PUT.
            using var resp = await _uploadHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"PutFileToSignedUrl {(int)resp.StatusCode}: {err}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("PutFileToSignedUrlAsync failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Register an uploaded file with the team.</summary>
    public async Task<bool> RegisterTeamFileAsync(Guid teamId, TeamFilePayload file)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                action = "register_team_file",
                team_id = teamId,
                file
            });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"register_team_file {(int)resp.StatusCode}: {err}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("RegisterTeamFileAsync failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>One stint as a team artifact, end to end: get a URL, PUT the
    /// bytes, register.</summary>
    public async Task<bool> UploadDuckDbToTeamAsync(Guid teamId, string duckdbPath, TeamFilePayload meta)
    {
        try
        {
            // Checked first so that no ticket is requested for a rig without a token.
            if (!Registered) return false; // un-paired rig — nothing to attribute it to
            if (string.IsNullOrWhiteSpace(duckdbPath) || !File.Exists(duckdbPath)) return false;

            // Example: an empty meta.FileName with path C:\data\stint1.duckdb gives
            // "stint1.duckdb" as the name used for the upload URL.
            var fileName = string.IsNullOrWhiteSpace(meta.FileName)
                ? Path.GetFileName(duckdbPath)
                : meta.FileName;

            // The three steps run in order and each stops on failure, so a file is registered only
            // after its bytes were stored.
            var ticket = await GetUploadUrlAsync(teamId, fileName);
            if (ticket == null || string.IsNullOrWhiteSpace(ticket.signed_url))
            {
                CrashLog.Write("UploadDuckDbToTeam: no upload ticket for " + fileName);
                return false;
            }

            // Failures inside PutFileToSignedUrlAsync are already logged there, so this only
            // returns.
            if (!await PutFileToSignedUrlAsync(ticket.signed_url, duckdbPath)) return false;
            if (!await RegisterTeamFileAsync(teamId, meta)) return false;

            // Only success is reported remotely; failures go to CrashLog from the step that
            // failed.
            RemoteLog.Info("team_upload", "uploaded", new { team = teamId, file = fileName });
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("UploadDuckDbToTeamAsync failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Files the team has already synced; race_id is only sent when
    /// raceId is given.</summary>
    public async Task<List<TeamFileRow>> ListTeamFilesAsync(Guid teamId, Guid? raceId = null)
    {
        try
        {
            // The two anonymous types differ in shape, so the conditional needs the object type;
            // Serialize(object) still writes the runtime properties.
            object body = raceId is { } id
                ? new { action = "list_team_files", team_id = teamId, race_id = id }
                : new { action = "list_team_files", team_id = teamId };
            var json = JsonSerializer.Serialize(body);
            using var resp = await SendAsync(json);
            if (!resp.IsSuccessStatusCode) return new List<TeamFileRow>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A missing "rows" property is treated as no files rather than an error.
            if (!doc.RootElement.TryGetProperty("rows", out var rows)) return new List<TeamFileRow>();
            return JsonSerializer.Deserialize<List<TeamFileRow>>(rows.GetRawText(), ListJson)
                   ?? new List<TeamFileRow>();
        }
        catch (Exception ex)
        {
            CrashLog.Write("ListTeamFilesAsync failed: " + ex.Message);
            return new List<TeamFileRow>();
        }
    }

    /// <summary>Races of a team. Action `list_team_races` → `{ races: [...] }`.</summary>
    public async Task<List<TeamRaceRow>> ListTeamRacesAsync(Guid teamId)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action = "list_team_races", team_id = teamId });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode) return new List<TeamRaceRow>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A missing "races" property is treated as no races rather than an error.
            if (!doc.RootElement.TryGetProperty("races", out var races)) return new List<TeamRaceRow>();
            return JsonSerializer.Deserialize<List<TeamRaceRow>>(races.GetRawText(), ListJson)
                   ?? new List<TeamRaceRow>();
        }
        catch (Exception ex)
        {
            CrashLog.Write("ListTeamRacesAsync failed: " + ex.Message);
            return new List<TeamRaceRow>();
        }
    }

    /// <summary>Download a URL straight to a local file — streams, never
    /// buffers the whole file in memory.</summary>
    public async Task<bool> DownloadToFileAsync(string url, string destPath)
    {
        try
        {
            // A blank URL or destination returns false without touching the disk.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(destPath)) return false;
            var dir = Path.GetDirectoryName(destPath);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // and not buffered whole; this uses the long-timeout client.
            using var resp = await _uploadHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"DownloadToFile {(int)resp.StatusCode}: {err}");
                return false;
            }
            await using var src = await resp.Content.ReadAsStreamAsync();
            // FileMode.Create overwrites any existing file at the destination.
            await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await src.CopyToAsync(dst);
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("DownloadToFileAsync failed: " + ex.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------

    private async Task<T?> PostObjAsync<T>(object payload, string prop) where T : class
    {
        // Returns the object under prop, or null on a non-success status, a missing property, a
        // JSON null value or any exception; non-success bodies are logged with prop as the label.
        try
        {
            var body = JsonSerializer.Serialize(payload);
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode)
            {
                var e = await resp.Content.ReadAsStringAsync();
                CrashLog.Write($"{prop} request {(int)resp.StatusCode}: {e}");
                return null;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty(prop, out var o)) return null;
            return JsonSerializer.Deserialize<T>(o.GetRawText(), ListJson);
        }
        catch (Exception ex) { CrashLog.Write("PostObj " + prop + " failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Same unwrapping as PostObjAsync but for arrays; here a non-success status is not logged,
    /// only exceptions are.
    /// </summary>
    private async Task<List<T>> PostListAsync<T>(object payload, string prop)
    {
        try
        {
            var body = JsonSerializer.Serialize(payload);
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode) return new();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A missing property gives an empty list; a present but non-array value throws during
            // deserialize and is caught below.
            if (!doc.RootElement.TryGetProperty(prop, out var arr)) return new();
            return JsonSerializer.Deserialize<List<T>>(arr.GetRawText(), ListJson) ?? new();
        }
        catch (Exception ex) { CrashLog.Write("PostList " + prop + " failed: " + ex.Message); return new(); }
    }

    /// <summary>
    /// Body is {"action":…, "limit":…}, and the reply must hold "rows"; if it does not, GetProperty
    /// throws and the catch handles it.
    /// </summary>
    private async Task<List<T>> ListAsync<T>(string action, int limit)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { action, limit });
            using var resp = await SendAsync(body);
            if (!resp.IsSuccessStatusCode) return new();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return JsonSerializer.Deserialize<List<T>>(
                doc.RootElement.GetProperty("rows").GetRawText(), ListJson) ?? new();
        }
        catch (Exception ex)
        {
            // logged locally and remotely so a failing list endpoint is visible
            CrashLog.Write(action + " failed: " + ex.Message);
            // This is the only place a failed call is also reported through RemoteLog.
            RemoteLog.Error("ddsrclient", action + " failed", new { error = ex.Message });
            return new();
        }
    }

    /// <summary>
    /// Central transport for every JSON call; the caller owns and disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string body, bool withToken = true)
    {
        // Posts to the identity's function URL as UTF-8 JSON.
        var req = new HttpRequestMessage(HttpMethod.Post, _id.FunctionUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        try
        {
            // The header is added only when a token exists, so unregistered rigs send requests
            // with no token.
            if (withToken && _id.RigToken is { } t) req.Headers.Add("X-IXRALIN-Token", t.ToString());
            // The request is disposed in the finally once the response is back; the response stays
            // readable for the caller.
            return await _http.SendAsync(req);
        }
        finally { req.Dispose(); }
    }

    /// <summary>
    /// Shared by every response deserialize here; matching ignores case only and does not turn
    /// snake_case into PascalCase.
    /// </summary>
    private static readonly JsonSerializerOptions ListJson = new() { PropertyNameCaseInsensitive = true };
}
