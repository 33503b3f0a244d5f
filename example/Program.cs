// The library's one short example: it plays the simulator through the stand-ins' host side (SimConnectHost,
// FsuipcHost, FSUIPC offset writes) and does the app's part through the three clients, printing what comes back.
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Clients;
using Acars.SimClient.Windows.FsuipcClient;
using Acars.SimClient.Windows.SimConnectClient;
using Acars.SimClient.Windows.SimConnectLegacy;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using VMSL.Utilities.GeoUtils;

// The simulator: MSFS with an A320 lined up on JFK's runway 04L, and two airports
SimConnectHost.Running = true;
foreach (var (name, value) in new Dictionary<string, double>
         {
             ["ZULU YEAR"] = 2026, ["ZULU DAY OF YEAR"] = 344, ["ZULU TIME"] = 43200, ["PLANE LATITUDE"] = 40.6295,
             ["PLANE LONGITUDE"] = -73.7912, ["PLANE HEADING DEGREES TRUE"] = 40, ["SIM ON GROUND"] = 1,
             ["ENGINE TYPE:0"] = 1, ["NUMBER OF ENGINES"] = 2, ["TURB ENG N2:1"] = 60, ["TURB ENG N2:2"] = 60
         })
{
    SimConnectHost.Set(name, value);
}

SimConnectHost.Set("TITLE", "Airbus A320 Neo Asobo");
SimConnectHost.Set("ATC MODEL", "A20N");
SimConnectHost.Airports.Add(new FacilityAirport("KJFK", "John F Kennedy Intl", 40.64, -73.78, 4,
    [new FacilityRunway(40.64, -73.78, 40, 3000, 45, 4, 1, 22, 2, new(100, 45, true), new(0, 45, false))],
    [new FacilityParking(5, 12, 0, 12, 180, 20, 100, -200)]));
SimConnectHost.Airports.Add(new FacilityAirport("KLGA", "LaGuardia", 40.777, -73.873, 6,
    [new FacilityRunway(40.777, -73.873, 44, 2100, 45, 4, 0, 22, 0, new(0, 45, false), new(0, 45, false))], []));

// The app: SimConnectClient for MSFS 2020
var msfs = new SimConnectClient(SimType.MSFS2020);
Pump(msfs, msfs.Connect());
var start = PumpFor(msfs, msfs.CreateStartRequest())!;
Console.WriteLine($"SimConnectClient start: {start.Title} ({start.AircraftIcao}) at {start.Latitude.Degrees}, " +
                  $"{start.Longitude.Degrees}, heading {start.Heading}, {start.DateTime:u}, {start.EngineType}");
msfs.RegisterDataStreams(start);
Pump(msfs, msfs.Start());
msfs.ReceiveSimConnectMessage();
Print("SimConnectClient", msfs.GetLastTelemetry().Result!);

SimConnectHost.Set("PLANE LATITUDE", 40.6363);
SimConnectHost.Set("PLANE LONGITUDE", -73.7832);
SimConnectHost.Set("GPS GROUND SPEED", 140);
// The new position and ground speed change the packed bytes, so this receive sends one fresh data
// message. Without a change, no new telemetry would arrive.
msfs.ReceiveSimConnectMessage();
var moved = msfs.GetLastTelemetry().Result!;
Print("SimConnectClient", moved);

var jfk = PumpFor(msfs, msfs.GetAirportData("KJFK"))!;
Console.WriteLine($"Airport {jfk.ICAO} {jfk.Name}: runways " +
                  string.Join(", ", jfk.Runways.Select(r => $"{r.RunwayID.Number:00}{r.RunwayID.Designator} ({r.HeadingMagnetic}°, {r.Length})")) +
                  "; gates " + string.Join(", ", jfk.Gates.Select(g => $"{g.Name} ({g.Type})")));
// Of the two airports added, KJFK is about 0.004° from the moved position in each axis, while KLGA
// is 0.14° off in latitude and 0.09° in longitude. The result is nullable, hence the ?. below.
var closest = PumpFor(msfs, msfs.FindClosestAirport(new LatLonPoint(moved.Latitude, moved.Longitude)));
Console.WriteLine($"Closest airport: {closest?.ICAO} at {closest?.Distance}");
msfs.Stop();

