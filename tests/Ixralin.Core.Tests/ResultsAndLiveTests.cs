/*
 * Tests three separate pieces of the core library against fixed inputs. Results XML is parsed both
 * from a string and from a file. A LapAccumulator summarises hand-built telemetry samples and is
 * then reset. The shared-memory structs are checked byte for byte against expected native sizes
 * and field offsets. The Xml constant and the Sample helper supply the inputs, and no state is
 * shared between the tests.
 */
using System.Runtime.InteropServices;
using Ixralin.Core.LmuSharedMemory.Structs;
using Ixralin.Core.Results;
using Ixralin.Core.Telemetry;
using Xunit;

namespace Ixralin.Core.Tests;

public class ResultsAndLiveTests
{
    /// <summary>
    /// TrackCourse holds only a space, Ben's race Position is the non-number "x", and Ben has a
    /// CarType but no VehName, so the fixture exercises the parser's empty, unparsable and fallback
    /// paths.
    /// </summary>
    private const string Xml = """
        <?xml version="1.0" encoding="utf-8"?>
        <rFactorXML>
          <RaceResults>
            <TrackVenue>Circuit de Spa-Francorchamps</TrackVenue>
            <TrackCourse> </TrackCourse>
            <TimeString>2026/05/14 21:30:05</TimeString>
            <Qualify>
              <Driver><Name>Ben</Name><Position>1</Position></Driver>
            </Qualify>
            <Race>
              <Driver>
                <Name>Alex Driver</Name><VehName>Iron Lynx #60</VehName><CarClass>GT3</CarClass>
                <Position>3</Position><ClassPosition>1</ClassPosition><Laps>24</Laps>
                <BestLapTime>137.512</BestLapTime><FinishStatus>Finished Normally</FinishStatus><isPlayer>1</isPlayer>
              </Driver>
              <Driver><Name>Ben</Name><CarType>Oreca 07</CarType><Position>x</Position></Driver>
            </Race>
          </RaceResults>
        </rFactorXML>
        """;

    [Fact]
    public void Parse_reads_track_sessions_and_drivers()
    {
        var r = ResultsParser.Parse(Xml);

        Assert.Equal("Circuit de Spa-Francorchamps", r.TrackVenue);
        // A whitespace-only TrackCourse comes back as null, not as an empty string.
        Assert.Null(r.TrackCourse);
        // The "2026/05/14 21:30:05" TimeString becomes a DateTime with no time-zone conversion.
        Assert.Equal(new DateTime(2026, 5, 14, 21, 30, 5), r.FinishedAt);
        Assert.Equal(new[] { "Qualify", "Race" }, r.Sessions.Select(s => s.SessionType));
        // Only the "Race" element is flagged as a race session, and sessions keep the order they
        // have in the document.
        Assert.Equal(new[] { false, true }, r.Sessions.Select(s => s.IsRace));
        var me = r.Sessions[1].Drivers[0];
        // Car comes from VehName, and the player flag comes from isPlayer=1.
        Assert.Equal(("Iron Lynx #60", 3, 1, 24, 137.512, true), (me.Car, me.Position, me.ClassPosition, me.Laps, me.BestLapTime, me.IsPlayer));
        var ben = r.Sessions[1].Drivers[1];
        // Without VehName, Car falls back to CarType; the unparsable "x" gives a null Position
        // rather than an exception; a missing isPlayer reads as false.
        Assert.Equal(("Oreca 07", (int?)null, false), (ben.Car, ben.Position, ben.IsPlayer));
    }

