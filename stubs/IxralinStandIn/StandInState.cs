/*
 * Holds every row in memory behind one lock that Handle, StoreUpload and Blob all take. Handle
 * lets "register" through without a token, but any other action needs a token that registration
 * handed out. It then dispatches by action name to a method that returns an HTTP status and a JSON
 * reply. Teams, pairing codes, stints and events are first loaded from the optional seed file.
 * Upload tickets map to storage paths; StoreUpload consumes a ticket once and stores the bytes
 * that Blob later serves.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralin.StandIn;

/// <summary>
/// Everything the stand-in holds, keyed by rig token, and one method per function action. What
/// only the web side creates (teams with their pairing codes, stint schedules, events) comes from
/// the seed file.
/// </summary>
public sealed class StandInState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Guid> _tokenByInstall = new();
    private readonly Dictionary<Guid, string> _rigNames = new();
    private readonly List<JsonObject> _teams = new();
    private readonly Dictionary<Guid, List<JsonObject>> _members = new();
    private readonly Dictionary<string, Guid> _pairingCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JsonObject> _stints = new();
    private readonly JsonArray _events = new();
    private readonly Dictionary<string, string> _tickets = new();
    private readonly Dictionary<string, byte[]> _blobs = new();
    private readonly Dictionary<string, Guid> _raceIds = new();

    public List<JsonObject> Sessions { get; } = new();
    public List<JsonObject> Laps { get; } = new();
    public List<JsonObject> ImportedFiles { get; } = new();
    public List<JsonObject> Coaching { get; } = new();
    public List<JsonObject> RaceResults { get; } = new();
    public List<JsonObject> TeamFiles { get; } = new();
    public List<JsonObject> Logs { get; } = new();

    public StandInState(string? seedPath)
    {
        if (string.IsNullOrWhiteSpace(seedPath)) return;
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        foreach (var t in Objects(seed["teams"]))
        {
            t["created_at"] = DateTimeOffset.UtcNow;
            _teams.Add(t);
            _members[(Guid)t["id"]!] = new List<JsonObject>();
        }
        foreach (var p in Objects(seed["pairing_codes"])) _pairingCodes[(string)p["code"]!] = (Guid)p["team_id"]!;
        _stints.AddRange(Objects(seed["stints"]));
        foreach (var e in Objects(seed["events"])) _events.Add(e);
    }

    public (int Status, JsonNode Reply) Handle(JsonObject b, Guid? token, string baseUrl)
    {
        lock (_gate)
        {
            var action = Str(b, "action");
            if (action == "register") return Register(b);
            if (token is not { } rig || !_rigNames.ContainsKey(rig)) return Err(401, "unknown or missing rig token");
            return action switch
            {
                "post_session" => PostSession(b, rig),
                "patch_session_meta" => WithSession(b, rig, s =>
                {
                    foreach (var k in new[] { "car", "track", "driver_name", "steam_id" }) s[k] = b[k]?.DeepClone();
                }),
                "patch_session_ended" => WithSession(b, rig, s => s["ended_at"] = DateTimeOffset.UtcNow),
                "post_lap" => PostLap(b, rig),
                "post_imported_file" => PostImportedFile(b, rig),
                "post_coaching" => Stored(Coaching, b["payload"], rig),
                "heal_stale_sessions" => Heal(rig),
                "list_sessions" => Rows("rows", Mine(Sessions, rig).OrderByDescending(s => (DateTimeOffset)s["started_at"]!), b),
                "list_imported_files" => Rows("rows", Mine(ImportedFiles, rig).OrderByDescending(f => (DateTimeOffset)f["analyzed_at"]!), b),
                "get_coaching" => Rows("rows", Mine(Coaching, rig).Reverse(), b),
                "get_stats" => Stats(rig),
                "laps_for_session" => LapsFor(b, rig),
                "create_team" => CreateTeam(b, rig),
                "join_team" => JoinTeam(b, rig),
                "pair_rig" => PairRig(b, rig),
                "list_my_teams" => Ok(new JsonObject { ["teams"] = new JsonArray(_teams.Where(t => MemberOf(t, rig) is not null)
                    .Select(t => (JsonNode)AsSeenBy(t, rig)).ToArray()) }),
                "list_team_members" => InTeam(b, rig, (t, _) => Ok(new JsonObject { ["members"] = Array(_members[Id(t)]) })),
                "update_team" => UpdateTeam(b, rig),
                "leave_team" => InTeam(b, rig, (t, m) => { _members[Id(t)].Remove(m); return Ok(new JsonObject { ["ok"] = true }); }),
                "get_my_stints" => MyStints(rig),
                "list_events" => Ok(new JsonObject { ["events"] = _events.DeepClone() }),
                "post_race_results" => PostRaceResults(b, rig),
                "set_result_team" => SetResultTeam(b, rig),
                "get_upload_url" => InTeam(b, rig, (t, _) => UploadUrl(b, rig, t, baseUrl)),
                "register_team_file" => InTeam(b, rig, (t, _) => RegisterTeamFile(b, rig, t)),
                "list_team_files" => InTeam(b, rig, (t, _) => TeamFileRows(b, t, baseUrl)),
                "list_team_races" => InTeam(b, rig, (t, _) => TeamRaces(t)),
                "log" => Log(b, rig),
                _ => Err(400, $"unknown action '{action}'"),
            };
        }
    }

    public bool StoreUpload(string ticket, byte[] bytes)
    {
        lock (_gate)
        {
            if (!_tickets.Remove(ticket, out var path)) return false;
            _blobs[path] = bytes;
            return true;
        }
    }

    public byte[]? Blob(string path)
    {
        lock (_gate) return _blobs.GetValueOrDefault(path);
    }

    // ---- rigs and live sessions ------------------------------------------------------------

    private (int, JsonNode) Register(JsonObject b)
    {
        var install = Str(b, "install_id");
        if (string.IsNullOrWhiteSpace(install)) return Err(400, "install_id is required");
        // The same install keeps its token across registrations; the name follows the latest one.
        if (!_tokenByInstall.TryGetValue(install, out var token)) _tokenByInstall[install] = token = Guid.NewGuid();
        var name = Str(b, "machine_name") ?? "rig";
        _rigNames[token] = name;
        return Ok(new JsonObject { ["rig_token"] = token, ["display_name"] = name });
    }

    private (int, JsonNode) PostSession(JsonObject b, Guid rig)
    {
        var id = Guid.NewGuid();
        Sessions.Add(new JsonObject
        {
            ["id"] = id, ["rig"] = _rigNames[rig], ["rig_token"] = rig, ["started_at"] = DateTimeOffset.UtcNow,
            ["ended_at"] = null, ["struct_size"] = b["struct_size"]?.DeepClone(), ["car"] = null, ["track"] = null,
            ["driver_name"] = null, ["steam_id"] = null, ["duckdb_path"] = null,
        });
        return Ok(new JsonObject { ["id"] = id });
    }

    private JsonObject? Session(Guid? id, Guid rig) =>
        Mine(Sessions, rig).FirstOrDefault(s => (Guid)s["id"]! == id);

    private (int, JsonNode) WithSession(JsonObject b, Guid rig, Action<JsonObject> change)
    {
        if (Session(GuidOf(b, "session_id"), rig) is not { } s) return Err(404, "session not found");
        change(s);
        return Ok(new JsonObject { ["ok"] = true });
    }

    private (int, JsonNode) PostLap(JsonObject b, Guid rig)
    {
        if (b["lap"] is not JsonObject lap || Session(GuidOf(lap, "session_id"), rig) is null) return Err(404, "session not found");
        Laps.Add((JsonObject)lap.DeepClone());
        return Ok(new JsonObject { ["ok"] = true });
    }

    private (int, JsonNode) Heal(Guid rig)
    {
        var open = Mine(Sessions, rig).Where(s => s["ended_at"] is null).ToList();
        foreach (var s in open) s["ended_at"] = DateTimeOffset.UtcNow;
        return Ok(new JsonObject { ["healed"] = open.Count });
    }

    private (int, JsonNode) LapsFor(JsonObject b, Guid rig)
    {
        if (Session(GuidOf(b, "session_id"), rig) is not { } s) return Err(404, "session not found");
        var id = (Guid)s["id"]!;
        return Ok(new JsonObject { ["rows"] = Array(Laps.Where(l => (Guid?)l["session_id"] == id).OrderBy(l => (int)l["lap_num"]!)) });
    }

    // ---- imported files, coaching and stats ------------------------------------------------

    private (int, JsonNode) PostImportedFile(JsonObject b, Guid rig)
    {
        if (b["file"] is not JsonObject file) return Err(400, "file is required");
        var row = (JsonObject)file.DeepClone();
        var id = Guid.NewGuid();
        row["id"] = id;
        row["rig"] = _rigNames[rig];
        row["rig_token"] = rig;
        row["matched_session_id"] = null;
        row["analyzed_at"] = DateTimeOffset.UtcNow;
        ImportedFiles.Add(row);
        return Ok(new JsonObject { ["id"] = id });
    }

    private (int, JsonNode) Stats(Guid rig)
    {
        // Live sessions (with their posted laps) and imported files each count as a session.
        var sessions = Mine(Sessions, rig).Select(s =>
        {
            var laps = Laps.Where(l => (Guid?)l["session_id"] == (Guid)s["id"]!).ToList();
            double hours = s["ended_at"] is { } end ? ((DateTimeOffset)end - (DateTimeOffset)s["started_at"]!).TotalHours : 0;
            return (Track: (string?)s["track"], Car: (string?)s["car"], Laps: laps.Count,
                Valid: laps.Count(l => !(bool)l["lap_invalidated"]!), Hours: hours, At: (DateTimeOffset?)s["started_at"]);
        });
        var files = Mine(ImportedFiles, rig).Select(f => (Track: (string?)f["track"], Car: (string?)f["car"],
            Laps: (int?)f["lap_count"] ?? 0, Valid: ((int?)f["lap_count"] ?? 0) - ((int?)f["invalidated_count"] ?? 0),
            Hours: 0.0, At: (DateTimeOffset?)f["recording_time_utc"]));
        var all = sessions.Concat(files).ToList();
        JsonArray Per(Func<(string? Track, string? Car, int Laps, int Valid, double Hours, DateTimeOffset? At), string?> key, string name) =>
            new(all.Where(x => key(x) is not null).GroupBy(key).Select(g => (JsonNode)new JsonObject
            {
                [name] = g.Key, ["sessions"] = g.Count(), ["laps"] = g.Sum(x => x.Laps),
            }).ToArray());
        return Ok(new JsonObject
        {
            ["stats"] = new JsonObject
            {
                ["sessions_total"] = all.Count,
                ["hours_total"] = all.Sum(x => x.Hours),
                ["laps_total"] = all.Sum(x => x.Laps),
                ["laps_valid"] = all.Sum(x => x.Valid),
                ["distinct_tracks"] = all.Select(x => x.Track).Where(t => t is not null).Distinct().Count(),
                ["distinct_cars"] = all.Select(x => x.Car).Where(c => c is not null).Distinct().Count(),
                ["coached_total"] = Mine(Coaching, rig).Count(),
                ["first_session_at"] = all.Min(x => x.At),
                ["per_track"] = Per(x => x.Track, "track"),
                ["per_car"] = Per(x => x.Car, "car"),
            },
        });
    }

    // ---- teams -----------------------------------------------------------------------------

    private (int, JsonNode) CreateTeam(JsonObject b, Guid rig)
    {
        if (string.IsNullOrWhiteSpace(Str(b, "name"))) return Err(400, "name is required");
        var id = Guid.NewGuid();
        var team = new JsonObject
        {
            ["id"] = id, ["name"] = Str(b, "name"), ["invite_code"] = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(),
            ["owner_rig_token"] = rig, ["discord_guild_id"] = Str(b, "discord_guild_id"),
            ["discord_channel_id"] = Str(b, "discord_channel_id"), ["created_at"] = DateTimeOffset.UtcNow,
        };
        _teams.Add(team);
        _members[id] = new List<JsonObject>();
        AddMember(team, rig, _rigNames[rig], null, "owner");
        return Ok(new JsonObject { ["team"] = AsSeenBy(team, rig) });
    }

    private (int, JsonNode) JoinTeam(JsonObject b, Guid rig)
    {
        var team = _teams.FirstOrDefault(t => string.Equals((string?)t["invite_code"], Str(b, "invite_code"), StringComparison.OrdinalIgnoreCase));
        if (team is null) return Err(404, "no team with that invite code");
        if (MemberOf(team, rig) is null) AddMember(team, rig, Str(b, "display_name") ?? _rigNames[rig], Str(b, "discord_user_id"), "driver");
        return Ok(new JsonObject { ["team"] = AsSeenBy(team, rig) });
    }

    private (int, JsonNode) PairRig(JsonObject b, Guid rig)
    {
        // A pairing code is used once.
        if (Str(b, "pairing_code") is not { } code || !_pairingCodes.Remove(code, out var teamId))
            return Err(404, "pairing code not found or already used");
        var team = _teams.First(t => Id(t) == teamId);
        var member = MemberOf(team, rig) ?? AddMember(team, rig, _rigNames[rig], null, "driver");
        return Ok(new JsonObject { ["team"] = AsSeenBy(team, rig), ["member"] = member.DeepClone() });
    }

    private (int, JsonNode) UpdateTeam(JsonObject b, Guid rig) => InTeam(b, rig, (t, m) =>
    {
        if ((string?)m["role"] != "owner") return Err(403, "only the team owner can update it");
        foreach (var k in new[] { "name", "discord_guild_id", "discord_channel_id" })
            if (b.ContainsKey(k)) t[k] = Str(b, k);
        t["updated_at"] = DateTimeOffset.UtcNow;
        return Ok(new JsonObject { ["team"] = AsSeenBy(t, rig) });
    });

    private (int, JsonNode) MyStints(Guid rig)
    {
        // The schedule names pilots by display name; a rig sees its own slots in its teams.
        var rows = _stints.Where(s => (string?)s["display_name"] == _rigNames[rig]
                                      && _teams.FirstOrDefault(t => Id(t) == (Guid)s["team_id"]!) is { } t && MemberOf(t, rig) is not null)
            .Select(s =>
            {
                var row = (JsonObject)s.DeepClone();
                row["team_name"] = (string?)_teams.First(t => Id(t) == (Guid)s["team_id"]!)["name"];
                return row;
            });
        return Ok(new JsonObject { ["stints"] = Array(rows) });
    }

    private JsonObject AddMember(JsonObject team, Guid rig, string name, string? discord, string role)
    {
        var m = new JsonObject
        {
            ["rig_token"] = rig, ["display_name"] = name, ["discord_user_id"] = discord, ["role"] = role,
            ["joined_at"] = DateTimeOffset.UtcNow,
        };
        _members[Id(team)].Add(m);
        return m;
    }

    private JsonObject? MemberOf(JsonObject team, Guid rig) =>
        _members[Id(team)].FirstOrDefault(m => (Guid)m["rig_token"]! == rig);

    private JsonObject AsSeenBy(JsonObject team, Guid rig)
    {
        var row = (JsonObject)team.DeepClone();
        var m = MemberOf(team, rig);
        row["role"] = (string?)m?["role"];
        row["joined_at"] = m?["joined_at"]?.DeepClone();
        return row;
    }

    /// <summary>Runs an action on the body's team_id, for members of that team only.</summary>
    private (int, JsonNode) InTeam(JsonObject b, Guid rig, Func<JsonObject, JsonObject, (int, JsonNode)> act)
    {
        if (_teams.FirstOrDefault(t => Id(t) == GuidOf(b, "team_id")) is not { } team) return Err(404, "team not found");
        return MemberOf(team, rig) is { } m ? act(team, m) : Err(403, "not a member of this team");
    }

    // ---- race results and team files -------------------------------------------------------

    private (int, JsonNode) PostRaceResults(JsonObject b, Guid rig)
    {
        if (string.IsNullOrWhiteSpace(Str(b, "file_name"))) return Err(400, "file_name is required");
        RaceResults.RemoveAll(r => (Guid)r["rig_token"]! == rig && (string?)r["file_name"] == Str(b, "file_name"));
        var row = (JsonObject)b.DeepClone();
        row.Remove("action");
        row["rig_token"] = rig;
        row["team_id"] = null;
        RaceResults.Add(row);
        return Ok(new JsonObject { ["ok"] = true });
    }

    private (int, JsonNode) SetResultTeam(JsonObject b, Guid rig)
    {
        var result = Mine(RaceResults, rig).FirstOrDefault(r => (string?)r["file_name"] == Str(b, "file_name"));
        if (result is null) return Err(404, "no result with that file name");
        var teamId = GuidOf(b, "team_id");
        if (teamId is not null && (_teams.FirstOrDefault(t => Id(t) == teamId) is not { } team || MemberOf(team, rig) is null))
            return Err(403, "not a member of this team");
        result["team_id"] = teamId;
        return Ok(new JsonObject { ["ok"] = true });
    }

    private static string StoragePath(JsonObject team, Guid rig, string fileName) => $"{Id(team)}/{rig}/{fileName}";

    private (int, JsonNode) UploadUrl(JsonObject b, Guid rig, JsonObject team, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(Str(b, "file_name"))) return Err(400, "file_name is required");
        var ticket = Guid.NewGuid().ToString("N");
        var path = StoragePath(team, rig, Str(b, "file_name")!);
        _tickets[ticket] = path;
        return Ok(new JsonObject { ["signed_url"] = $"{baseUrl}/storage/v1/upload/{ticket}", ["token"] = ticket, ["path"] = path });
    }

    private (int, JsonNode) RegisterTeamFile(JsonObject b, Guid rig, JsonObject team)
    {
        if (b["file"] is not JsonObject file || Str(file, "file_name") is not { } name) return Err(400, "file is required");
        var path = StoragePath(team, rig, name);
        if (!_blobs.ContainsKey(path)) return Err(400, "file has not been uploaded");
        // Files of one track and session type recorded on the same day form one race.
        var key = $"{Id(team)}|{Str(file, "track")}|{Str(file, "session_type")}|{Str(file, "recording_time_utc")?[..10]}";
        if (!_raceIds.TryGetValue(key, out var raceId)) _raceIds[key] = raceId = Guid.NewGuid();
        TeamFiles.RemoveAll(f => (string?)f["storage_path"] == path);
        var row = new JsonObject
        {
            ["id"] = Guid.NewGuid(), ["team_id"] = Id(team), ["race_id"] = raceId, ["rig_token"] = rig,
            ["driver_name"] = _rigNames[rig], ["storage_path"] = path, ["uploaded_at"] = DateTimeOffset.UtcNow,
        };
        foreach (var k in new[] { "car", "track", "session_type", "recording_time_utc", "file_name", "file_size_bytes", "lap_count", "best_lap_s" })
            row[k] = file[k]?.DeepClone();
        TeamFiles.Add(row);
        return Ok(new JsonObject { ["file"] = row.DeepClone() });
    }

    private (int, JsonNode) TeamFileRows(JsonObject b, JsonObject team, string baseUrl)
    {
        var race = GuidOf(b, "race_id");
        var rows = TeamFiles.Where(f => (Guid)f["team_id"]! == Id(team) && (race is null || (Guid)f["race_id"]! == race))
            .OrderBy(f => (string?)f["recording_time_utc"]).Select(f =>
            {
                var row = (JsonObject)f.DeepClone();
                row["download_url"] = $"{baseUrl}/storage/v1/object/{Uri.EscapeDataString((string)f["storage_path"]!)}";
                return row;
            });
        return Ok(new JsonObject { ["rows"] = Array(rows) });
    }

    private (int, JsonNode) TeamRaces(JsonObject team)
    {
        var races = TeamFiles.Where(f => (Guid)f["team_id"]! == Id(team)).GroupBy(f => (Guid)f["race_id"]!).Select(g => (JsonNode)new JsonObject
        {
            ["race_id"] = g.Key, ["track"] = (string?)g.First()["track"], ["session_type"] = (string?)g.First()["session_type"],
            ["started_at"] = g.Min(f => (DateTimeOffset?)f["recording_time_utc"]),
            ["file_count"] = g.Count(), ["driver_count"] = g.Select(f => (string?)f["driver_name"]).Distinct().Count(),
        });
        return Ok(new JsonObject { ["races"] = new JsonArray(races.ToArray()) });
    }

    private (int, JsonNode) Log(JsonObject b, Guid rig)
    {
        foreach (var e in Objects(b["entries"]))
        {
            e["rig_token"] = rig;
            Logs.Add(e);
        }
        return Ok(new JsonObject { ["ok"] = true });
    }

    // ---- helpers ---------------------------------------------------------------------------

    private (int, JsonNode) Stored(List<JsonObject> list, JsonNode? item, Guid rig)
    {
        if (item is not JsonObject o) return Err(400, "payload is required");
        var row = (JsonObject)o.DeepClone();
        row["rig_token"] = rig;
        list.Add(row);
        return Ok(new JsonObject { ["ok"] = true });
    }

    private static IEnumerable<JsonObject> Mine(IEnumerable<JsonObject> rows, Guid rig) =>
        rows.Where(r => (Guid?)r["rig_token"] == rig);

    private static (int, JsonNode) Rows(string name, IEnumerable<JsonObject> rows, JsonObject b) =>
        Ok(new JsonObject { [name] = Array(rows.Take((int?)b["limit"] ?? 100)) });

    private static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(r => r.DeepClone()).ToArray());

    private static IEnumerable<JsonObject> Objects(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList() : new List<JsonObject>();

    private static Guid Id(JsonObject o) => (Guid)o["id"]!;

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static Guid? GuidOf(JsonObject o, string key) => Guid.TryParse(Str(o, key), out var g) ? g : null;

    private static (int, JsonNode) Ok(JsonNode reply) => (200, reply);

    private static (int, JsonNode) Err(int status, string message) => (status, new JsonObject { ["error"] = message });
}
