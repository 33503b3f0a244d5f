/*
 * Abstract contract for a simulator client: connecting and reconnecting, checking a sim-side
 * module's version, start and stop, telemetry and start-of-flight snapshots, airport lookups,
 * sending events and registering data streams. The base holds only the window handle and the
 * aircraft configuration, both assigned from outside through pass-through properties. Connection
 * changes reach subscribers through ConnectionStateEvent.
 */
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Events;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Clients;

public abstract class SimClientBase
{
    public delegate void ConnectionStateHandler(ConnectionStateEventArgs args);

    protected IntPtr m_hWnd;
    /// <summary>
    /// Null until a caller assigns AircraftConfig; the base never sets it itself.
    /// </summary>
    protected AircraftConfiguration? _aircraftConfig;

    /// <summary>The app's window, whose message loop receives the SimConnect messages.</summary>
    public IntPtr WindowHandle
    {
        get => m_hWnd;
        set => m_hWnd = value;
    }

    /// <summary>The app's aircraft definitions, whose features the client reads.</summary>
    public AircraftConfiguration? AircraftConfig
    {
        get => _aircraftConfig;
        set => _aircraftConfig = value;
    }

    public abstract event ConnectionStateHandler? ConnectionStateEvent;

    public abstract Task<bool> Connect(string address = "", bool enableRetry = false);

    public abstract Task<bool> SimModuleInstalled(Version requiredVersion);

    public abstract Task Start();

    public abstract Task Reconnect();

    public abstract void Stop();

    public abstract Task<AcarsDataRequest?> GetLastTelemetry();

    public abstract Task<AcarsDataRequest?> CreateDataRequest();

    public abstract void ReceiveSimConnectMessage();

    public abstract Task<Airport?> GetAirportData(string icao);

    public abstract Task<Airport?> FindClosestAirport(LatLonPoint location);

    public abstract void SendEventToSim(SimEvent ev);

    public abstract Task<AcarsStartRequest?> CreateStartRequest();

    public abstract void RegisterDataStreams(AcarsStartRequest features);
}
