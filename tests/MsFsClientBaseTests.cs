using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Events;
using Acars.SimClient.Windows.SimConnectLegacy;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Tests;

public class MsFsClientBaseTests : IDisposable
{
    private readonly List<ConnectionStateEventArgs> _states = new();
    private MsFsClientBase _client = null!;

    /// <summary>
    /// xUnit makes a new instance for each test, so each one starts from a freshly reset host.
    /// </summary>
    public MsFsClientBaseTests() => Sim.LoadJet();

    public void Dispose() => _client?.Stop();

    // made on the thread that pumps it, as the app makes it on its UI thread: it runs the sim's events there
    private void NewClient(params string[] excludedPaths)
    {
        _client = new MsFsClientBase(SimType.MSFS2020, excludedPaths, []);
        _client.ConnectionStateEvent += _states.Add;
    }

    private void Connect()
    {
        // FireEvent also records Sim's state as 1 in SimConnectHost, so that state is already
        // there when the client connects.
        SimConnectHost.FireEvent("Sim", 1);
        var connected = _client.Connect();
        // One pump is not enough: the connection stays pending until SimStart arrives.
        _client.ReceiveSimConnectMessage();
        Assert.False(connected.IsCompleted);

        SimConnectHost.FireEvent("SimStart");
        Assert.True(Sim.Pump(_client, connected));
    }

    [Fact]
    public void Connect_WaitsForSimStart_AndClosesOnStopQuitAndException()
    {
        NewClient();
        SimConnectHost.Running = false;
        Assert.ThrowsAsync<SimClientError>(() => _client.Connect()).GetAwaiter().GetResult();

        SimConnectHost.Running = true;
        SimConnectHost.FireEvent("Sim", 1);
        var refused = _client.Connect();
        // The sim answers with a SimConnect exception, which ends the pending Connect with false
        // and closes the connection, asking for a reconnect.
        SimConnectHost.SendException(1);
        Assert.False(Sim.Pump(_client, refused));
        Assert.Equal((ConnectedState.Closed, true), (_states[^1].State, _states[^1].ShouldTryReconnect));

        Connect();
        // Stop closes without asking for a reconnect, while the sim quitting below asks for one
        // once the quit message is pumped.
        _client.Stop();
        Assert.Equal((ConnectedState.Closed, false), (_states[^1].State, _states[^1].ShouldTryReconnect));

        Connect();
        SimConnectHost.Quit();
        _client.ReceiveSimConnectMessage();
        Assert.Equal((ConnectedState.Closed, true), (_states[^1].State, _states[^1].ShouldTryReconnect));
    }

