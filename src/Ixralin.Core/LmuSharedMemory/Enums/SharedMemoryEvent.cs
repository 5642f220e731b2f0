/*
 * Names the shared memory events by number, from Enter through Ffb, as plain values with no logic
 * attached.
 */
namespace Ixralin.Core.LmuSharedMemory.Enums
{
    /// <summary>
    /// Shared memory event markers.
    /// </summary>
    public enum SharedMemoryEvent : uint
    {
        Enter = 0,
        Exit = 1,
        Startup = 2,
        Shutdown = 3,
        Load = 4,
        Unload = 5,
        StartSession = 6,
        EndSession = 7,
        EnterRealtime = 8,
        ExitRealtime = 9,
        UpdateScoring = 10,
        UpdateTelemetry = 11,
        InitApplication = 12,
        UninitApplication = 13,
        SetEnvironment = 14,
        Ffb = 15,
        /// <summary>
        /// Max is 16, the length of the Events array in SharedMemoryGeneric, so it is a count
        /// rather than an event.
        /// </summary>
        Max = 16
    }
}
