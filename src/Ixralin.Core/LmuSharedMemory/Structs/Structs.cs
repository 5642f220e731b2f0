using System.Runtime.InteropServices;
using Ixralin.Core.LmuSharedMemory.Enums;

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

    // These follow LMU's InternalsPlugin.hpp field for field, so every offset matches the map.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SharedMemoryPathData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] UserData;             // MAX_PATH each
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] CustomVariables;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] StewardResults;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] PlayerProfile;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] PluginsFolder;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ApplicationStateV01
    {
        public IntPtr AppWindow;            // game window handle (HWND)
        public uint Width;                  // screen width
        public uint Height;                 // screen height
        public uint RefreshRate;            // refresh rate
        public uint Windowed;               // really just a boolean
        public byte OptionsLocation;        // 0 = main UI, 1 = track loading, 2 = monitor, 3 = on track
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public byte[] OptionsPage;          // the name of the options page
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 204)]
        public byte[] Expansion;            // future use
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
        public double LapDist;              // distance around track
        public IntPtr ResultsStream;        // pointer in LMU's process; the text is in ScoringStream
        public int NumVehicles;             // current number of vehicles
        public byte GamePhase;              // 0 = before session ... 5 = green, 6 = full course yellow, 8 = over
        public sbyte YellowFlagState;       // full course yellow state, -1 = invalid
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public sbyte[] SectorFlag;          // local yellow per sector
        public byte StartLight;             // start light frame
        public byte NumRedLights;           // red lights in the start sequence
        [MarshalAs(UnmanagedType.U1)]
        public bool InRealtime;             // in the car as opposed to the monitor
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PlayerName;           // player name
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] PlrFileName;          // player file name
        public double DarkCloud;            // cloud darkness, 0.0-1.0
        public double Raining;              // rain severity, 0.0-1.0
        public double AmbientTemp;          // Celsius
        public double TrackTemp;            // Celsius
        public TelemVect3 Wind;             // wind speed
        public double MinPathWetness;       // 0.0-1.0
        public double MaxPathWetness;       // 0.0-1.0
        public byte GameMode;               // 1 = server, 2 = client, 3 = server and client
        [MarshalAs(UnmanagedType.U1)]
        public bool IsPasswordProtected;    // server password
        public ushort ServerPort;           // server port
        public uint ServerPublicIP;         // server public IP
        public int MaxPlayers;              // maximum vehicles in the session
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ServerName;           // server name
        public float StartET;               // event start, seconds since midnight
        public double AvgPathWetness;       // 0.0-1.0
        public float SessionTimeRemaining;  // seconds
        public float TimeOfDay;             // seconds since midnight
        [MarshalAs(UnmanagedType.U1)]
        public bool IsFixedSetup;           // fixed setups in force
        public byte TrackGripLevel;         // track grip
        public byte CloudCoverage;          // cloud coverage
        public byte TrackLimitsStepsPerPenalty; // track-limit steps that give a penalty
        public byte TrackLimitsStepsPerPoint;   // track-limit steps per point
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 187)]
        public byte[] Expansion;            // future use
        public IntPtr Vehicle;              // pointer in LMU's process; the data is in VehScoringInfo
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
        public sbyte Sector;                // 0 = sector 3, 1 = sector 1, 2 = sector 2
        public sbyte FinishStatus;          // 0 = none, 1 = finished, 2 = DNF, 3 = DQ
        public double LapDist;              // distance around track
        public double PathLateral;          // lateral position from the centre path
        public double TrackEdge;            // track edge on the vehicle's side
        public double BestSector1;          // best sector 1
        public double BestSector2;          // best sector 2, sector 1 included
        public double BestLapTime;          // best lap time
        public double LastSector1;          // last sector 1
        public double LastSector2;          // last sector 2, sector 1 included
        public double LastLapTime;          // last lap time, seconds
        public double CurSector1;           // current sector 1 if valid
        public double CurSector2;           // current sector 2, sector 1 included
        public short NumPitstops;           // pit stops made
        public short NumPenalties;          // outstanding penalties
        [MarshalAs(UnmanagedType.U1)]
        public bool IsPlayer;               // the player's vehicle
        public sbyte Control;               // -1 = nobody, 0 = local player, 1 = AI, 2 = remote, 3 = replay
        [MarshalAs(UnmanagedType.U1)]
        public bool InPits;                 // between pit entrance and exit
        public byte Place;                  // 1-based position
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] VehicleClass;         // vehicle class
        public double TimeBehindNext;       // time behind the vehicle ahead
        public int LapsBehindNext;          // laps behind the vehicle ahead
        public double TimeBehindLeader;     // time behind the leader
        public int LapsBehindLeader;        // laps behind the leader
        public double LapStartET;           // time this lap started
        public TelemVect3 Pos;              // world position, metres
        public TelemVect3 LocalVel;         // velocity in local vehicle coordinates
        public TelemVect3 LocalAccel;       // acceleration in local vehicle coordinates
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public TelemVect3[] Ori;            // rows of the orientation matrix
        public TelemVect3 LocalRot;         // rotation in local vehicle coordinates
        public TelemVect3 LocalRotAccel;    // rotational acceleration in local vehicle coordinates
        public byte Headlights;             // headlights on
        public byte PitState;               // 0 = none, 1 = request, 2 = entering, 3 = stopped, 4 = exiting
        public byte ServerScored;           // scored by the server
        public byte IndividualPhase;        // game phase for this vehicle
        public int Qualification;           // 1-based qualifying position, -1 = invalid
        public double TimeIntoLap;          // estimated time into this lap
        public double EstimatedLapTime;     // estimated lap time
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] PitGroup;             // pit group
        public byte Flag;                   // primary flag shown to this vehicle
        [MarshalAs(UnmanagedType.U1)]
        public bool UnderYellow;            // has taken a full-course caution flag
        public byte CountLapFlag;           // 0 = lap and time not counted, 1 = lap only, 2 = lap and time
        [MarshalAs(UnmanagedType.U1)]
        public bool InGarageStall;          // in the correct garage stall
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] UpgradePack;          // coded upgrades
        public float PitLapDist;            // pit lane position
        public float BestLapSector1;        // sector 1 of the best lap
        public float BestLapSector2;        // sector 2 of the best lap, sector 1 included
        public ulong SteamID;               // Steam ID
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] VehFilename;          // vehicle file name
        public short AttackMode;            // attack mode
        public byte FuelFraction;           // fuel left, 0x00 = 0%, 0xFF = 100%
        [MarshalAs(UnmanagedType.U1)]
        public bool DRSState;               // DRS open
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] Expansion;            // future use
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TelemInfoV01
    {
        public int ID;                      // slot ID
        public double DeltaTime;            // time since the last update, seconds
        public double ElapsedTime;          // game session time
        public int LapNumber;               // current lap number
        public double LapStartET;           // time this lap started
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] VehicleName;          // vehicle name
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] TrackName;            // track name
        public TelemVect3 Pos;              // world position, metres
        public TelemVect3 LocalVel;         // velocity in local vehicle coordinates, m/s
        public TelemVect3 LocalAccel;       // acceleration in local vehicle coordinates, m/s^2
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public TelemVect3[] Ori;            // rows of the orientation matrix
        public TelemVect3 LocalRot;         // rotation in local vehicle coordinates, rad/s
        public TelemVect3 LocalRotAccel;    // rotational acceleration, rad/s^2
        public int Gear;                    // -1 = reverse, 0 = neutral, 1+ = forward
        public double EngineRPM;            // engine RPM
        public double EngineWaterTemp;      // Celsius
        public double EngineOilTemp;        // Celsius
        public double ClutchRPM;            // clutch RPM
        public double UnfilteredThrottle;   // 0.0-1.0
        public double UnfilteredBrake;      // 0.0-1.0
        public double UnfilteredSteering;   // -1.0-1.0, left to right
        public double UnfilteredClutch;     // 0.0-1.0
        public double FilteredThrottle;     // 0.0-1.0
        public double FilteredBrake;        // 0.0-1.0
        public double FilteredSteering;     // -1.0-1.0, left to right
        public double FilteredClutch;       // 0.0-1.0
        public double SteeringShaftTorque;  // torque around the steering shaft
        public double Front3rdDeflection;   // front 3rd spring deflection
        public double Rear3rdDeflection;    // rear 3rd spring deflection
        public double FrontWingHeight;      // front wing height
        public double FrontRideHeight;      // front ride height
        public double RearRideHeight;       // rear ride height
        public double Drag;                 // drag
        public double FrontDownforce;       // front downforce
        public double RearDownforce;        // rear downforce
        public double Fuel;                 // litres
        public double EngineMaxRPM;         // rev limit
        public byte ScheduledStops;         // pit stops left in the strategy
        [MarshalAs(UnmanagedType.U1)]
        public bool Overheating;            // overheating icon shown
        [MarshalAs(UnmanagedType.U1)]
        public bool Detached;               // a part has come off
        [MarshalAs(UnmanagedType.U1)]
        public bool Headlights;             // headlights on
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] DentSeverity;         // dents at eight locations, 0-2
        public double LastImpactET;         // time of the last impact
        public double LastImpactMagnitude;  // magnitude of the last impact
        public TelemVect3 LastImpactPos;    // position of the last impact
        public double EngineTorque;         // current engine torque
        public int CurrentSector;           // zero-based, pit lane in the sign bit
        public byte SpeedLimiter;           // pit speed limiter
        public byte MaxGears;               // forward gears
        public byte FrontTireCompoundIndex; // index into the front compounds
        public byte RearTireCompoundIndex;  // index into the rear compounds
        public double FuelCapacity;         // litres
        public byte FrontFlapActivated;     // front flap open
        public byte RearFlapActivated;      // rear flap open
        public byte RearFlapLegalStatus;    // 0 = disallowed, 1 = detected, 2 = allowed
        public byte IgnitionStarter;        // 0 = off, 1 = ignition, 2 = ignition and starter
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] FrontTireCompoundName; // front compound name
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] RearTireCompoundName; // rear compound name
        public byte SpeedLimiterAvailable;  // speed limiter fitted
        public byte AntiStallActivated;     // anti-stall on
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Unused;               // unused
        public float VisualSteeringWheelRange;  // visual steering wheel range, degrees
        public double RearBrakeBias;        // fraction of braking on the rear
        public double TurboBoostPressure;   // turbo boost pressure
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] PhysicsToGraphicsOffset; // static CG to graphical centre
        public float PhysicalSteeringWheelRange; // physical steering wheel range, degrees
        public double DeltaBest;            // delta to the best lap
        public double BatteryChargeFraction; // 0.0-1.0
        public double ElectricBoostMotorTorque;      // negative while regenerating
        public double ElectricBoostMotorRPM;         // boost motor RPM
        public double ElectricBoostMotorTemperature; // boost motor temperature
        public double ElectricBoostWaterTemperature; // boost motor coolant temperature, 0 if none
        public byte ElectricBoostMotorState; // 0 = unavailable, 1 = inactive, 2 = propulsion, 3 = regeneration
        [MarshalAs(UnmanagedType.U1)]
        public bool LapInvalidated;         // current lap invalidated
        [MarshalAs(UnmanagedType.U1)]
        public bool ABSActive;              // ABS working now
        [MarshalAs(UnmanagedType.U1)]
        public bool TCActive;               // traction control working now
        [MarshalAs(UnmanagedType.U1)]
        public bool SpeedLimiterActive;     // speed limiter working now
        public byte WiperState;             // wipers
        public byte TC;                     // traction control setting
        public byte TCMax;
        public byte TCSlip;                 // traction control slip setting
        public byte TCSlipMax;
        public byte TCCut;                  // traction control cut setting
        public byte TCCutMax;
        public byte ABS;                    // ABS setting
        public byte ABSMax;
        public byte MotorMap;               // motor map setting
        public byte MotorMapMax;
        public byte Migration;              // brake migration setting
        public byte MigrationMax;
        public byte FrontAntiSway;          // front anti-roll bar setting
        public byte FrontAntiSwayMax;
        public byte RearAntiSway;           // rear anti-roll bar setting
        public byte RearAntiSwayMax;
        public byte LiftAndCoastProgress;   // lift-and-coast progress
        public byte TrackLimitsSteps;       // track-limit steps taken
        public float Regen;                 // regeneration, kW
        public float SoC;                   // battery state of charge
        public float VirtualEnergy;         // virtual energy left
        public float TimeGapCarAhead;       // seconds
        public float TimeGapCarBehind;      // seconds
        public float TimeGapPlaceAhead;     // seconds
        public float TimeGapPlaceBehind;    // seconds
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] VehicleModel;         // vehicle model
        public IpVehicleClass VehicleClass; // one byte
        public IpVehicleChampionship VehicleChampionship; // one byte
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Expansion;            // future use
        /// <summary>
        /// FL, FR, RL, RR, in that order.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public TelemWheelV01[] Wheels;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TelemWheelV01
    {
        public double SuspensionDeflection; // metres
        public double RideHeight;           // metres
        public double SuspForce;            // pushrod load, newtons
        public double BrakeTemp;            // Celsius
        public double BrakePressure;        // 0.0-1.0
        public double Rotation;             // radians/second
        public double LateralPatchVel;      // lateral velocity at the contact patch
        public double LongitudinalPatchVel; // longitudinal velocity at the contact patch
        public double LateralGroundVel;     // lateral velocity at the contact patch
        public double LongitudinalGroundVel; // longitudinal velocity at the contact patch
        public double Camber;               // radians
        public double LateralForce;         // newtons
        public double LongitudinalForce;    // newtons
        public double TireLoad;             // newtons
        public double GripFract;            // fraction of the contact patch sliding
        public double Pressure;             // kPa
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Temperature;        // Kelvin, left/centre/right
        public double Wear;                 // fraction of tread left, 1.0 = new
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] TerrainName;          // material under the tyre
        public byte SurfaceType;            // 0 = dry, 1 = wet, 2 = grass, 3 = dirt, 4 = gravel, 5 = rumblestrip, 6 = special
        [MarshalAs(UnmanagedType.U1)]
        public bool Flat;                   // tyre flat
        [MarshalAs(UnmanagedType.U1)]
        public bool Detached;               // wheel detached
        public byte StaticUndeflectedRadius; // centimetres
        public double VerticalTireDeflection; // metres
        public double WheelYLocation;       // wheel height relative to the vehicle
        public double Toe;                  // radians
        public double TireCarcassTemperature; // Kelvin
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] TireInnerLayerTemperature;  // Kelvin, left/centre/right
        public float OptimalTemp;           // optimal tyre temperature
        public byte CompoundIndex;          // compound index
        public byte CompoundType;           // compound type
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] Expansion;            // future use
    }
}