    [Fact]
    public void ParseFile_reads_from_disk_and_rejects_documents_without_results()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("r.xml"), Xml);
        Assert.Equal(2, ResultsParser.ParseFile(dir.File("r.xml")).Sessions.Count);
        // A root that has no RaceResults element is rejected with FormatException instead of
        // yielding an empty result.
        Assert.Throws<FormatException>(() => ResultsParser.Parse("<rFactorXML><Other/></rFactorXML>"));
    }

    /// <summary>
    /// Speed goes in LocalVel.Z in m/s, and tyre temperature goes in the middle element of the
    /// inner-layer array in kelvin. Wheel i (0..3) gets brakeC+i and tyreK+i, so each corner is
    /// told apart by a +1 offset.
    /// </summary>
    private static TelemInfoV01 Sample(double throttle, double brake, double speedMs, double fuel, double tyreK, double brakeC) => new()
    {
        FilteredThrottle = throttle,
        FilteredBrake = brake,
        LocalVel = new TelemVect3 { Z = speedMs },
        Fuel = fuel,
        Wheels = Enumerable.Range(0, 4).Select(i => new TelemWheelV01
        {
            BrakeTemp = brakeC + i,
            TireInnerLayerTemperature = new[] { 0, tyreK + i, 0 },
        }).ToArray(),
    };

    [Fact]
    public void LapAccumulator_summarises_samples_and_resets()
    {
        var acc = new LapAccumulator();
        acc.Add(Sample(1.0, 0.0, 50, 50.0, 363.15, 400));
        acc.Add(Sample(0.5, 0.8, 20, 49.0, 373.15, 600));
        acc.Add(Sample(0.995, 0.0, 60, 47.5, 353.15, 500));
        var id = Guid.NewGuid();

        // The session id, lap number, lap time and invalidated flag are passed through unchanged;
        // only the remaining fields are computed from the samples.
        var s = acc.Snapshot(id, 7, 91.5f, invalidated: true);

        Assert.Equal((id, 7, 91.5f, true, 3), (s.SessionId, s.LapNum, s.LapTimeS, s.LapInvalidated, s.Samples));
        // Throttle 1.0 and 0.995 both count as wide open, but 0.5 does not, so 2 of 3 samples give
        // 66.67 %.
        Assert.Equal(200f / 3, s.WotPct, 3);
        // Only the second sample has brake pressure, so the brake share is 1 of 3, or 33.33 %.
        Assert.Equal(100f / 3, s.BrakePct, 3);
        // Speeds of 20, 60 and 50 m/s times 3.6 give a minimum of 72 and a maximum of 216 km/h;
        // their mean, 43.33 m/s, gives 156 km/h.
        Assert.Equal((72f, 216f, 156f), (s.VminKmh, s.VmaxKmh, s.VavgKmh));
        // FL temperatures are 363.15, 373.15 and 353.15 K, which minus 273.15 are 90, 100 and 80
        // °C, for a mean of 90. FR gets the +1 offset, so its peak is 101.
        Assert.Equal(90f, s.TireTempFlAvg!.Value, 3);
        Assert.Equal(100f, s.TireTempFlPeak!.Value, 3);
        Assert.Equal(101f, s.TireTempFrPeak!.Value, 3);
        // The brake peak comes from the 600 °C sample; RR is wheel index 3, so it reads 603.
        Assert.Equal((600f, 603f), (s.BrakeTempFlPeak!.Value, s.BrakeTempRrPeak!.Value));
        // Start fuel is taken from the first sample and end fuel from the last: 50 − 47.5 = 2.5 l
        // used.
        Assert.Equal((50f, 47.5f, 2.5f), (s.FuelLStart!.Value, s.FuelLEnd!.Value, s.FuelLUsed!.Value));

        // After Reset, a snapshot of zero samples reports 0 for counts, speeds and percentages,
        // and null for every optional temperature and fuel figure.
        acc.Reset();
        var empty = acc.Snapshot(id, 8, 0f, false);
        Assert.Equal((0, 0f, 0f), (empty.Samples, empty.VminKmh, empty.WotPct));
        Assert.Null(empty.TireTempFlAvg);
        Assert.Null(empty.BrakeTempFlPeak);
        Assert.Null(empty.FuelLUsed);
    }

    [Fact]
    public void Shared_memory_structs_marshal_to_LMUs_native_layout()
    {
        // Converts Marshal.OffsetOf's IntPtr to int so that the offsets can be compared as one
        // array.
        static int Off<T>(string field) => (int)Marshal.OffsetOf<T>(field);
        // The sizes are listed in the same order as the SizeOf calls. Reordering, retyping or
        // repacking any struct field changes these numbers and fails the test.
        Assert.Equal(
            new[] { 260, 1888, 584, 548, 260, 1300, 332, 126832, 196356, 324820 },
            new[] { Marshal.SizeOf<TelemWheelV01>(), Marshal.SizeOf<TelemInfoV01>(), Marshal.SizeOf<VehicleScoringInfoV01>(),
                    Marshal.SizeOf<ScoringInfoV01>(), Marshal.SizeOf<ApplicationStateV01>(), Marshal.SizeOf<SharedMemoryPathData>(),
                    Marshal.SizeOf<SharedMemoryGeneric>(), Marshal.SizeOf<SharedMemoryScoringData>(),
                    Marshal.SizeOf<SharedMemoryTelemetryData>(), Marshal.SizeOf<SharedMemoryObjectOut>() });
        // Each expected offset pairs, by position, with the Off call in the same place in the
        // second array.
        Assert.Equal(
            new[] { 24, 120, 152, 212, 184, 420, 428, 524, 848, 4, 36, 100, 168, 196, 506, 64, 68, 76, 84, 104, 332, 1632, 128464, 560, 61296, 4 },
            new[] { Off<TelemWheelV01>("BrakeTemp"), Off<TelemWheelV01>("Pressure"), Off<TelemWheelV01>("Wear"), Off<TelemWheelV01>("TireInnerLayerTemperature"),
                    Off<TelemInfoV01>("LocalVel"), Off<TelemInfoV01>("FilteredThrottle"), Off<TelemInfoV01>("FilteredBrake"), Off<TelemInfoV01>("Fuel"), Off<TelemInfoV01>("Wheels"),
                    Off<VehicleScoringInfoV01>("DriverName"), Off<VehicleScoringInfoV01>("VehicleName"), Off<VehicleScoringInfoV01>("TotalLaps"),
                    Off<VehicleScoringInfoV01>("LastLapTime"), Off<VehicleScoringInfoV01>("IsPlayer"), Off<VehicleScoringInfoV01>("CountLapFlag"),
                    Off<ScoringInfoV01>("Session"), Off<ScoringInfoV01>("CurrentET"), Off<ScoringInfoV01>("EndET"), Off<ScoringInfoV01>("MaxLaps"), Off<ScoringInfoV01>("NumVehicles"),
                    Off<SharedMemoryObjectOut>("Paths"), Off<SharedMemoryObjectOut>("Scoring"), Off<SharedMemoryObjectOut>("Telemetry"),
                    Off<SharedMemoryScoringData>("VehScoringInfo"), Off<SharedMemoryScoringData>("ScoringStream"), Off<SharedMemoryTelemetryData>("TelemInfo") });
    }
}
