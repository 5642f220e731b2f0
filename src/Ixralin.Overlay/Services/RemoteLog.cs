using System.Collections.Concurrent;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Log entries for the server function (action `log`). Each entry also goes to CrashLog; the
/// queue is sent in the background once Start has run and the attached client's rig has a token.
/// </summary>
internal static class RemoteLog
{
    private static readonly ConcurrentQueue<object> Pending = new();
    private static IxralinClient? _client;
    private static int _started;

    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await FlushAsync();
            }
        });
    }

    /// <summary>The client entries are sent through; IxralinClient attaches itself.</summary>
    public static void Attach(IxralinClient client) => _client = client;

    public static void Info(string area, string message, object? data = null) => Add("info", area, message, data);
    public static void Warn(string area, string message, object? data = null) => Add("warn", area, message, data);
    public static void Error(string area, string message, object? data = null) => Add("error", area, message, data);
    public static void Crash(string area, string message, string? detail) => Add("crash", area, message, new { detail });

    private static void Add(string level, string area, string message, object? data)
    {
        CrashLog.Write($"[{level}] {area}: {message}");
        Pending.Enqueue(new { level, area, message, data, at = DateTimeOffset.UtcNow });
    }

    private static async Task FlushAsync()
    {
        if (_client is not { Registered: true } client || Pending.IsEmpty) return;
        var batch = new List<object>();
        while (batch.Count < 100 && Pending.TryDequeue(out var e)) batch.Add(e);
        try
        {
            // A refused batch is dropped: every entry is already in the local log.
            if (!await client.PostLogAsync(batch)) CrashLog.Write($"RemoteLog: {batch.Count} entries refused");
        }
        catch (Exception ex) { CrashLog.Write("RemoteLog send failed: " + ex.Message); }
    }
}
