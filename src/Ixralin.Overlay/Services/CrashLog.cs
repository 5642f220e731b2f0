using System.IO;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Local last-resort log: time-stamped lines appended to crash.log beside the config file.
/// Never throws, so it is safe to call from any catch block.
/// </summary>
internal static class CrashLog
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(Path.GetDirectoryName(AppConfig.ConfigPath)!, "crash.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the app down */ }
    }
}
