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

    // Only the members this code reads are declared here.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryPathData
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ApplicationStateV01
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ScoringInfoV01
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TrackName;            // current track name
        public int Session;                 // current session (10-13 are race sessions)
        public double CurrentET;            // current time
        public double EndET;                // ending time
        public int MaxLaps;                 // maximum laps
        public int NumVehicles;             // current number of vehicles
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct VehicleScoringInfoV01
    {
        public int ID;                      // slot ID
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] DriverName;           // driver name
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] VehicleName;          // vehicle name
        public short TotalLaps;             // laps completed
        public double LastLapTime;          // last lap time, seconds
        [MarshalAs(UnmanagedType.U1)]
        public bool IsPlayer;               // the player's vehicle
        public byte CountLapFlag;           // 0 = lap and time not counted, 1 = lap only, 2 = lap and time
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TelemInfoV01
    {
        public TelemVect3 LocalVel;         // velocity in local vehicle coordinates, m/s
        public double FilteredThrottle;     // 0.0-1.0
        public double FilteredBrake;        // 0.0-1.0
        public double Fuel;                 // litres
        /// <summary>
        /// FL, FR, RL, RR, in that order.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public TelemWheelV01[] Wheels;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TelemWheelV01
    {
        public double BrakeTemp;            // Celsius
        public double Pressure;             // kPa
        public double Wear;                 // fraction of tread left, 1.0 = new
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] TireInnerLayerTemperature;  // Kelvin, left/centre/right
    }
}
