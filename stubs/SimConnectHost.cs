// Host side of the SimConnect stand-in: a test or the example plays the simulator through it. It holds the sim's state
// (running or not, simulation variables, system event states, airports) and what the clients transmitted.
using System.Collections.Concurrent;

namespace Microsoft.FlightSimulator.SimConnect;

public static class SimConnectHost
{
    private static readonly ConcurrentDictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, uint> EventStates = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly List<SimConnect> Connections = new();

    public static bool Running { get; set; }
    public static List<FacilityAirport> Airports { get; } = new();
    public static List<uint> TransmittedEvents { get; } = new();

    public static void Set(string name, double value) => Variables[name] = value;

    public static void Set(string name, string text) => Variables[name] = text;

    public static void FireEvent(string name, uint data = 0)
    {
        EventStates[name] = data;
        foreach (var connection in Connections.ToList()) connection.Notify(name, data);
    }

    // the sim refuses a request of each client, as SimConnect reports an exception
    public static void SendException(uint exception)
    {
        foreach (var connection in Connections.ToList()) connection.Exception(exception);
    }

    public static void Quit()
    {
        Running = false;
        foreach (var connection in Connections.ToList()) connection.Quit();
    }

    public static void Reset()
    {
        Running = false;
        Variables.Clear();
        EventStates.Clear();
        Connections.Clear();
        Airports.Clear();
        TransmittedEvents.Clear();
    }

    internal static double Number(string name) => Variables.TryGetValue(name, out var value) && value is double number ? number : 0;

    internal static string Text(string name) => Variables.TryGetValue(name, out var value) && value is string text ? text : "";

    internal static uint EventState(string name) => EventStates.GetValueOrDefault(name);
}

// a facility record of the sim: each field boxed with its SimConnect type (FLOAT64, FLOAT32, INT32, ...)
public interface IFacility
{
    object Field(string name);
    IEnumerable<IFacility> Children(string block);
}

public record FacilityAirport(string Icao, string Name, double Latitude, double Longitude, double Altitude,
    FacilityRunway[] Runways, FacilityParking[] Parkings) : IFacility
{
    public object Field(string name) => name switch
    {
        "ICAO" => Icao,
        "NAME64" => Name,
        "LATITUDE" => Latitude,
        "LONGITUDE" => Longitude,
        "ALTITUDE" => Altitude,
        _ => throw new ArgumentException($"No airport field {name}")
    };

    public IEnumerable<IFacility> Children(string block) => block switch
    {
        "RUNWAY" => Runways,
        "TAXI_PARKING" => Parkings,
        _ => []
    };
}

public record FacilityRunway(double Latitude, double Longitude, float Heading, float Length, float Width,
    int PrimaryNumber, int PrimaryDesignator, int SecondaryNumber, int SecondaryDesignator,
    FacilityThreshold PrimaryThreshold, FacilityThreshold SecondaryThreshold) : IFacility
{
    public object Field(string name) => name switch
    {
        "LATITUDE" => (object)Latitude,
        "LONGITUDE" => Longitude,
        "HEADING" => Heading,
        "LENGTH" => Length,
        "WIDTH" => Width,
        "PRIMARY_NUMBER" => PrimaryNumber,
        "PRIMARY_DESIGNATOR" => PrimaryDesignator,
        "SECONDARY_NUMBER" => SecondaryNumber,
        "SECONDARY_DESIGNATOR" => SecondaryDesignator,
        _ => throw new ArgumentException($"No runway field {name}")
    };

    public IEnumerable<IFacility> Children(string block) => block switch
    {
        "PRIMARY_THRESHOLD" => [PrimaryThreshold],
        "SECONDARY_THRESHOLD" => [SecondaryThreshold],
        _ => []
    };
}

public record FacilityThreshold(float Length, float Width, bool Enabled) : IFacility
{
    public object Field(string name) => name switch
    {
        "LENGTH" => (object)Length,
        "WIDTH" => Width,
        "ENABLE" => Enabled ? 1 : 0,
        _ => throw new ArgumentException($"No threshold field {name}")
    };

    public IEnumerable<IFacility> Children(string block) => [];
}

public record FacilityParking(int Type, int Name, int Suffix, uint Number, float Heading, float Radius, float BiasX, float BiasZ)
    : IFacility
{
    public object Field(string name) => name switch
    {
        "TYPE" => (object)Type,
        "NAME" => Name,
        "SUFFIX" => Suffix,
        "NUMBER" => Number,
        "HEADING" => Heading,
        "RADIUS" => Radius,
        "BIAS_X" => BiasX,
        "BIAS_Z" => BiasZ,
        _ => throw new ArgumentException($"No parking field {name}")
    };

    public IEnumerable<IFacility> Children(string block) => [];
}
