using System.Runtime.InteropServices;

namespace Ixralin.Core.LmuSharedMemory.Structs
{
    /// <summary>
    /// Field order and Pack = 4 set the native layout, so reordering or adding fields shifts every
    /// later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryObjectOut
    {
        public SharedMemoryGeneric Generic;
        public SharedMemoryPathData Paths;
        public SharedMemoryScoringData Scoring;
        public SharedMemoryTelemetryData Telemetry;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryGeneric
    {
        /// <summary>
        /// SizeConst must stay equal to the number of event slots, sixteen here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] Events;

        public int GameVersion;                 // Update version
        public float FfbTorque;                 // Force feedback torque
        public ApplicationStateV01 AppInfo;     // Custom app info state
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryScoringData
    {
        public ScoringInfoV01 ScoringInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] ScoringStreamSize;    // size of each Scoring Stream
        /// <summary>
        /// Fixed at 104 entries, and the same count applies to TelemInfo, so treat these as slot
        /// limits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public VehicleScoringInfoV01[] VehScoringInfo;
        /// <summary>
        /// This 64 KiB buffer dominates the struct's size, and marshalling copies all of it on each
        /// read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65536)]
        public byte[] ScoringStream;        // Text-based stream info
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryTelemetryData
    {
        public byte ActiveVehicles;

        public byte PlayerVehicleIdx;       // Player vehicle
        /// <summary>
        /// Marshalled as one byte, because the default bool marshalling would take four.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool PlayerHasVehicle;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public TelemInfoV01[] TelemInfo;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TelemVect3
    {
        public double X;           // left/right
        public double Y;           // up/down
        public double Z;           // forward/backward
    }
}