    [Fact]
    public void CreateStartRequest_ReplacesLocalizationKeysWithTheirText()
    {
        var packages = Sim.InstallSim("Microsoft Flight Simulator");
        // The title's key sits in an official package and is replaced; the model's key sits only
        // in a community package passed to the client as excluded, so AircraftIcao keeps the raw
        // key.
        WriteLocPak(Path.Combine(packages, "Official", "asobo-aircraft-a320"), "ATCCOM.TITLE_A320.0.text", "Airbus A320neo");
        WriteLocPak(Path.Combine(packages, "Community", "excluded-mod"), "ATCCOM.AC_MODEL_A20N.0.text", "A20N");
        NewClient(Path.Combine("Community", "excluded-mod"));
        SimConnectHost.Set("TITLE", "TT:ATCCOM.TITLE_A320.0.text");
        SimConnectHost.Set("ATC MODEL", "TT:ATCCOM.AC_MODEL_A20N.0.text");
        SimConnectHost.FireEvent("Sim", 0);

        var start = Sim.Pump(_client, _client.CreateStartRequest())!;

        Assert.Equal(("Airbus A320neo", "TT:ATCCOM.AC_MODEL_A20N.0.text"), (start.Title, start.AircraftIcao));
        // Heading 10 is the 370 degrees of LoadJet wrapped below 360.
        Assert.Equal((SimType.MSFS2020, new Latitude(40.64), new Longitude(-73.78), 10d), (start.SimType, start.Latitude, start.Longitude, start.Heading));
        // Day 344 of 2026 is 10 December, and 43200 seconds into the day is 12:00.
        Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc), start.DateTime);
        Assert.Equal((false, true, false), (start.OnGround, start.GearRetractable, start.ParkBrake));
        Assert.Equal((EngineType.Jet, AircraftType.Other), (start.EngineType, start.AircraftType));

        // A title without the TT: prefix passes through unchanged, and the new request reads the
        // variable afresh.
        SimConnectHost.Set("TITLE", "Airbus A321neo");
        Assert.Equal("Airbus A321neo", Sim.Pump(_client, _client.CreateStartRequest())!.Title);
    }

    /// <summary>
    /// The key and text go into the JSON unescaped, so they must hold no quotes or backslashes.
    /// </summary>
    private static void WriteLocPak(string package, string key, string text)
    {
        Directory.CreateDirectory(package);
        File.WriteAllText(Path.Combine(package, "en-US.locPak"),
            $"{{\"LocalisationPackage\":{{\"Language\":\"en-US\",\"Strings\":{{\"{key}\":\"{text}\"}}}}}}");
    }

    [Theory]
    [InlineData(2, EngineType.Turboprop, AircraftType.Other)]
    [InlineData(3, EngineType.Helo, AircraftType.Helo)]
    [InlineData(5, EngineType.Unspecified, AircraftType.Other)]
    public void CreateStartRequest_MapsEngineTypeAsThisClientDoes(int simEngineType, EngineType engineType, AircraftType aircraftType)
    {
        // An int goes to the double overload of Set, the only form SimConnectHost.Number reads; it
        // replaces the engine type 1 that LoadJet set.
        SimConnectHost.Set("ENGINE TYPE:0", simEngineType);
        NewClient();
        Connect();

        var start = Sim.Pump(_client, _client.CreateStartRequest())!;

        Assert.Equal((engineType, aircraftType), (start.EngineType, start.AircraftType));
    }

    [Fact]
    public void Telemetry_CarriesTheDataDefinitionAndEvaluatedFeatures()
    {
        NewClient();
        _client.AircraftConfig = new AircraftConfiguration([
            new AircraftDefinition
            {
                SimType = AircraftConfigSimType.MsfsSimConnect, Title = "A320",
                Features = [new FeatureSpec { Feature = AircraftFeature.BeaconLights, Address = "LIGHTING_BEACON_1" }]
            }
        ]);
        Connect();
        Assert.Null(_client.GetLastTelemetry().Result);

        _client.RegisterDataStreams(Sim.Pump(_client, _client.CreateStartRequest())!);
        Sim.Pump(_client, _client.Start());
        _client.ReceiveSimConnectMessage();
        // The L-var is set after the last pump and still shows up in the next GetLastTelemetry.
        FsuipcHost.SetLVar("LIGHTING_BEACON_1", 1);
        var data = _client.GetLastTelemetry().Result!;

        // LoadJet's pitch of 5 comes out as -5.
        Assert.Equal((40.64, -73.78, -5, -10, 10, 23), (data.Latitude, data.Longitude, data.Pitch, data.Bank, data.Heading, data.HeadingMagnetic));
        Assert.Equal((Speed.FromKnots(250), Mass.FromPounds(30000)), (data.GroundSpeed, data.FuelQuantity));
        // Ground altitude is the 3000 ft altitude less the 13 ft of GROUND ALTITUDE.
        Assert.Equal((Length.FromFeet(3000), Length.FromFeet(2987)), (data.PlaneAltitude, data.GroundAltitude));
        Assert.Equal([90f, 91f], data.EngineN2Percent);
        Assert.Equal(7700u, data.TransponderCode);
        Assert.Equal(new Dictionary<AircraftFeature, bool> { [AircraftFeature.BeaconLights] = true }, data.Features);

        SimConnectHost.FireEvent("Unpaused");
        _client.ReceiveSimConnectMessage();
        Assert.False(_client.GetLastTelemetry().Result!.Paused);
        SimConnectHost.FireEvent("Paused");
        _client.ReceiveSimConnectMessage();
        Assert.True(_client.GetLastTelemetry().Result!.Paused);

        // A sample at latitude 0.3, longitude 0 is dropped, and the last telemetry keeps 40.64.
        SimConnectHost.Set("PLANE LATITUDE", 0.3);
        SimConnectHost.Set("PLANE LONGITUDE", 0);
        _client.ReceiveSimConnectMessage();
        Assert.Equal(40.64, _client.GetLastTelemetry().Result!.Latitude);

        SimConnectHost.Quit();
        _client.ReceiveSimConnectMessage();
        // The client is reconnected without registering the data streams again, and the new
        // position and L-var value still arrive.
        SimConnectHost.Running = true;
        SimConnectHost.FireEvent("Sim", 0);
        Sim.Pump(_client, _client.Reconnect());
        SimConnectHost.Set("PLANE LATITUDE", 41.5);
        SimConnectHost.Set("PLANE LONGITUDE", -73.78);
        _client.ReceiveSimConnectMessage();
        FsuipcHost.SetLVar("LIGHTING_BEACON_1", 0);
        data = _client.GetLastTelemetry().Result!;
        Assert.Equal((41.5, false), (data.Latitude, data.Features[AircraftFeature.BeaconLights]));
    }

    [Fact]
    public void StartRequestAndDataStreams_CloseTheConnectionWhenTheSimIsGone()
    {
        NewClient();
        Connect();
        SimConnectHost.Running = false;

        // With the sim gone the start request yields null and closes the connection, asking for a
        // reconnect; registering data streams below does the same.
        Assert.Null(Sim.Pump(_client, _client.CreateStartRequest()));
        Assert.Equal((ConnectedState.Closed, true), (_states[^1].State, _states[^1].ShouldTryReconnect));

        SimConnectHost.Running = true;
        Connect();
        SimConnectHost.Running = false;
        _client.RegisterDataStreams(new AcarsStartRequest());
        Assert.Equal((ConnectedState.Closed, true), (_states[^1].State, _states[^1].ShouldTryReconnect));
    }

    [Fact]
    public async Task SendEventToSim_SendsGearToggle_AndSimModuleInstalledChecksTheModule()
    {
        NewClient();
        Connect();
        _client.SendEventToSim(SimEvent.GearToggle);
        Assert.Equal([(uint)SimEvent.GearToggle], SimConnectHost.TransmittedEvents);

        // The manifest reports 1.0.4, which satisfies 1.0; asking for 2.0 throws a plain
        // Exception, the exact type ThrowsAsync requires.
        Sim.InstallLVarModule(Sim.InstallSim("Microsoft Flight Simulator"), "1.0.4");
        Assert.True(await _client.SimModuleInstalled(new Version(1, 0)));
        await Assert.ThrowsAsync<Exception>(() => _client.SimModuleInstalled(new Version(2, 0)));
    }

    [Fact]
    public async Task AirportLookups_AreNotSupported()
    {
        NewClient();
        await Assert.ThrowsAsync<NotSupportedException>(() => _client.GetAirportData("KJFK"));
        await Assert.ThrowsAsync<NotSupportedException>(() => _client.FindClosestAirport(new LatLonPoint(40.64, -73.78)));
    }
}
