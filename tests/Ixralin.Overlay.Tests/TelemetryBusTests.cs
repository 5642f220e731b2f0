using System.Text;
using Ixralin.Core.LmuSharedMemory.Structs;
using Ixralin.Overlay.Services;
using Xunit;

namespace Ixralin.Overlay.Tests;

[Collection("stand-in")]
public class TelemetryBusTests(StandInFixture f)
{
    /// <summary>
    /// UTF-8 bytes zero-padded, or cut, to an exact length, to fill the structs' fixed-size name
    /// fields.
    /// </summary>
    private static byte[] Bytes(string s, int size) => Encoding.UTF8.GetBytes(s).Concat(new byte[size]).Take(size).ToArray();

    /// <summary>A snapshot with the player (slot 1) on track unless hasVehicle is false.</summary>
    private static SharedMemoryObjectOut Snap(bool hasVehicle, short laps = 0, double lastLap = 0, byte countFlag = 2,
        double throttle = 0, double speed = 0, double fuel = 50) => new()
    {
        Scoring = new SharedMemoryScoringData
        {
            ScoringInfo = new ScoringInfoV01 { TrackName = Bytes("Sebring", 64), Session = 10, CurrentET = 600, EndET = 3600, MaxLaps = 0, NumVehicles = 2 },
            VehScoringInfo = new[]
            {
                new VehicleScoringInfoV01 { DriverName = Bytes("Other", 32), VehicleName = Bytes("Rival", 64), TotalLaps = 9 },
                new VehicleScoringInfoV01 { DriverName = Bytes("Alex Driver", 32), VehicleName = Bytes("Oreca 07", 64), TotalLaps = laps,
                    LastLapTime = lastLap, CountLapFlag = countFlag, IsPlayer = true },
            },
        },
        Telemetry = new SharedMemoryTelemetryData
        {
            PlayerHasVehicle = hasVehicle,
            PlayerVehicleIdx = 1,
            TelemInfo = new[] { new TelemInfoV01(), new TelemInfoV01 { FilteredThrottle = throttle, LocalVel = new TelemVect3 { Z = speed }, Fuel = fuel } },
        },
    };

    /// <summary>
    /// The sequence runs: no vehicle, two samples on lap 0, the lap counter reaching 1 and then 2
    /// with last-lap times, then the vehicle gone.
    /// </summary>
    private static IEnumerable<SharedMemoryObjectOut?> Race()
    {
        yield return Snap(false);
        yield return Snap(true, laps: 0, throttle: 1.0, speed: 50, fuel: 50);
        yield return Snap(true, laps: 0, throttle: 0.5, speed: 30, fuel: 49);
        // At this step lap 1 finishes: LastLapTime 120.5 and fuel 48 become CompletedLap(1, 120.5,
        // false, 48).
        yield return Snap(true, laps: 1, lastLap: 120.5, throttle: 1.0, speed: 40, fuel: 48);
        // Lap 2 finishes here with CountLapFlag 1, which comes out as an invalidated lap in both
        // the event and the posted lap.
        yield return Snap(true, laps: 2, lastLap: 125.25, countFlag: 1, throttle: 0, speed: 20, fuel: 46.5);
        yield return Snap(false, laps: 2);
    }

    private sealed class Recorder
    {
        public List<bool> Track { get; } = new();
        public List<TelemetryFrame> Frames { get; } = new();
        public List<CompletedLap> Laps { get; } = new();

        public Recorder(TelemetryBus bus)
        {
            bus.OnTrackChanged += Track.Add;
            bus.Updated += Frames.Add;
            bus.LapCompleted += Laps.Add;
        }
    }

    [Fact]
    public async Task A_race_gives_track_frame_and_lap_events_and_a_live_session()
    {
        var (_, client) = await f.RigAsync("rig-live");
        var bus = new TelemetryBus(client);
        var seen = new Recorder(bus);

        foreach (var snap in Race()) bus.Process(snap);

        // One event on entering the track and one on leaving it.
        Assert.Equal(new[] { true, false }, seen.Track);
        Assert.True(bus.IsConnected);
        Assert.False(bus.IsOnTrack);
        // Only the four snapshots with a vehicle raise Updated; Frames[1] is the half-throttle
        // sample.
        Assert.Equal(4, seen.Frames.Count);
        Assert.Equal((10, 3600.0, 600.0, 0.5), (seen.Frames[1].Session, seen.Frames[1].EndET, seen.Frames[1].CurrentET, seen.Frames[1].Telem.FilteredThrottle));
        Assert.Equal(new[] { new CompletedLap(1, 120.5f, false, 48f), new CompletedLap(2, 125.25f, true, 46.5f) }, seen.Laps);

        // The bus posts the session in the background, so the test polls until an ended session
        // appears.
        var session = await Eventually(async () => (await client.RecentSessionsAsync()).SingleOrDefault(s => s.ended_at is not null));
        Assert.Equal(("Oreca 07", "Sebring"), (session.car, session.track));
        Assert.Equal("Alex Driver", (string?)f.State.Sessions.Single(s => (Guid)s["id"]! == session.id)["driver_name"]);
        // Speeds in km/h are m/s × 3.6: 30 → 108, 50 → 180, 40 → 144. wot_pct matches the share of
        // samples at full throttle: 1 of 2 gives 50 for lap 1, 1 of 1 gives 100 for lap 2.
        var laps = await client.LapsForSessionAsync(session.id);
        // Lap 1 holds the two samples before its end (full and half throttle, 50 and 30 m/s); lap 2 the one at 40 m/s.
        Assert.Equal(new[] { (1, 120.5f, false, 50f, 108f, 180f), (2, 125.25f, true, 100f, 144f, 144f) },
            laps.Select(l => (l.lap_num, l.lap_time_s!.Value, l.lap_invalidated, l.wot_pct!.Value, l.vmin_kmh!.Value, l.vmax_kmh!.Value)));
    }

    [Fact]
    public async Task An_unregistered_rig_posts_nothing_but_raises_events_and_LMU_closing_ends_the_track()
    {
        var (_, client) = await f.RigAsync("rig-offline", register: false);
        var before = f.State.Sessions.Count;
        var bus = new TelemetryBus(client);
        var seen = new Recorder(bus);
        int closed = 0;
        bus.LmuClosed += () => closed++;

        // Take(5) stops before the no-vehicle snapshot. The first null then ends the track and
        // raises LmuClosed, and the second null raises nothing more.
        foreach (var snap in Race().Take(5)) bus.Process(snap);
        bus.Process(null);
        bus.Process(null);

        Assert.Equal(new[] { true, false }, seen.Track);
        Assert.Equal(2, seen.Laps.Count);
        Assert.Equal(1, closed);
        Assert.False(bus.IsConnected);
        // A short wait gives any stray post time to arrive before the session count is compared.
        await Task.Delay(200);
        Assert.Equal(before, f.State.Sessions.Count);
    }

    /// <summary>
    /// Retries the probe every 50 ms, up to 100 times (about 5 s), and returns the first non-null
    /// result.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T?>> probe) where T : class
    {
        for (int i = 0; i < 100; i++)
        {
            if (await probe() is { } v) return v;
            await Task.Delay(50);
        }
        throw new TimeoutException("the stand-in never got there");
    }
}
