/*
 * Drives SimConnectClient against the SimConnectHost and FsuipcHost fakes through its whole
 * lifecycle: connecting, losing the sim and reconnecting, building the start request, streaming
 * telemetry, reading aircraft feature values, checking the WASM module and sending events. Connect
 * builds a fresh client and records its connection-state events into _states. StartTelemetry has
 * to follow it, because it registers the data streams from a start request before Start and then
 * takes the first reading. NextTelemetry handles one message and returns the latest reading.
 */
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects.Enums;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Events;
using Acars.SimClient.Windows.SimConnectClient;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Tests;

public class SimConnectClientTests : IDisposable
{
    /// <summary>
    /// Collects the events of every client that Connect creates in a test, in the order they are
    /// raised.
    /// </summary>
    private readonly List<ConnectionStateEventArgs> _states = new();
    /// <summary>
    /// Replaced by Connect, and Dispose stops whichever client is current.
    /// </summary>
    private SimConnectClient _client = new(SimType.MSFS2020);

    public SimConnectClientTests() => Sim.LoadJet();

    public void Dispose() => _client.Stop();

    private void Connect(SimType simType = SimType.MSFS2020)
    {
        _client = new SimConnectClient(simType);
        _client.ConnectionStateEvent += _states.Add;
        Assert.True(Sim.Pump(_client, _client.Connect()));
    }

    private AcarsDataRequest StartTelemetry()
    {
        // The streams come from the start request and are registered before Start.
        _client.RegisterDataStreams(Sim.Pump(_client, _client.CreateStartRequest())!);
        Sim.Pump(_client, _client.Start());
        return NextTelemetry();
    }

    private AcarsDataRequest NextTelemetry()
    {
        // One handled message is enough for the new reading to appear in GetLastTelemetry.
        _client.ReceiveSimConnectMessage();
        return _client.GetLastTelemetry().Result!;
    }

    [Fact]
    public void Connect_WithNoSim_ThrowsSimClientError()
    {
        SimConnectHost.Running = false;

        // GetAwaiter().GetResult() rethrows the SimClientError itself rather than wrapping it in
        // an AggregateException.
        var error = Assert.Throws<SimClientError>(() => _client.Connect().GetAwaiter().GetResult());

        Assert.StartsWith("Could not connect to MSFS: ", error.Message);
    }

