using Acars.Models.SimClient.Enums;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Enums;
using Acars.SimClient.Events;
using Acars.SimClient.Windows.FsuipcClient;
using FSUIPC;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Tests;

public class FsuipcClientBaseTests : IDisposable
{
    public void Dispose() => FSUIPCConnection.Close();

    // the sim's state, written as FSUIPC writes offsets: values set before Process
    private static void Poke(params Offset[] offsets)
    {
        // Each Offset made with the group name Host joins that group when it is constructed, and a
        // Value set before processing is written, so processing the group writes all of them; the
        // array is only there to construct them. Deleting the group afterwards keeps the next Poke
        // from writing these same offsets again.
        FSUIPCConnection.Process("Host");
        FSUIPCConnection.DeleteGroup("Host");
    }

    private static void LoadFlight()
    {
        // Every value is scaled the way the assertions below read it back, so a changed value here
        // needs the matching expected value changed too.
        Poke(
            new Offset<string>("Host", 0x3D00, 256) { Value = "Boeing 737-800" },
            new Offset<string>("Host", 0x3C00, 256) { Value = @"SimObjects\Airplanes\B738\aircraft.cfg" },
            new Offset<string>("Host", 0x3500, 256) { Value = "B738" },
            new Offset<FsLatitude>("Host", 0x560, 8) { Value = new FsLatitude(40.64) },
            new Offset<FsLongitude>("Host", 0x568, 8) { Value = new FsLongitude(-73.78) },
            new Offset<uint>("Host", 0x580) { Value = (uint)(90 * 4294967296.0 / 360) },
            new Offset<short>("Host", 0x2A0) { Value = (short)(-13 * 65536 / 360.0) },
            new Offset<int>("Host", 0x578) { Value = (int)(-5 * 4294967296.0 / 360) },
            new Offset<ushort>("Host", 0x366) { Value = 1 },
            new Offset<short>("Host", 0xBC8) { Value = 0x7FFF },
            new Offset<ushort>("Host", 0x3BF8) { Value = 5 },
            new Offset<byte>("Host", 0x609) { Value = 1 },
            new Offset<short>("Host", 0xAEC) { Value = 2 },
            new Offset<ushort>("Host", 0x240) { Value = 2026 },
            new Offset<ushort>("Host", 0x23E) { Value = 300 },
            new Offset<byte>("Host", 0x242) { Value = 12 },
            new Offset<byte>("Host", 0x23D) { Value = 10 },
            new Offset<byte>("Host", 0x23B) { Value = 12 },
            new Offset<byte>("Host", 0x23C) { Value = 30 },
            new Offset<byte>("Host", 0x23A) { Value = 15 },
            new Offset<short>("Host", 0xC1A) { Value = 512 },
            new Offset<int>("Host", 0x2B4) { Value = 100 * 65536 },
            new Offset<int>("Host", 0x2BC) { Value = 250 * 128 },
            new Offset<short>("Host", 0x11BA) { Value = 624 },
            new Offset<int>("Host", 0x2C8) { Value = 5 * 256 },
            new Offset<double>("Host", 0x6020) { Value = 1000 },
            new Offset<short>("Host", 0x3BFA) { Value = 4096 },
            new Offset<int>("Host", 0xBDC) { Value = 8192 },
            new Offset<double>("Host", 0x30C0) { Value = 150000 },
            new Offset<int>("Host", 0x3BFC) { Value = 120000 * 256 },
            new Offset<int>("Host", 0x126C) { Value = 25000 },
            new Offset<short>("Host", 0x896) { Value = 16384 },
            new Offset<short>("Host", 0x92E) { Value = 8192 },
            new Offset<double>("Host", 0x918) { Value = 5000 },
            new Offset<double>("Host", 0x9B0) { Value = 5100 },
            new Offset<byte[]>("Host", 0x354, 2) { Value = [0x00, 0x77] });
    }

    private static FsuipcClientBase Connected(SimType simType, FlightSim runningSim = FlightSim.FSX)
    {
        FsuipcHost.Start(runningSim);
        var client = new FsuipcClientBase(simType);
        Assert.True(client.Connect().Result);
        LoadFlight();
        return client;
    }

    [Theory]
    [InlineData(SimType.FSX, FlightSim.FSX)]
    [InlineData(SimType.Prepar3D, FlightSim.P3D64)]
    [InlineData(SimType.MSFS, FlightSim.MSFS)]
    public void Connect_OpensFsuipcOnItsSimAndStopClosesIt(SimType simType, FlightSim runningSim)
    {
        FsuipcHost.Start(runningSim);
        var client = new FsuipcClientBase(simType);
        var states = new List<ConnectionStateEventArgs>();
        client.ConnectionStateEvent += states.Add;

        Assert.True(client.Connect().Result);
        Assert.Equal(ConnectedState.Connected, Assert.Single(states).State);
        client.Stop();
        Assert.False(client.Connected);
    }