// The app: the legacy MsFsClientBase, with the beacon read from an L-var through its aircraft config
var legacy = new MsFsClientBase(SimType.MSFS2020, [], [])
{
    AircraftConfig = new AircraftConfiguration([
        new AircraftDefinition
        {
            // Title is left null, so this definition matches any title on MsfsSimConnect whose
            // ICAO type equals A20N, ignoring case. The address has neither an A: nor a 0x prefix,
            // so it names an L-var, read as Int with the default rule (non-zero is on).
            SimType = AircraftConfigSimType.MsfsSimConnect, Icao = "A20N",
            Features = [new FeatureSpec { Feature = AircraftFeature.BeaconLights, Address = "LIGHTING_BEACON_1" }]
        }
    ])
};
var connecting = legacy.Connect();
SimConnectHost.FireEvent("SimStart");
Pump(legacy, connecting);
var legacyStart = PumpFor(legacy, legacy.CreateStartRequest())!;
Console.WriteLine($"MsFsClientBase start: {legacyStart.Title} ({legacyStart.AircraftIcao}), {legacyStart.AircraftType}");
legacy.RegisterDataStreams(legacyStart);
Pump(legacy, legacy.Start());
legacy.ReceiveSimConnectMessage();
// SetLVar always stores the value in LVars. It also raises OnValuesChanged, carrying only this
// L-var, if the L-var services were started. Under the default rule, 1 reads as on.
FsuipcHost.SetLVar("LIGHTING_BEACON_1", 1);
Print("MsFsClientBase", legacy.GetLastTelemetry().Result!);
legacy.Stop();

// The simulator: FSX with FSUIPC, a 737 parked at JFK, written as FSUIPC writes offsets
FsuipcHost.Start(FlightSim.FSX);
// An empty configuration gives the FSX aircraft no features.
var fsuipc = new FsuipcClientBase(SimType.FSX) { AircraftConfig = new AircraftConfiguration([]) };
await fsuipc.Connect();
// Each offset joins group Sim with its value marked as a pending write. Process below writes them
// into the stub's memory in join order, and later Process calls on Sim only read them back.
// Process throws unless the connection is open, so these writes must follow Connect.
_ = new Offset<string>("Sim", 0x3D00, 256) { Value = "Boeing 737-800" };
_ = new Offset<string>("Sim", 0x3500, 256) { Value = "B738" };
// FsLatitude stores 40.6441 × 10001750 × 2^32 / 90, about 1.94e16, written as 8 little-endian
// bytes.
_ = new Offset<FsLatitude>("Sim", 0x560, 8) { Value = new FsLatitude(40.6441) };
_ = new Offset<FsLongitude>("Sim", 0x568, 8) { Value = new FsLongitude(-73.7823) };
_ = new Offset<ushort>("Sim", 0x366) { Value = 1 };
_ = new Offset<ushort>("Sim", 0x240) { Value = 2026 };
_ = new Offset<byte>("Sim", 0x23E) { Value = 100 };
_ = new Offset<byte>("Sim", 0x23B) { Value = 12 };
_ = new Offset<double>("Sim", 0x30C0) { Value = 150000 };
_ = new Offset<int>("Sim", 0x3BFC) { Value = 120000 * 256 };
FSUIPCConnection.Process("Sim");

// The app: FsuipcClientBase for FSX, paused through SendEventToSim
var fsxStart = (await fsuipc.CreateStartRequest())!;
Console.WriteLine($"FsuipcClientBase start: {fsxStart.Title} ({fsxStart.AircraftIcao}) at {fsxStart.Latitude.Degrees:F4}, " +
                  $"{fsxStart.Longitude.Degrees:F4}, {fsxStart.DateTime:u}");
fsuipc.RegisterDataStreams(fsxStart);
Print("FsuipcClientBase", (await fsuipc.GetLastTelemetry())!);
// In the stub FSUIPC, the PAUSE_ON control writes 1 at 0x264 of its memory. The Prints before and
// after this call show Paused on each side of it.
fsuipc.SendEventToSim(SimEvent.Pause);
Print("FsuipcClientBase", (await fsuipc.GetLastTelemetry())!);
fsuipc.Stop();

// the app pumps ReceiveSimConnectMessage from its window's message loop; here until the call completes
static T PumpFor<T>(SimClientBase client, Task<T> task)
{
    Pump(client, task);
    // Result no longer blocks here, because Pump has already waited for the task.
    return task.Result;
}

// Calls ReceiveSimConnectMessage until the task finishes, and a task that never completes keeps
// this loop running. Wait then rethrows a fault or cancellation as an AggregateException.
static void Pump(SimClientBase client, Task task)
{
    while (!task.IsCompleted) client.ReceiveSimConnectMessage();
    task.Wait();
}

static void Print(string client, AcarsDataRequest data) =>
    Console.WriteLine($"{client} telemetry: {data.Latitude:F4}, {data.Longitude:F4}, heading {data.Heading}, " +
                      $"ground speed {data.GroundSpeed}, fuel {data.FuelQuantity}, on ground {data.OnGround}, paused {data.Paused}" +
                      string.Concat(data.Features.Select(f => $", {f.Key} {(f.Value ? "on" : "off")}")));