    [Fact]
    public void Connection_StopsOnQuitAndReconnectRegistersStreamsAgain()
    {
        var config = new AircraftConfiguration([
            new AircraftDefinition
            {
                SimType = AircraftConfigSimType.MSFS2020, Icao = "A20N",
                Features = [new FeatureSpec { Feature = AircraftFeature.StrobeLights, Address = "A:LIGHT STROBE, bool" }]
            }
        ]);
        Connect();
        _client.AircraftConfig = config;
        StartTelemetry();

        // Quitting the sim has to mark the connection as disconnected with a reconnect wanted, and
        // telemetry reads then throw.
        SimConnectHost.Quit();
        _client.ReceiveSimConnectMessage();
        Assert.Contains(_states, s => s is { State: ConnectedState.Disconnected, ShouldTryReconnect: true });
        Assert.IsType<SimClientError>(Record.Exception(() => { _client.GetLastTelemetry(); }));

        SimConnectHost.Running = true;
        SimConnectHost.Set("PLANE LATITUDE", 41.5);
        // RegisterDataStreams is not called again here, so the telemetry read and the strobe
        // feature read below both rely on Reconnect registering them itself.
        Sim.Pump(_client, _client.Reconnect());
        Assert.Equal(41.5, NextTelemetry().Latitude);
        SimConnectHost.Set("LIGHT STROBE", 1);
        _client.ReceiveSimConnectMessage();
        config.RunAllEvaluations();
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.StrobeLights));

        _client.Stop();
        // Unlike a quit, an explicit Stop reports Disconnected with ShouldTryReconnect left false.
        Assert.Equal(new ConnectionStateEventArgs { State = ConnectedState.Disconnected }, _states[^1], Same);
    }

    /// <summary>
    /// Compares only State and ShouldTryReconnect, leaving any other members of the event args out
    /// of the check.
    /// </summary>
    private static readonly IEqualityComparer<ConnectionStateEventArgs> Same =
        EqualityComparer<ConnectionStateEventArgs>.Create((a, b) => a!.State == b!.State && a.ShouldTryReconnect == b.ShouldTryReconnect);

    [Fact]
    public void CreateStartRequest_ReadsTheLoadedAircraft()
    {
        Connect(SimType.MSFS2024);

        var start = Sim.Pump(_client, _client.CreateStartRequest())!;

        Assert.Equal(SimType.MSFS2024, start.SimType);
        Assert.Equal("Airbus A320 Neo Asobo", start.Title);
        Assert.Equal("A20N", start.AircraftIcao);
        Assert.Equal(new Latitude(40.64), start.Latitude);
        Assert.Equal(new Longitude(-73.78), start.Longitude);
        Assert.Equal(10, start.Heading, 6);
        Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc), start.DateTime);
        Assert.Equal((false, true, false), (start.OnGround, start.GearRetractable, start.ParkBrake));
        Assert.Equal((EngineType.Jet, AircraftType.FixedWing), (start.EngineType, start.AircraftType));

        // Engine type 3 gives EngineType.Helo, and the aircraft type turns to RotaryWing with it.
        SimConnectHost.Set("ENGINE TYPE:0", 3);
        start = Sim.Pump(_client, _client.CreateStartRequest())!;
        Assert.Equal((EngineType.Helo, AircraftType.RotaryWing), (start.EngineType, start.AircraftType));
    }

    [Fact]
    public void Telemetry_FollowsTheSim()
    {
        Connect();
        // Before Start no reading exists, so the result is null rather than an exception.
        Assert.Null(_client.GetLastTelemetry().Result);

        var data = StartTelemetry();

        Assert.Equal(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero), data.DateTime);
        Assert.Equal((40.64, -73.78), (data.Latitude, data.Longitude));
        // The magnetic heading is derived as true heading minus variation: 10 − (−13) = 23.
        Assert.Equal((-5, -10, 10, 23, -13), (data.Pitch, data.Bank, data.Heading, data.HeadingMagnetic, data.MagVar));
        Assert.Equal(Speed.FromKnots(250), data.GroundSpeed);
        Assert.Equal(Speed.FromKnots(240), data.IndicatedAirspeed);
        Assert.Equal(Speed.FromFeetPerMinute(1500), data.VerticalSpeed);
        Assert.Equal(1.2, data.GForce);
        Assert.Equal((Mass.FromPounds(150000), Mass.FromPounds(30000)), (data.TotalWeight, data.FuelQuantity));
        Assert.Equal((false, 2, true, 1, false), (data.ParkBrake, data.Flaps, data.GearUp, data.SimRate, data.SlewActive));
        // While airborne the ground altitude is the terrain height, 2987 ft, not zero.
        Assert.Equal((Length.FromFeet(3000), Length.FromFeet(2987)), (data.PlaneAltitude, data.GroundAltitude));
        Assert.Equal([90f, 91f], data.EngineN2Percent);
        Assert.Equal([MassFlow.FromPoundsPerHour(5000), MassFlow.FromPoundsPerHour(5100)], data.EngineFuelFlow);
        Assert.Equal(7700u, data.TransponderCode);

        // The engine arrays are sized by NUMBER OF ENGINES, so one engine gives one entry, and on
        // the ground GroundAltitude reads zero.
        SimConnectHost.Set("SIM ON GROUND", 1);
        SimConnectHost.Set("ENGINE TYPE:0", 0);
        SimConnectHost.Set("NUMBER OF ENGINES", 1);
        data = NextTelemetry();
        Assert.Equal(Length.Zero, data.GroundAltitude);
        Assert.Equal([50f], data.EngineN2Percent);
        Assert.Equal([MassFlow.FromPoundsPerHour(20)], data.EngineFuelFlow);

        // "Paused" sets the pause, "Sim" with 1 clears it, and "Pause" follows its data value, 1
        // on and 0 off.
        SimConnectHost.FireEvent("Paused");
        Assert.True(NextTelemetry().Paused);
        SimConnectHost.FireEvent("Sim", 1);
        Assert.False(NextTelemetry().Paused);
        SimConnectHost.FireEvent("Pause", 1);
        Assert.True(NextTelemetry().Paused);
        SimConnectHost.FireEvent("Pause", 0);
        Assert.False(NextTelemetry().Paused);

        // After a jump to about (0, 0.2) the reading still gives 40.64, so this position is not
        // taken up.
        SimConnectHost.Set("PLANE LATITUDE", 0);
        SimConnectHost.Set("PLANE LONGITUDE", 0.2);
        Assert.Equal(40.64, NextTelemetry().Latitude);
    }

    [Fact]
    public void AircraftConfig_GetsSimVarsAndLVars()
    {
        // Three address forms are used: a simvar with a ", bool" unit, a simvar with no unit, and
        // a bare LVar name.
        var config = new AircraftConfiguration([
            new AircraftDefinition
            {
                SimType = AircraftConfigSimType.MSFS2020, Icao = "A20N",
                Features =
                [
                    new FeatureSpec { Feature = AircraftFeature.BeaconLights, Address = "A:LIGHT BEACON, bool" },
                    new FeatureSpec { Feature = AircraftFeature.LandingLights, Address = "A:LIGHT LANDING" },
                    new FeatureSpec { Feature = AircraftFeature.NavigationLights, Address = "A32NX_NAV_LIGHTS" }
                ]
            }
        ]);
        // Set before connecting, so the first reading already holds these values.
        SimConnectHost.Set("LIGHT BEACON", 1);
        SimConnectHost.Set("LIGHT LANDING", 1);
        Connect();
        _client.AircraftConfig = config;

        StartTelemetry();
        // The LVar is set through FSUIPC only after telemetry has started, and RunAllEvaluations
        // then reads it.
        FsuipcHost.SetLVar("A32NX_NAV_LIGHTS", 1);
        config.RunAllEvaluations();

        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.BeaconLights));
        Assert.Equal((true, true), config.IsEnabledAndValue(AircraftFeature.NavigationLights));
        // The landing light was set to 1, but its address has no unit, and it reads as neither
        // enabled nor on.
        Assert.Equal((false, false), config.IsEnabledAndValue(AircraftFeature.LandingLights));
    }

    [Theory]
    [InlineData(SimType.MSFS2020, "Microsoft Flight Simulator")]
    [InlineData(SimType.MSFS2024, "Microsoft Flight Simulator 2024")]
    public async Task SimModuleInstalled_ChecksTheWasmModuleOfThatSim(SimType simType, string simFolder)
    {
        var packages = Sim.InstallSim(simFolder);
        _client = new SimConnectClient(simType);

        // Fails first because the module folder is absent from the Community folder.
        var missing = await Assert.ThrowsAsync<Exception>(() => _client.SimModuleInstalled(new Version(1, 0)));
        Assert.StartsWith("LVar Module Missing", missing.Message);

        Directory.CreateDirectory(Path.Combine(packages, "Community", "fsuipc-lvar-module"));
        // The folder now exists but holds no manifest, so the error changes.
        var noManifest = await Assert.ThrowsAsync<Exception>(() => _client.SimModuleInstalled(new Version(1, 0)));
        Assert.StartsWith("FSUIPC WASM module not installed", noManifest.Message);

        Sim.InstallLVarModule(packages, "1.0.4");
        // Installed 1.0.4 meets a minimum of 1.0.4, but a minimum of 1.1 throws as out of date.
        Assert.True(await _client.SimModuleInstalled(new Version(1, 0, 4)));
        var old = await Assert.ThrowsAsync<Exception>(() => _client.SimModuleInstalled(new Version(1, 1)));
        Assert.StartsWith("The FSUIPC WASM module is out of date", old.Message);
    }

    [Fact]
    public void SendEventToSim_SendsTheRequestedEvent()
    {
        Connect();

        _client.SendEventToSim(SimEvent.None);
        _client.SendEventToSim(SimEvent.Pause);

        // SimEvent.None is not transmitted, so only Pause reaches the host.
        Assert.Equal([(uint)SimEvent.Pause], SimConnectHost.TransmittedEvents);
    }
}