    [Fact]
    public void Connect_FailsWithoutFsuipcOrForASimItDoesNotServe()
    {
        // Connect is called without waiting on its task, so both errors are thrown by Connect
        // itself before any task is returned.
        var invalid = Record.Exception(() => { new FsuipcClientBase(SimType.MSFS2020).Connect(); });
        Assert.Equal("Invalid sim type for FSUIPC: MSFS2020", Assert.IsType<SimClientError>(invalid).Message);

        // With the host stopped there is no FSUIPC to open, even for a sim type the client serves.
        FsuipcHost.Stop();
        Assert.IsType<SimClientError>(Record.Exception(() => { new FsuipcClientBase(SimType.FSX).Connect(); }));
    }

    [Theory]
    [InlineData(SimType.FSX, FlightSim.FSX, 10, 27)]
    [InlineData(SimType.Prepar3D, FlightSim.P3D64, 12, 10)]
    public void CreateStartRequest_ReadsTheStartOffsets(SimType simType, FlightSim runningSim, int month, int day)
    {
        var client = Connected(simType, runningSim);
        var start = client.CreateStartRequest().Result!;

        Assert.Equal(("Boeing 737-800", @"SimObjects\Airplanes\B738\aircraft.cfg", "B738"), (start.Title, start.ConfigFile, start.AircraftIcao));
        Assert.Equal(40.64, start.Latitude.Degrees, 6);
        Assert.Equal(-73.78, start.Longitude.Degrees, 6);
        // The true heading at 0x580 reads back as exactly 90, but the -13 degrees at 0x2A0
        // truncate to -2366 and read back as about -12.997, so the magnetic heading is about
        // 77.003 and is rounded before comparing.
        Assert.Equal((90, 77), (start.Heading, Math.Round(start.HeadingMagnetic)));
        Assert.Equal((true, true, false), (start.OnGround, start.ParkBrake, start.Paused));
        Assert.Equal((5, EngineType.Jet, 2, false), (start.FlapsCount, start.EngineType, start.EngineCount, start.UnlimitedFuel));
        Assert.Equal(AircraftType.Unknown, start.AircraftType);
        // FSX builds the date from the day of year at 0x23E, and day 300 of 2026 is 27 October,
        // while Prepar3D takes month 12 and day 10 from 0x242 and 0x23D; the start request leaves
        // out the 15 seconds at 0x23A.
        Assert.Equal(new DateTime(2026, month, day, 12, 30, 0, DateTimeKind.Utc), start.DateTime);

        // The byte at 0x609, 1 in LoadFlight, set to 3 turns the aircraft type into Helicopter.
        Poke(new Offset<byte>("Host", 0x609) { Value = 3 });
        Assert.Equal(AircraftType.Helicopter, client.CreateStartRequest().Result!.AircraftType);
    }

    [Theory]
    [InlineData(SimType.FSX, 30000)]
    [InlineData(SimType.MSFS, 25000)]
    public void Telemetry_ConvertsTheDataOffsets(SimType simType, double fuelPounds)
    {
        var client = Connected(simType);
        // Before RegisterDataStreams there is no session: CreateDataRequest gives null and
        // registering an empty start request throws.
        Assert.Null(client.CreateDataRequest().Result);
        Assert.Equal("No session active!", Assert.Throws<ArgumentException>(() => client.RegisterDataStreams(new())).Message);

        client.AircraftConfig = new AircraftConfiguration([]);
        client.RegisterDataStreams(client.CreateStartRequest().Result!);
        var data = client.GetLastTelemetry().Result!;

        Assert.Equal(40.64, data.Latitude, 6);
        // Pitch 5 comes from the -5 degrees written at 0x578, so the client reports pitch with the
        // opposite sign.
        Assert.Equal((5, 90, 77), (data.Pitch, data.Heading, Math.Round(data.HeadingMagnetic)));
        // From LoadFlight: 100 times 65536 at 0x2B4 is 100 m/s, 250 times 128 at 0x2BC is 250
        // knots, and 5 times 256 at 0x2C8 is 5 m/s.
        Assert.Equal((Speed.FromMetersPerSecond(100), Speed.FromKnots(250), Speed.FromMetersPerSecond(5)),
            (data.GroundSpeed, data.IndicatedAirspeed, data.VerticalSpeed));
        Assert.Equal((1, 2, 2, true), (data.GForce, data.Flaps, data.SimRate, data.GearUp));
        Assert.Equal((Length.FromMeters(1000), Length.Zero), (data.PlaneAltitude, data.GroundAltitude));
        // For FSX the expected 30000 lb is the 150000 at 0x30C0 less the 120000 stored times 256
        // at 0x3BFC; for MSFS it is the 25000 at 0x126C.
        Assert.Equal((Mass.FromPounds(150000), Mass.FromPounds(fuelPounds)), (data.TotalWeight, data.FuelQuantity));
        // 16384 at 0x896 reads as 100 percent and 8192 at 0x92E as 50.
        Assert.Equal([100f, 50f], data.EngineN2Percent);
        Assert.Equal([MassFlow.FromPoundsPerHour(5000), MassFlow.FromPoundsPerHour(5100)], data.EngineFuelFlow);
        Assert.Equal(7700u, data.TransponderCode);
        // Both cases run the FSX host, so the date follows the client's sim type, and unlike the
        // start request it keeps the 15 seconds.
        Assert.Equal(simType == SimType.FSX ? new DateTimeOffset(2026, 10, 27, 12, 30, 15, TimeSpan.Zero)
            : new DateTimeOffset(2026, 12, 10, 12, 30, 15, TimeSpan.Zero), data.DateTime);

        // -384 is -1.5 m/s in the 256ths used for vertical speed; it goes both to 0x2C8 and to
        // 0x30C, which comes back as the touchdown rate, while 300.5 times 65536 at 0x31E4 gives
        // the ground altitude.
        Poke(new Offset<ushort>("Host", 0x366) { Value = 0 }, new Offset<uint>("Host", 0x31E4) { Value = (uint)(300.5 * 65536) },
            new Offset<int>("Host", 0x2C8) { Value = -384 }, new Offset<int>("Host", 0x30C) { Value = -384 });
        data = client.GetLastTelemetry().Result!;
        Assert.Equal((Length.FromMeters(300.5), Speed.FromMetersPerSecond(-1.5), Speed.FromMetersPerSecond(-1.5)),
            (data.GroundAltitude, data.VerticalSpeed, data.VerticalSpeedTouchdown));

        // A non-zero byte at 0x3364 makes the client return no telemetry, and once it is cleared a
        // position of exactly 0, 0 does too.
        Poke(new Offset<byte>("Host", 0x3364) { Value = 1 });
        Assert.Null(client.GetLastTelemetry().Result);
        Poke(new Offset<byte>("Host", 0x3364) { Value = 0 }, new Offset<FsLatitude>("Host", 0x560, 8) { Value = new FsLatitude(0) },
            new Offset<FsLongitude>("Host", 0x568, 8) { Value = new FsLongitude(0) });
        Assert.Null(client.GetLastTelemetry().Result);
    }

