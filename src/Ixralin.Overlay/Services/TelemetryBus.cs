using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using Ixralin.Core.LmuSharedMemory.Structs;
using Ixralin.Core.Telemetry;

namespace Ixralin.Overlay.Services;

/// <summary>A lap the player just completed, as the lap chart shows it.</summary>
internal sealed record CompletedLap(int LapNumber, float LapTimeS, bool Invalidated, float FuelL);

/// <summary>One on-track poll: the player's telemetry and the session's scoring values.</summary>
internal sealed record TelemetryFrame(TelemInfoV01 Telem, int Session, double EndET, double CurrentET, int MaxLaps);

/// <summary>
/// Polls LMU's shared-memory map "LMU_Data" in the background and turns each snapshot into events:
/// on/off track, each on-track frame, and each completed lap of the player. A registered rig also
/// gets a live session on the server: opened on entering the track, one summary per lap, ended on
/// leaving the track or when LMU closes. Events are raised on the thread that called Start (the
/// UI thread in the app, so its windows can update their controls), else on the poll thread.
/// </summary>
internal sealed class TelemetryBus : IDisposable
{
    private const string MapName = "LMU_Data";
    private static readonly int Size = Marshal.SizeOf<SharedMemoryObjectOut>();

    private readonly IxralinClient _client;
    private readonly LapAccumulator _lap = new();
    private readonly object _sendGate = new();
    private Task _sending = Task.CompletedTask;
    private CancellationTokenSource? _cts;
    private SynchronizationContext? _events;
    private int _lastTotalLaps = -1;
    // Touched only inside the serial server-call chain.
    private Guid? _sessionId;

    public bool IsConnected { get; private set; }
    public bool IsOnTrack { get; private set; }

    public event Action<bool>? OnTrackChanged;
    public event Action? LmuClosed;
    public event Action<CompletedLap>? LapCompleted;
    public event Action<TelemetryFrame>? Updated;

    public TelemetryBus(IxralinClient client) { _client = client; }

    public void Start()
    {
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _events = SynchronizationContext.Current;
        var token = _cts.Token;
        Send("heal_stale_sessions", () => _client.HealStaleSessionsAsync());
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { Process(ReadMap()); }
                catch (Exception ex) { CrashLog.Write("TelemetryBus poll failed: " + ex.Message); }
                try { await Task.Delay(50, token); } catch (OperationCanceledException) { }
            }
        });
    }

    /// <summary>
    /// The map opened afresh each poll, so a closed LMU reads as null; it exists only on Windows.
    /// </summary>
    private static SharedMemoryObjectOut? ReadMap()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var map = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, Size, MemoryMappedFileAccess.Read);
            var bytes = new byte[Size];
            view.ReadArray(0, bytes, 0, Size);
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { return Marshal.PtrToStructure<SharedMemoryObjectOut>(pin.AddrOfPinnedObject()); }
            finally { pin.Free(); }
        }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>All on-track, lap and session logic for one snapshot; null means the map is gone.</summary>
    internal void Process(SharedMemoryObjectOut? snapshot)
    {
        if (snapshot is not { } s)
        {
            if (!IsConnected) return;
            IsConnected = false;
            SetOnTrack(false, default, default);
            Raise(() => LmuClosed?.Invoke());
            return;
        }
        IsConnected = true;

        var telemetry = s.Telemetry;
        var scoring = s.Scoring.ScoringInfo;
        VehicleScoringInfoV01? player = null;
        var vehicles = s.Scoring.VehScoringInfo ?? Array.Empty<VehicleScoringInfoV01>();
        for (int i = 0; i < Math.Min(scoring.NumVehicles, vehicles.Length); i++)
            if (vehicles[i].IsPlayer) player = vehicles[i];
        bool onTrack = telemetry.PlayerHasVehicle && player is not null
                       && telemetry.TelemInfo is { } infos && telemetry.PlayerVehicleIdx < infos.Length;
        SetOnTrack(onTrack, scoring, player.GetValueOrDefault());
        if (!onTrack) return;

        var me = player!.Value;
        var telem = telemetry.TelemInfo![telemetry.PlayerVehicleIdx];
        if (_lastTotalLaps >= 0 && me.TotalLaps > _lastTotalLaps)
        {
            // LMU counts a lap's time only when it is valid (flag 2: lap and time count).
            var lap = new CompletedLap(me.TotalLaps, (float)me.LastLapTime, me.CountLapFlag != 2, (float)telem.Fuel);
            var summary = _lap.Snapshot(Guid.Empty, lap.LapNumber, lap.LapTimeS, lap.Invalidated);
            _lap.Reset();
            Raise(() => LapCompleted?.Invoke(lap));
            Send("post_lap", async () =>
            {
                if (_sessionId is not { } id) return;
                summary.SessionId = id;
                await _client.PostLapAsync(summary);
            });
        }
        _lastTotalLaps = me.TotalLaps;
        _lap.Add(telem);
        var frame = new TelemetryFrame(telem, scoring.Session, scoring.EndET, scoring.CurrentET, scoring.MaxLaps);
        Raise(() => Updated?.Invoke(frame));
    }

    private void SetOnTrack(bool onTrack, ScoringInfoV01 scoring, VehicleScoringInfoV01 player)
    {
        if (onTrack == IsOnTrack) return;
        IsOnTrack = onTrack;
        _lastTotalLaps = -1;
        _lap.Reset();
        if (onTrack)
        {
            string car = Text(player.VehicleName), track = Text(scoring.TrackName), driver = Text(player.DriverName);
            Send("post_session", async () =>
            {
                _sessionId = await _client.PostSessionAsync(Size);
                if (_sessionId is { } id) await _client.PatchSessionMetaAsync(id, car, track, driver);
            });
        }
        else
        {
            Send("patch_session_ended", async () =>
            {
                if (_sessionId is not { } id) return;
                _sessionId = null;
                await _client.PatchSessionEndedAsync(id);
            });
        }
        Raise(() => OnTrackChanged?.Invoke(onTrack));
    }

    private void Raise(Action raise)
    {
        if (_events is { } context) context.Post(_ => raise(), null);
        else raise();
    }

    /// <summary>Queues a server call behind the earlier ones, off the poll thread; failures are logged.</summary>
    private void Send(string what, Func<Task> call)
    {
        if (!_client.Registered) return;
        lock (_sendGate)
        {
            _sending = _sending.ContinueWith(async _ =>
            {
                try { await call(); }
                catch (Exception ex) { RemoteLog.Error("telemetry", what + " failed: " + ex.Message); }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>A NUL-terminated byte string from the map.</summary>
    private static string Text(byte[]? bytes)
    {
        if (bytes is null) return "";
        int n = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n).Trim();
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