    [Fact]
    public void AircraftConfig_ReadsEachOffsetAsItsFeatureType()
    {
        // Two features share the word at 0x0D0C and test different LightState bits; the Float
        // feature is read as a double and the IntArray feature as an int array, as the casts in
        // their rules expect.
        var config = new AircraftConfiguration([
            new AircraftDefinition
            {
                SimType = AircraftConfigSimType.Fsuipc, Icao = "B738",
                Features =
                [
                    new FeatureSpec { Feature = AircraftFeature.NavigationLights, Address = "0x0D0C", Rule = v => ((int)v & (int)LightState.Nav) != 0 },
                    new FeatureSpec { Feature = AircraftFeature.BeaconLights, Address = "0x0D0C", Rule = v => ((int)v & (int)LightState.Beacon) != 0 },
                    new FeatureSpec { Feature = AircraftFeature.CabinLights, Address = "0x66C0", Type = FeatureType.Float, Rule = v => (double)v > 0.5 },
                    new FeatureSpec { Feature = AircraftFeature.LogoLights, Address = "0x66C8", Type = FeatureType.IntArray, Length = 8, Rule = v => ((int[])v)[1] == 1 }
                ]
            }
        ]);
        var client = Connected(SimType.FSX);
        client.AircraftConfig = config;
        client.RegisterDataStreams(client.CreateStartRequest().Result!);
        Poke(new Offset<short>("Host", 0x0D0C) { Value = (short)LightState.Nav }, new Offset<double>("Host", 0x66C0) { Value = 0.8 },
            new Offset<int[]>("Host", 0x66C8, 8) { Value = [0, 1] });

        // Reading the data request stores each feature offset's value in the configuration, and
        // RunAllEvaluations then applies the rules to those values.
        client.CreateDataRequest().Wait();
        config.RunAllEvaluations();
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.NavigationLights));
        // All four features got a value, so all are enabled; with only the Nav bit set, beacon is
        // off.
        Assert.Equal((true, false), config.IsEnabledAndValue(AircraftFeature.BeaconLights));
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.CabinLights));
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.LogoLights));

        Poke(new Offset<short>("Host", 0x0D0C) { Value = (short)LightState.Beacon });
        client.CreateDataRequest().Wait();
        config.RunAllEvaluations();
        Assert.Equal((true, false), config.IsEnabledAndValue(AircraftFeature.NavigationLights));
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.BeaconLights));
    }

    [Fact]
    public void SendEventToSim_PausesTheSim()
    {
        var client = Connected(SimType.FSX);
        client.AircraftConfig = new AircraftConfiguration([]);
        client.RegisterDataStreams(client.CreateStartRequest().Result!);
        Assert.False(client.GetLastTelemetry().Result!.Paused);

        // The pause goes to the sim through FSUIPC, and the next telemetry reports it.
        client.SendEventToSim(SimEvent.Pause);

        Assert.True(client.GetLastTelemetry().Result!.Paused);
    }
}
