/*
 * Bridges the simulator's SimConnect API and the FSUIPC WASM variable service to the application's
 * SimClientBase contract. Connect opens a session and waits until OnRecvOpen, a SimStart event or
 * a CrashReset event with data 0 marks it ready; the host must keep calling
 * ReceiveSimConnectMessage so the SimConnect callbacks fire at all. CreateStartRequest takes a
 * one-shot aircraft snapshot, and RegisterDataStreams followed by Start subscribes to per-frame
 * flight data that MapStaticDataRequest folds into one shared _latestData snapshot, which
 * GetLastTelemetry reads. Airport lookups send facility requests whose streamed records are
 * assembled per request id in concurrent dictionaries and handed back through
 * TaskCompletionSources when the end-of-data message arrives. Stop and the error handlers tear the
 * session down, release waiting tasks and raise ConnectionStateEvent.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects;
using Acars.Models.SimObjects.Enums;
using Acars.SimClient.Clients;
using Acars.SimClient.Enums;
using Acars.SimClient.Events;
using Acars.SimClient.Windows.SimConnectClient.Extensions;
using DeepCloner.Core;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.VisualStudio.Threading;
using NetTopologySuite.Geometries;
using Nuke.Common.IO;
using Serilog;
using UnitsNet;
using VMSL.Scenery.Sources;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Windows.SimConnectClient;

/// <summary>
/// Holds at most one SimConnect session at a time in _simconnect; public methods check it for null
/// because Stop, Dispose and the error handlers clear it while callers may still be awaiting tasks.
/// </summary>
public class SimConnectClient : SimClientBase, IDisposable
{
    /// <summary>
    /// Message id passed with the window handle when opening SimConnect; the simulator posts it to
    /// that window when data is waiting, and ReceiveSimConnectMessage must then be called to
    /// dispatch the queued callbacks.
    /// </summary>
    private const int WM_USER_SIMCONNECT = 0x0402;
    /// <summary>
    /// Counters for dynamically allocated definition and request ids, shared by all instances
    /// because they are static; the constructor resets them above the largest fixed enum member so
    /// dynamic ids never overlap SimClientDefinition or SimClientRequest values.
    /// </summary>
    private static uint _currentDefinitionId;
    private static uint _currentRequestId;
    /// <summary>
    /// Binary semaphore serializing Connect, Stop and Dispose so opening and tearing down the
    /// session never overlap.
    /// </summary>
    private readonly SemaphoreSlim _simConnectSemaphore = new(1, 1);

    /// <summary>
    /// Static so the LVar event handlers are attached once per process even across reconnects; Stop
    /// detaches them and clears it, and the next OnRecvOpen attaches them again.
    /// </summary>
    private static bool callbackAdded;
    /// <summary>
    /// Completed airports keyed by upper-cased ICAO; GetAirportData answers from here without
    /// asking the simulator again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Airport> _filledAirports = new();
    private readonly JoinableTaskContext _joinableTaskContext;

    /// <summary>
    /// Airports being assembled while facility records stream in, keyed by the request id
    /// GetAirportData allocated; the matching entry in _pendingFutures is completed by the
    /// end-of-data handler.
    /// </summary>
    private readonly ConcurrentDictionary<SimClientRequest, Airport> _pendingAirports = new();
    private readonly ConcurrentDictionary<SimClientRequest, TaskCompletionSource<Airport>> _pendingFutures = new();

    private readonly MsFsSceneryReader _msfsReader;
    private readonly Lock _dataUpdateLock = new();

    /// <summary>
    /// Threshold records per request in arrival order; MapThresholds pairs entry i with runway i.
    /// </summary>
    private readonly ConcurrentDictionary<SimClientRequest, List<ThresholdRequestStruct>> _thresholdValues = new();
    private readonly SimType _simType;
    /// <summary>
    /// Last pause state from system events, copied into each new telemetry frame.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Set once a connection failure has been logged; a later COMException in Connect then throws
    /// without logging again.
    /// </summary>
    private bool _showedDisconnectedLog;
    private SimConnect _simconnect;
    /// <summary>
    /// One entry per "a:" aircraft-config address, each with its own definition and request id;
    /// PopulateSimVars finds entries here by request id.
    /// </summary>
    private ObservableCollection<SimVarRequest> _simvarRequests = new();

    /// <summary>
    /// Kept so Reconnect can register the same data streams again after the session is reopened.
    /// </summary>
    private AcarsStartRequest _startRequest;
    /// <summary>
    /// Completed with true by OnRecvOpen, SimStart or a CrashReset with data 0, and with false when
    /// Connect fails; Connect awaits it.
    /// </summary>
    private TaskCompletionSource<bool> simInReadyState;
    private TaskCompletionSource<List<Airport>> _closestAirportTask;
    private List<Airport> _airportList = new();
    private TaskCompletionSource<AcarsStartRequest?> _startRequestFuture;
    /// <summary>
    /// Single mutable telemetry snapshot overwritten in place by every flight-data frame;
    /// GetLastTelemetry hands out deep copies of it.
    /// </summary>
    private AcarsDataRequest _latestData = new();
    /// <summary>
    /// Decides whether VS_OnValuesChanged copies every configured LVar or only those the service
    /// reports as changed.
    /// </summary>
    private bool _lVarFirstRead = true;

    /// <summary>
    /// Picks the scenery reader by simulator version: SimType.MSFS2020 gets the 2020 reader and
    /// every other value the 2024 reader, whose LVarModulePath SimModuleInstalled later checks.
    /// </summary>
    public SimConnectClient(SimType simType)
    {
        _simType = simType;
        
        if (simType == SimType.MSFS2020)
        {
            _msfsReader = new MsFs2020SceneryReader(simType);
        }
        else
        {
            _msfsReader = new MsFs2024SceneryReader(simType);
        }
        _joinableTaskContext = new JoinableTaskContext();
        _joinableTaskContext.CreateFactory(_joinableTaskContext.CreateCollection());

        // Dynamic ids start one above the largest enum member: if the largest SimClientRequest
        // value is N, the first simvar request gets N+1. Unboxing with Cast<uint>() only works
        // when both enums have uint as their underlying type.
        _currentDefinitionId = Enum.GetValues(typeof(SimClientDefinition)).Cast<uint>().Max() + 1;
        _currentRequestId = Enum.GetValues(typeof(SimClientRequest)).Cast<uint>().Max() + 1;
    }

    /// <summary>
    /// Waits synchronously for the semaphore, so it blocks while Connect or Stop holds it, and
    /// stops the LVar service before disposing the session. Unlike Stop it neither completes
    /// pending airport tasks nor raises ConnectionStateEvent.
    /// </summary>
    public void Dispose()
    {
        _simConnectSemaphore.Wait();
        try
        {
            if (MSFSVariableServices.IsRunning)
            {
                MSFSVariableServices.Stop();
            }
            if (_simconnect != null)
            {
                _simconnect.Dispose();
                _simconnect = null;
            }
        }
        finally
        {
            _simConnectSemaphore.Release();
        }
    }

    public override event ConnectionStateHandler? ConnectionStateEvent;

    /// <summary>
    /// The attribute tells nullable analysis that _simconnect is non-null whenever the result is
    /// true.
    /// </summary>
    [MemberNotNullWhen(returnValue: true, member: nameof(_simconnect))]
    public override async Task<bool> Connect(string address = "", bool enableRetry = false)
    {
        // An existing session short-circuits to true, so Reconnect never opens a second session on
        // top of a live one.
        if (_simconnect != null) return true;
        // A zero timeout makes a concurrent Connect, Stop or Dispose produce an immediate false
        // instead of a wait.
        if (!await _simConnectSemaphore.WaitAsync(0)) return false;

        // Created fresh for each attempt; on success it is completed later by a SimConnect
        // callback dispatched through ReceiveSimConnectMessage, not by this method.
        simInReadyState = new TaskCompletionSource<bool>(TaskCreationOptions.AttachedToParent);

        try
        {
            // Opening only registers the client; nothing is delivered until the host pumps
            // messages, so all handlers below are attached before the first
            // ReceiveSimConnectMessage can run.
            _simconnect = new SimConnect("vmsacars", m_hWnd, WM_USER_SIMCONNECT, null, 0);
            _simconnect.OnRecvOpen += SimConnect_OnRecvOpen;
            _simconnect.OnRecvQuit += SimConnect_OnRecvQuit;
            _simconnect.OnRecvException += SimConnect_OnRecvException;
            _simconnect.OnRecvEvent += OnSimconnectOnRecvEvent;
            _simconnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
            _simconnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimobjectDataBytype;
            _simconnect.OnRecvAirportList += On_SimconnectOnRecvAirportList;
            _simconnect.OnRecvFacilityData += On_SimconnectOnRecvFacilityData;
            _simconnect.OnRecvFacilityDataEnd += On_SimConnectOnRecvFacilityDataEnd;
            _showedDisconnectedLog = false;
        }
        catch (COMException e)
        {
            // Once a failure has been logged, a repeated COMException skips the log line and
            // leaves simInReadyState untouched; the throw ends this call before that task would be
            // awaited.
            if (_showedDisconnectedLog)
            {
                throw new SimClientError("Could not connect to MSFS: " + e.Message);
            }
            
            Log.Error("MSFS Connection Error: {0}", e.Message);
            _showedDisconnectedLog = true;
            simInReadyState.SetResult(false);
            throw new SimClientError("Could not connect to MSFS: " + e.Message);
        }
        catch (Exception e)
        {
            Log.Error("MSFS Connection Error: {0}", e.Message);
            _showedDisconnectedLog = true;
            simInReadyState.SetResult(false);
            throw new SimClientError("Could not connect to MSFS: " + e.Message);
        }
        finally
        {
            // The semaphore is released before readiness is awaited, so Stop can run while this
            // call is still waiting for the open handshake.
            _simConnectSemaphore.Release();
        }

        Log.Verbose("Waiting on the connect");

        // On success OnRecvOpen completes this with true once the simulator acknowledges the
        // connection; the failure paths above throw instead of returning false.
        return await simInReadyState.Task;
    }

    private void VS_OnLogEntryReceived(object sender, LogEventArgs e)
    {
        Log.Verbose("LVar Log: {message}", e.LogEntry);
    }

    /// <summary>
    /// Checks the FSUIPC WASM module in the scenery reader's LVar folder: the folder and its
    /// manifest.json must exist and the manifest's package_version must be at least
    /// requiredVersion. Every failure is an exception; the method never returns false.
    /// </summary>
    public override async Task<bool> SimModuleInstalled(Version requiredVersion)
    {
        var lvarPath = _msfsReader.LVarModulePath;
        
        if (!Directory.Exists(lvarPath)) throw new Exception("LVar Module Missing, please download it from FSUIPC.com");

        AbsolutePath manifestFile = lvarPath / "manifest.json";
        if (File.Exists(manifestFile) == false)
        {
            throw new Exception("FSUIPC WASM module not installed, please download it from FSUIPC.com");
        }

        Dictionary<string, object> json;
        try
        {
            // FileShare.ReadWrite lets the manifest be read while another process holds it open
            // for writing.
            await using var stream = File.Open(manifestFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            json = await JsonSerializer.DeserializeAsync<Dictionary<string, object>>(stream);
        }
        catch (Exception e)
        {
            Log.Error("Error reading manifest.json: {error}", e.Message);
            throw;
        }

        if (json == null || json.Count == 0)
        {
            throw new Exception("Error reading FSUIPC WASM manifest file, please reinstall from fsuipc.com");
        }

        // A missing package_version key throws KeyNotFoundException, and an empty or malformed
        // value makes the Version constructor throw. Comparison is component-wise: 1.2.9 is below
        // 1.3, while 1.3.0 counts as above 1.3 because an omitted component compares lower.
        var version = new Version(Convert.ToString(json["package_version"]) ?? "");
        if (version < requiredVersion)
        {
            throw new Exception(
                $"The FSUIPC WASM module is out of date, minimum {requiredVersion} is required, please update from fsuipc.com");
        }

        return true;
    }

    /// <summary>
    /// Needs a prior successful Connect and RegisterDataStreams; it only issues the data requests,
    /// and the data itself arrives later through the message pump.
    /// </summary>
    public override Task Start()
    {
        if (_simconnect == null)
        {
            throw new SimClientError("No simclient initialized");
        }

        RegisterAndStartCollection();
        return Task.CompletedTask;
    }

    public override async Task Reconnect()
    {
        Log.Verbose("Calling reconnect");
        // Connect returns true at once when a session still exists, and the streams are then
        // registered again on that session as well.
        var connected = await Connect();

        if (!connected) return;

        // Streams are restored only if a start request was captured earlier, by
        // MapSimConnectStartRequest or RegisterDataStreams.
        if (_startRequest != null && _simconnect != null)
        {
            RegisterDataStreams(_startRequest);
            RegisterAndStartCollection();
        }
    }

    /// <summary>
    /// Teardown order: stop the LVar service, detach its handlers, unsubscribe the airport facility
    /// notifications, then dispose the session. The finally block always clears the session and
    /// releases waiters, even after an error.
    /// </summary>
    public override void Stop()
    {
        Log.Debug("Disconnecting from SimConnect");
        
        _simConnectSemaphore.Wait();
        try
        {
            if (MSFSVariableServices.IsRunning)
            {
                Log.Verbose("Stopping lvar collector");
                MSFSVariableServices.Stop();
            }

            if (callbackAdded)
            {
                Log.Verbose("Removing callbacks");
                MSFSVariableServices.OnValuesChanged -= VS_OnValuesChanged;
                MSFSVariableServices.OnLogEntryReceived -= VS_OnLogEntryReceived;
                callbackAdded = false;
            }
            
            // Returning here still runs the finally block, but skips the Disconnected event at the
            // end because no session existed.
            if (_simconnect == null)
            {
                Log.Verbose("No simconnect active");
                return;
            }

            try
            {
                Log.Verbose("Unsubscribing from system events");
                _simconnect?.UnsubscribeToFacilities(SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT);
            }
            catch (Exception e)
            {
                Log.Error(e, "Unsubscribe error");
            }
            
            Log.Verbose("Disposing SimConnect client");
            _simconnect?.Dispose();
        }
        catch (Exception e)
        {
            Log.Error(e, "Error with disconnecting SimConnect");
        }
        finally
        {
            _simconnect = null;
            _simConnectSemaphore.Release();
            // Completing pending airport futures with null and the closest-airport list with an
            // empty list lets awaiting GetAirportData and FindClosestAirport calls finish instead
            // of waiting on a session that is gone.
            foreach (var future in _pendingFutures.Values) future.TrySetResult(null!);
            _closestAirportTask?.TrySetResult(new List<Airport>());
        }

        // ShouldTryReconnect is false because this path is a deliberate shutdown; the error
        // handlers that call Stop raise a second event with true right afterwards.
        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Disconnected,
            ShouldTryReconnect = false
        });
    }

    /// <summary>
    /// Throws when no session exists, and returns null until a valid frame has arrived or while the
    /// position reads exactly 0,0.
    /// </summary>
    public override Task<AcarsDataRequest?> GetLastTelemetry()
    {
        if (_simconnect == null) throw new SimClientError("No SimClient installed");

        if (!_latestData.IsFilled) return Task.FromResult<AcarsDataRequest?>(null);

        if (_latestData.Latitude == 0 && _latestData.Longitude == 0)
            return Task.FromResult<AcarsDataRequest?>(null);

        // A deep copy is returned because later frames overwrite _latestData in place and would
        // otherwise change what the caller holds.
        return Task.FromResult<AcarsDataRequest?>(_latestData.DeepClone());
    }

    /// <summary>
    /// Always yields null; telemetry is read through GetLastTelemetry instead.
    /// </summary>
    public override Task<AcarsDataRequest?> CreateDataRequest()
    {
        return Task.FromResult<AcarsDataRequest?>(default);
    }

    /// <summary>
    /// Meant to be called when the window receives WM_USER_SIMCONNECT; ReceiveMessage dispatches
    /// each queued message to the OnRecv handlers on the calling thread. Any exception drops the
    /// session without taking the semaphore and asks listeners to reconnect.
    /// </summary>
    public override void ReceiveSimConnectMessage()
    {
        try
        {
            _simconnect?.ReceiveMessage();
        }
        catch (COMException e)
        {
            Log.Error(e, "ReceiveSimConnectMessage: Error in Simconnect: {error}", e.Message);
            _simconnect?.Dispose();
            _simconnect = null;
            ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
            {
                State = ConnectedState.Disconnected,
                ShouldTryReconnect = true
            });
        }
        catch (Exception e)
        {
            Log.Error(e, "Exception, SimConnect disconnected: {error}", e.Message);
            _simconnect?.Dispose();
            _simconnect = null;
            ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
            {
                State = ConnectedState.Disconnected,
                ShouldTryReconnect = true
            });
        }
    }

    /// <summary>
    /// Adds one field to a data definition. On a COMException it stops the session and requests a
    /// reconnect; _simconnect is then null, so the remaining AddDefinition calls of the same batch
    /// return without effect.
    /// </summary>
    private void AddDefinition(SimClientDefinition def, string name, string unit, SIMCONNECT_DATATYPE stype)
    {
        if (_simconnect == null) return;

        try
        {
            _simconnect.AddDefinition(def, name, unit, stype);
        }
        catch (COMException e)
        {
            Log.Error("AddDefinition: Error in Simconnect: {error}", e.Message);
            Stop();
            ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
            {
                State = ConnectedState.Disconnected,
                ShouldTryReconnect = true
            });
        }
    }

    #region SimConnect Event Processing

    #region On Recv Callbacks

    /// <summary>
    /// Runs once the simulator has accepted the connection: subscribes to the system events
    /// OnSimconnectOnRecvEvent handles, builds the airport facility definition, starts the LVar
    /// service and only then marks the connection ready.
    /// </summary>
    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        Log.Verbose("SimConnect_OnRecvOpen, app={name}", data.szApplicationName);

        if (_simconnect == null)
        {
            Log.Fatal("In SimConnect_OnRecvOpen but _simconnect is null??");
            return;
        }
        // Each SimEvent value doubles as the client event id, which lets OnSimconnectOnRecvEvent
        // cast uEventID straight back to SimEvent.
        _simconnect.SubscribeToSystemEvent(SimEvent.CrashReset, SimEvent.CrashReset.ToStringFast());
        _simconnect.SubscribeToSystemEvent(SimEvent.SimStart, SimEvent.SimStart.ToStringFast());
        _simconnect.SubscribeToSystemEvent(SimEvent.Paused, SimEvent.Paused.ToStringFast());
        _simconnect.SubscribeToSystemEvent(SimEvent.Sim, SimEvent.Sim.ToStringFast());
        _simconnect.SubscribeToSystemEvent(SimEvent.Pause, SimEvent.Pause.ToStringFast());
        

        ConfigureFacilitiesRequests();

        try
        {
            Log.Debug("Starting LVar collection");
            MSFSVariableServices.LogLevel = LOGLEVEL.LOG_LEVEL_BUFFER;
            // Guarded by the static flag because this handler runs again on every reconnect while
            // the LVar service events are static.
            if (!callbackAdded)
            {
                Log.Verbose("Adding LVar callbacks");
                MSFSVariableServices.OnValuesChanged += VS_OnValuesChanged;
                MSFSVariableServices.OnLogEntryReceived += VS_OnLogEntryReceived;
                callbackAdded = true;
            }

            MSFSVariableServices.Init();
            MSFSVariableServices.Start();
        }
        catch (Exception e)
        {
            // WASM failures are only logged; SimConnect data still flows without LVars, so
            // readiness is signalled regardless.
            Log.Error("Error initializing WASM module ${0}", e.Message);
        }

        Log.Verbose("Setting ready state");
        simInReadyState?.TrySetResult(true);
    }

    /// <summary>
    /// The simulator closed the session; Stop cleans up and raises a non-reconnect event, then a
    /// second event asks listeners to retry.
    /// </summary>
    private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        Log.Error("SimConnect_OnRecvQuit, dwid={dwid}", data.dwID);
        Stop();
        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Disconnected,
            ShouldTryReconnect = true
        });
    }

    /// <summary>
    /// Any SimConnect exception, for example one caused by a rejected definition or request, ends
    /// the whole session and triggers a reconnect request.
    /// </summary>
    private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        var e = (SIMCONNECT_EXCEPTION)data.dwException;
        Log.Error("SimConnect_OnRecvException: {error}", e);
        Stop();
        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Disconnected,
            ShouldTryReconnect = true
        });
    }

    /// <summary>
    /// Receives data requested per object: the periodic FlightDataCallback subscription lands here,
    /// and every other request id is treated as a dynamic simvar.
    /// </summary>
    private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        switch (data.dwRequestID)
        {
            case (uint)SimClientRequest.FlightDataStartup:
            case (uint)SimClientRequest.FlightDataCallback:
                MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                break;
            default:
                PopulateSimVars(data);
                break;
        }
    }

    /// <summary>
    /// Receives one-shot requests made by object type, namely the Startup snapshot and the initial
    /// FlightDataStartup frame; other ids again go to the simvar path.
    /// </summary>
    private void SimConnect_OnRecvSimobjectDataBytype(SimConnect sender,
        SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        switch (data.dwRequestID)
        {
            case (uint)SimClientRequest.Startup:
                MapSimConnectStartRequest((StartupRequestStruct)data.dwData[0]);
                break;
            case (uint)SimClientRequest.FlightDataStartup:
            case (uint)SimClientRequest.FlightDataCallback:
                MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                break;

            default:
                PopulateSimVars(data);
                break;
        }
    }

    /// <summary>
    /// Turns system events into the pause flag. Crashed and Pause pause only when data is 1;
    /// CrashReset pauses on any non-zero data and at 0 also marks the connection ready; SimStart
    /// and Sim always unpause; Paused always pauses.
    /// </summary>
    private void OnSimconnectOnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        var dwData = data.dwData;
        var eventId = (SimEvent)data.uEventID;
        Log.Verbose($"Detected SystemEvent, ID={eventId.ToStringFast()}, dwData={dwData}");

        switch (eventId)
        {
            case SimEvent.Crashed:
                HandlePause(dwData == 1);
                break;
            case SimEvent.CrashReset:
                HandlePause(dwData != 0);
                if (dwData == 0) simInReadyState?.TrySetResult(true);

                break;
            case SimEvent.SimStart:
                simInReadyState?.TrySetResult(true);
                HandlePause(false);
                break;
            case SimEvent.Paused:
                HandlePause(true);
                break;
            case SimEvent.Sim:
                HandlePause(false);
                break;
            case SimEvent.Pause:
                HandlePause(dwData == 1);
                break;
            case SimEvent.None:
            default:
                Log.Information($"Uncaptured SystemEvent, ID={eventId.ToStringFast()}, dwData={dwData}");
                break;
        }
    }

    #endregion

    #endregion

    /// <summary>
    /// Builds the one facility definition GetAirportData uses. OPEN/CLOSE pairs nest like a tree,
    /// and each record type returns the fields listed inside its block in this order, so
    /// AirportRequestStruct, RunwayRequestStruct, ThresholdRequestStruct and ParkingRequestStruct
    /// must keep their fields in the same order.
    /// </summary>
    private void ConfigureFacilitiesRequests()
    {
        if (_simconnect == null) return;

        // The airport block stays open until the last line, so runway and parking records come
        // back as children of the requested airport.
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "OPEN AIRPORT");

        // get everything we need from the base airport facility
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "ICAO");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "NAME64");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LATITUDE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LONGITUDE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "ALTITUDE");

        // Use the Open Runway to get the definition of the ICAO Airport 
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "OPEN RUNWAY");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LATITUDE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LONGITUDE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "HEADING");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LENGTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "WIDTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "PRIMARY_NUMBER");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "PRIMARY_DESIGNATOR");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "SECONDARY_NUMBER");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "SECONDARY_DESIGNATOR");

        // Get information concerning the the Threshold
        // Open the runway again as this is a duplicate call. Note that all the information from this section is for the primary location.
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "OPEN PRIMARY_THRESHOLD");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LENGTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "WIDTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "ENABLE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "CLOSE PRIMARY_THRESHOLD");

        // Open the threshold data for the secondary runway
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "OPEN SECONDARY_THRESHOLD");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "LENGTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "WIDTH");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "ENABLE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "CLOSE SECONDARY_THRESHOLD");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "CLOSE RUNWAY");

        //request taxi parking data
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "OPEN TAXI_PARKING");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "TYPE");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "NAME");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "SUFFIX");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "NUMBER");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "HEADING");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "RADIUS");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "BIAS_X");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "BIAS_Z");
        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "CLOSE TAXI_PARKING");

        _simconnect.AddToFacilityDefinition(SimClientDefinition.FacilityDetails, "CLOSE AIRPORT");

        // Binding each struct to a facility data type lets On_SimconnectOnRecvFacilityData tell
        // records apart by their runtime type; ThresholdRequestStruct is bound to PAVEMENT, the
        // type the threshold blocks are delivered under.
        _simconnect.RegisterFacilityDataDefineStruct<AirportRequestStruct>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
        _simconnect.RegisterFacilityDataDefineStruct<RunwayRequestStruct>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY);
        _simconnect.RegisterFacilityDataDefineStruct<ThresholdRequestStruct>(
            SIMCONNECT_FACILITY_DATA_TYPE.PAVEMENT);
        _simconnect.RegisterFacilityDataDefineStruct<ParkingRequestStruct>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
    }

    #region Airport Request

    /// <summary>
    /// Answers from the cache when it can; otherwise allocates a request id, seeds the three
    /// per-request dictionaries and waits until On_SimConnectOnRecvFacilityDataEnd completes the
    /// future. The result is null when no session exists or the airport never became filled.
    /// </summary>
    public override async Task<Airport?> GetAirportData(string icao)
    {
        if (_simconnect == null) return null;

        // Upper-casing makes the cache key case-insensitive, so "kabc" and "KABC" share one entry.
        icao = icao.ToUpperInvariant();
        if (_filledAirports.TryGetValue(icao, out var cachedAirport)) return cachedAirport;

        var requestId = (SimClientRequest)_currentRequestId;
        _currentRequestId++;

        // All three dictionaries are filled before the request goes out, because the data
        // callbacks index them by request id without checking for a missing key.
        _pendingFutures[requestId] = new TaskCompletionSource<Airport>(TaskCreationOptions.AttachedToParent);
        _pendingAirports[requestId] = new Airport();
        _thresholdValues[requestId] = new List<ThresholdRequestStruct>();

        _simconnect.RequestFacilityData(SimClientDefinition.FacilityDetails, requestId, icao, "");
        return await _pendingFutures[requestId].Task;
    }

    #endregion

    public override async Task<Airport?> FindClosestAirport(LatLonPoint location)
    {
        // The task is replaced even when no session exists; Stop completes it with an empty list,
        // so the await below ends when the session is torn down.
        _closestAirportTask = new TaskCompletionSource<List<Airport>>(TaskCreationOptions.AttachedToParent);

        if (_simconnect == null)
        {
            Log.Warning("Simconnect is null");
            return null;
        }

        // The list arrives in pages through On_SimconnectOnRecvAirportList, which completes the
        // task after the last page.
        _simconnect.RequestFacilitiesList_EX1(SIMCONNECT_FACILITY_LIST_TYPE.AIRPORT,
            SimClientRequest.AirportsInRange);

        var list = await _closestAirportTask.Task;

        Log.Verbose("Got the airport list, total of {n} airports", list.Count);

        // Distances are measured to each airport's reference point, and only the three nearest
        // become candidates.
        var airports = list
            .Select(a =>
            {
                a.UpdateLocations(location, 0, 0, false);
                return a;
            })
            .OrderBy(a => a.Distance)
            .Take(3)
            .ToList();

        // Candidates are fetched one at a time in distance order and the first whose bounds
        // contain the position is returned; failed lookups and airports without bounds are
        // skipped, and null means no candidate contained the position.
        foreach (var apt in airports)
        {
            var filled = await GetAirportData(apt.ICAO);
            if (filled == null || filled.Bounds == null || !filled.Bounds.Contains(location.ToPoint())) continue;

            filled.UpdateLocations(location, 0, 0, false);
            return filled;
        }

        return null;
    }

    /// <summary>
    /// Pages are numbered 0 to dwOutOf-1; page 0 starts a fresh list and the last page completes
    /// the task, so with dwOutOf 3 the list is handed over after entry 2.
    /// </summary>
    private void On_SimconnectOnRecvAirportList(SimConnect sender, SIMCONNECT_RECV_AIRPORT_LIST data)
    {
        if (data.dwEntryNumber == 0) _airportList = new List<Airport>();
        foreach (var rawFacility in data.rgData)
        {
            var facility = rawFacility as SIMCONNECT_DATA_FACILITY_AIRPORT;
            if (facility == null) continue;

            // double.IsNormal is false for 0, NaN, infinities and subnormals, so any such altitude
            // becomes Length.Zero.
            var apt = new Airport
            {
                ICAO = facility.Ident,
                Altitude = double.IsNormal(facility.Altitude) ? Length.FromMeters(facility.Altitude) : Length.Zero
            };
            apt.SetLocation(facility.Latitude, facility.Longitude);
            _airportList.Add(apt);
        }

        if (data.dwEntryNumber + 1 == data.dwOutOf) _closestAirportTask.TrySetResult(_airportList);
    }

    /// <summary>
    /// Handles one facility record at a time, dispatching on the runtime type of its first element.
    /// The runway and parking branches read ICAO, MagVar and Location from the pending airport that
    /// the airport record fills.
    /// </summary>
    private void On_SimconnectOnRecvFacilityData(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data)
    {
        var requestId = (SimClientRequest)data.UserRequestId;

        var type = data.Data[0].GetType();

        if (type == typeof(AirportRequestStruct))
        {
            var respData = (AirportRequestStruct)data.Data[0];
            //we need to know where the center of the airport is, this here just gets the airport name and icao
            _pendingAirports[requestId].ICAO = respData.ICAO;
            _pendingAirports[requestId].Name = respData.Name;
            // IsNormal rejects 0 too, so an airport whose latitude or longitude is exactly 0 is
            // marked unfilled at this point.
            if (double.IsNormal(respData.Latitude) && double.IsNormal(respData.Longitude))
            {
                _pendingAirports[requestId].SetLocation(respData.Latitude, respData.Longitude);
                _pendingAirports[requestId].IsFilled = true;
            }
            else
            {
                _pendingAirports[requestId].IsFilled = false;
            }
        }
        else if (type == typeof(RunwayRequestStruct))
        {
            // Runway coordinates are treated as the runway centre, and both ends are derived from
            // it using half the length.
            var respData = (RunwayRequestStruct)data.Data[0];
            var startLoc = new LatLonPoint(respData.Latitude, respData.Longitude);
            var width = Length.FromMeters(respData.Width);
            var length = Length.FromMeters(respData.Length);
            // Reciprocal heading: 90 gives 270, 270 gives 90, and exactly 180 gives 360.
            var othersideHeading = respData.Heading > 180 ? respData.Heading - 180 : respData.Heading + 180;

            // The byte cast keeps the low 8 bits; runway numbers 1 to 36 pass unchanged.
            var primaryRunwayId = new RunwayId
            {
                Number = (byte)respData.PrimaryNumber,
                Designator = MapRunwayDesignator(respData.PrimaryDesignator)
            };

            // The primary end lies half a length from the centre along the reciprocal heading:
            // with a 3000 m runway it is 1500 m toward othersideHeading, and the secondary end is
            // 1500 m the other way.
            var primaryLoc = startLoc.OffsetByMetres(othersideHeading, length.Meters / 2);

            var secondaryLoc =
                startLoc.OffsetByMetres(respData.Heading,
                    length.Meters / 2); // Temp value to enable generation of the runway. 

            var runwayPrimary = new Runway
            {
                RunwayID = primaryRunwayId,
                ICAO = _pendingAirports[requestId].ICAO,
                MagVar = _pendingAirports[requestId].MagVar,
                HeadingMagnetic = respData.Heading,
                Length = length,
                Width = width
            };
            runwayPrimary.SetLocation(primaryLoc.Latitude, primaryLoc.Longitude);
            runwayPrimary.ThresholdLocation = primaryLoc;
            runwayPrimary.ThresholdOffset = Length.Zero;
            runwayPrimary.CreateBounds();

            var secondaryRunwayId = new RunwayId
            {
                Number = (byte)respData.SecondaryNumber,
                Designator = MapRunwayDesignator(respData.SecondaryDesignator)
            };

            var runwaySecondary = new Runway
            {
                RunwayID = secondaryRunwayId,
                ICAO = _pendingAirports[requestId].ICAO,

                HeadingMagnetic = othersideHeading,
                MagVar = _pendingAirports[requestId].MagVar,
                Length = length,
                Width = width
            };
            runwaySecondary.SetLocation(secondaryLoc.Latitude, secondaryLoc.Longitude);
            runwaySecondary.ThresholdLocation = secondaryLoc;
            runwaySecondary.ThresholdOffset = Length.Zero;
            runwaySecondary.CreateBounds();


            // A runway id already present is not added again; appending primary before secondary
            // is the order MapThresholds relies on.
            if (!_pendingAirports[requestId].Runways.Exists(rwy => rwy.RunwayID.Equals(runwayPrimary.RunwayID)))
                _pendingAirports[requestId].Runways.Add(runwayPrimary);

            if (!_pendingAirports[requestId].Runways.Exists(rwy => rwy.RunwayID.Equals(runwaySecondary.RunwayID)))
                _pendingAirports[requestId].Runways.Add(runwaySecondary);

            // Any runway record marks the airport filled, even when the airport record's
            // coordinates were rejected.
            _pendingAirports[requestId].IsFilled = true;
        }
        else if (type == typeof(ThresholdRequestStruct))
        {
            // Thresholds are only collected here and applied at end-of-data, once all runways
            // exist.
            var respData = (ThresholdRequestStruct)data.Data[0];
            _thresholdValues[requestId]?.Add(respData);
        }
        else if (type == typeof(ParkingRequestStruct))
        {
            var respData = (ParkingRequestStruct)data.Data[0];

            // The name joins the mapped name and the number: name code 12 with number 5 gives
            // "Gate A 5", and an unmapped code leaves a leading space.
            var gate = new Gate
            {
                ICAO = _pendingAirports[requestId].ICAO,
                Name = $"{MapGateName(respData.Name)} {respData.Number}",
                Radius = Length.FromMeters(respData.Radius),
                HeadingTrue = respData.Heading,
                Type = MapGateType(respData.Type)
            };
            // Bias values are metre offsets from the airport reference point: positive Z moves
            // north (0) and negative south (180); positive X moves east (90) and negative west
            // (270). With BiasZ -40 and BiasX 25 the gate lies 40 m south, then 25 m east, of the
            // airport location.
            var latHeading = respData.BiasZ >= 0 ? 0 : 180;
            var longHeading = respData.BiasX >= 0 ? 90 : 270;

            var loc = _pendingAirports[requestId].Location;
            loc = loc.OffsetByMetres(latHeading, Math.Abs(respData.BiasZ));
            loc = loc.OffsetByMetres(longHeading, Math.Abs(respData.BiasX));

            gate.SetLocation(loc.Latitude, loc.Longitude);
            gate.CreateBounds();

            _pendingAirports[requestId].Gates.Add(gate);
        }
        else
        {
            Log.Verbose("SomethingElse");
        }
    }

    /// <summary>
    /// Finalises a request: only a filled airport is removed from pending, given threshold
    /// positions and bounds, and cached under its ICAO. The future receives the airport or null, so
    /// an unfilled lookup resolves to null rather than failing.
    /// </summary>
    private void On_SimConnectOnRecvFacilityDataEnd(SimConnect simConnect,
        SIMCONNECT_RECV_FACILITY_DATA_END data)
    {
        Airport? airport = null;
        var requestId = (SimClientRequest)data.RequestId;
        if (_pendingAirports[requestId] is { IsFilled: true })
            _pendingAirports.TryRemove(requestId, out airport);

        if (airport != null)
        {
            MapThresholds(requestId, airport);
            airport.CreateBounds();
            _filledAirports[airport.ICAO] = airport;
        }

        _pendingFutures[requestId].SetResult(airport);
    }

    /// <summary>
    /// Pairs the i-th threshold record with the i-th runway, relying on both lists having been
    /// appended primary first, then secondary. Only enabled thresholds move: a 300 m threshold puts
    /// ThresholdLocation 300 m from StartLocation along HeadingMagnetic and sets ThresholdOffset to
    /// 300 m.
    /// </summary>
    private void MapThresholds(SimClientRequest rId, Airport airport)
    {
        for (var runwayIdx = 0; runwayIdx < airport.Runways.Count; runwayIdx++)
        {
            var thresholdData = _thresholdValues[rId]?[runwayIdx];
            if (thresholdData is not { Enabled: 1 }) continue;
            var runway = airport.Runways[runwayIdx];
            var thresholdOffset = Length.FromMeters(thresholdData.Value.Length);

            runway.ThresholdLocation = runway.StartLocation.OffsetBy(runway.HeadingMagnetic, thresholdOffset);
            runway.ThresholdOffset = thresholdOffset;
            runway.CreateBounds();
        }
    }

    /// <summary>
    /// Codes outside 1 to 7, including 0, map to None.
    /// </summary>
    private static RunwayDesignator MapRunwayDesignator(int designator)
    {
        return designator switch
        {
            1 => RunwayDesignator.Left,
            2 => RunwayDesignator.Right,
            3 => RunwayDesignator.Center,
            4 => RunwayDesignator.Water,
            5 => RunwayDesignator.A,
            6 => RunwayDesignator.B,
            7 => RunwayDesignator.Last,
            _ => RunwayDesignator.None
        };
    }

    /// <summary>
    /// Codes outside 1 to 15 map to GateType.None.
    /// </summary>
    private static GateType MapGateType(int type)
    {
        return type switch
        {
            1 => GateType.RampRpGa,
            2 => GateType.RampCargo,
            3 => GateType.RampMil,
            4 => GateType.GateSmall,
            5 => GateType.GateMedium,
            6 => GateType.GateLarge,
            7 => GateType.RampGaSmall,
            8 => GateType.RampGaMedium,
            9 => GateType.RampGaLarge,
            10 => GateType.Cargo,
            11 => GateType.MeduimCargo,
            12 => GateType.LargeCargo,
            13 => GateType.RampGaExtraLarge,
            14 => GateType.Hangar,
            15 => GateType.Vehicles,
            _ => GateType.None
        };
    }

    /// <summary>
    /// Codes outside 1 to 37 give an empty string, which On_SimconnectOnRecvFacilityData still
    /// joins with the gate number.
    /// </summary>
    public static string MapGateName(int name)
    {
        return name switch
        {
            1 => "Parking",
            2 => "North Parking",
            3 => "Northeast Parking",
            4 => "East Parking",
            5 => "Southeast Parking",
            6 => "South Parking",
            7 => "Southwest Parking",
            8 => "West Parking",
            9 => "Northwest Parking",
            10 => "Gate",
            11 => "Dock",
            12 => "Gate A",
            13 => "Gate B",
            14 => "Gate C",
            15 => "Gate D",
            16 => "Gate E",
            17 => "Gate F",
            18 => "Gate G",
            19 => "Gate H",
            20 => "Gate I",
            21 => "Gate J",
            22 => "Gate K",
            23 => "Gate L",
            24 => "Gate M",
            25 => "Gate N",
            26 => "Gate O",
            27 => "Gate P",
            28 => "Gate Q",
            29 => "Gate R",
            30 => "Gate S",
            31 => "Gate T",
            32 => "Gate U",
            33 => "Gate V",
            34 => "Gate W",
            35 => "Gate X",
            36 => "Gate Y",
            37 => "Gate Z",
            _ => ""
        };
    }

    /// <summary>
    /// Code 4 and any unlisted code fall back to Jet; only 3 yields Helo, which
    /// MapSimConnectStartRequest turns into a rotary-wing aircraft.
    /// </summary>
    private static EngineType MapEngineType(int engineType)
    {
        return engineType switch
        {
            0 => EngineType.Piston,
            1 => EngineType.Jet,
            2 => EngineType.None,
            3 => EngineType.Helo,
            5 => EngineType.Turboprop,
            _ => EngineType.Jet
        };
    }

    #region Start Request

    /// <summary>
    /// Sends the event to the user aircraft at standard priority; SimEvent.None is ignored, and
    /// nothing is sent without a session.
    /// </summary>
    public override void SendEventToSim(SimEvent ev)
    {
        if (_simconnect == null) return;

        if (ev != SimEvent.None)
            _simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, ev, 0,
                Groups.IdPriorityStandard, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
    }

    /// <summary>
    /// Builds the Startup definition field by field, requests one snapshot of the user aircraft and
    /// waits for MapSimConnectStartRequest to complete the future. Field order must match
    /// StartupRequestStruct, which is filled positionally.
    /// </summary>
    public override async Task<AcarsStartRequest?> CreateStartRequest()
    {
        _startRequestFuture = new TaskCompletionSource<AcarsStartRequest?>(TaskCreationOptions.AttachedToParent);
        AddDefinition(SimClientDefinition.Startup, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.Startup, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.Startup, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(SimClientDefinition.Startup, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.Startup, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.Startup, "IS GEAR RETRACTABLE", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.Startup, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(SimClientDefinition.Startup, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);

        // String fields take no unit; STRING256 fixes each one at 256 bytes in the struct layout.
        AddDefinition(SimClientDefinition.Startup, "TITLE", null, SIMCONNECT_DATATYPE.STRING256);
        AddDefinition(SimClientDefinition.Startup, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING256);

        // Checked after the definitions because a failing AddDefinition stops the session midway.
        if (_simconnect == null) return null;

        _simconnect.RegisterDataDefineStruct<StartupRequestStruct>(SimClientDefinition.Startup);
        // Radius 0 with the USER type returns only the user's own aircraft, delivered once to
        // SimConnect_OnRecvSimobjectDataBytype.
        _simconnect.RequestDataOnSimObjectType(SimClientRequest.Startup, SimClientDefinition.Startup, 0,
            SIMCONNECT_SIMOBJECT_TYPE.USER);

        return await _startRequestFuture.Task;
    }

    /// <summary>
    /// Converts the raw startup struct into an AcarsStartRequest, stores it for Reconnect and
    /// completes the pending CreateStartRequest.
    /// </summary>
    private void MapSimConnectStartRequest(StartupRequestStruct data)
    {
        // Positions within about half a degree of 0,0 count as no position: Math.Round turns 0.4
        // and -0.5 into 0, so latitude 0.4 with longitude -0.3 becomes exactly 0,0.
        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
        {
            data.Latitude = 0;
            data.Longitude = 0;
        }

        var simtimestarttime = DateTime.UtcNow;
        // The sim date is rebuilt from year, day of year and seconds of day: day 1 with Time 90 is
        // 00:01:30 on 1 January, and day 32 lands on 1 February. The result is marked UTC because
        // the inputs are Zulu values.
        var simtime = new DateTime((int)data.Year, 1, 1);
        simtime = simtime.AddDays(data.DayOfYear - 1);
        simtimestarttime = simtime.AddSeconds(data.Time);
        simtimestarttime = DateTime.SpecifyKind(simtimestarttime, DateTimeKind.Utc);

        var fsStartRequest = new AcarsStartRequest
        {
            DateTimeSystem = DateTimeOffset.UtcNow,
            SimType = _simType,
            Latitude = new Latitude(data.Latitude),
            Longitude = new Longitude(data.Longitude),
            Heading = GeometryUtils.NormalizeHeading(data.Heading),
            DateTime = simtimestarttime,
            OnGround = data.OnGround,
            GearRetractable = data.GearRetractable,
            Title = data.Title,
            ParkBrake = data.ParkingBrake,
            EngineType = MapEngineType(data.EngineType),
            AircraftType = AircraftType.FixedWing,
        };

        // Only the Helo engine code switches the aircraft type; every other engine type stays
        // FixedWing.
        if (fsStartRequest.EngineType == EngineType.Helo)
            fsStartRequest.AircraftType = AircraftType.RotaryWing;
        fsStartRequest.AircraftIcao = data.AtcType;

        _startRequest = fsStartRequest;
        Log.Verbose("Startup data received, publishing event");
        _startRequestFuture.TrySetResult(fsStartRequest);
    }

    /// <summary>
    /// Stores the features for Reconnect, then builds the FlightData definition and the
    /// per-aircraft simvars. Field order below must match DataRequestStruct, since the struct is
    /// filled positionally.
    /// </summary>
    public override void RegisterDataStreams(AcarsStartRequest features)
    {
        _startRequest = features;
        if (_simconnect == null)
        {
            Log.Error("Simconnect error registering datastreams");
            return;
        }

        AddDefinition(SimClientDefinition.FlightData, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(SimClientDefinition.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "GROUND ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "PLANE HEADING DEGREES MAGNETIC", "degrees",
            SIMCONNECT_DATATYPE.FLOAT64); // Plane Heading Degrees Magnetic
        AddDefinition(SimClientDefinition.FlightData, "MAGVAR", "degrees",
            SIMCONNECT_DATATYPE.FLOAT64); // Variation
        AddDefinition(SimClientDefinition.FlightData, "GPS GROUND SPEED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "UNLIMITED FUEL", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "GEAR TOTAL PCT EXTENDED", "percentage", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(SimClientDefinition.FlightData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.INT32);
        
        AddDefinition(SimClientDefinition.FlightData, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "NUMBER OF ENGINES", "number", SIMCONNECT_DATATYPE.INT32);
        // Both turbine and piston readings are requested for engines 1 to 4; MapStaticDataRequest
        // picks one set per engine type.
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG N2:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG N2:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG N2:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG N2:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "PROP MAX RPM PERCENT:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "PROP MAX RPM PERCENT:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "PROP MAX RPM PERCENT:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "PROP MAX RPM PERCENT:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);

        AddDefinition(SimClientDefinition.FlightData, "TURB ENG CORRECTED FF:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG CORRECTED FF:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG CORRECTED FF:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TURB ENG CORRECTED FF:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "RECIP ENG FUEL FLOW:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "RECIP ENG FUEL FLOW:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "RECIP ENG FUEL FLOW:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "RECIP ENG FUEL FLOW:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(SimClientDefinition.FlightData, "TRANSPONDER CODE:1", "enum", SIMCONNECT_DATATYPE.INT32);
        
        AddDefinition(SimClientDefinition.FlightData, "SPOILERS ARMED", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(SimClientDefinition.FlightData, "SPOILERS HANDLE POSITION", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64);

        _simconnect?.RegisterDataDefineStruct<DataRequestStruct>(SimClientDefinition.FlightData);

        RegisterFeatureOffsets(features);
    }

    /// <summary>
    /// Configures the aircraft profile from the start request and turns each address starting with
    /// "a:", compared case-insensitively, into its own SimConnect request; every other address is
    /// left to VS_OnValuesChanged.
    /// </summary>
    private void RegisterFeatureOffsets(AcarsStartRequest features)
    {
        _aircraftConfig?.Configure(AircraftConfigSimType.MSFS2020, features.Title, features.AircraftIcao, features.ConfigFile);
        _simvarRequests.Clear();
        var count = 0;
        foreach (var (key, _) in _aircraftConfig?.GetAllAddresses() ?? new())
        {
            if (!key.StartsWith("a:", StringComparison.InvariantCultureIgnoreCase)) continue;
            SimVarRequest simVar;
            try
            {
                // Building a SimVarRequest can throw ArgumentException for the address; that
                // address is skipped and its ids are not consumed.
                simVar = new SimVarRequest
                {
                    Address = key,
                    Definition = (SimClientDefinition)_currentDefinitionId,
                    Request = (SimClientRequest)_currentRequestId
                };
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex, "Error parsing variable");
                continue;
            }


            _simvarRequests.Add(simVar);
            RegisterToSimConnect(simVar);

            // Each simvar takes the next definition and request id, which keeps ids unique so
            // PopulateSimVars can find a simvar by request id alone.
            _currentDefinitionId++;
            _currentRequestId++;
            count++;
        }

        Log.Verbose("Registered {count} simVars", count);
    }

    /// <summary>
    /// Each simvar gets a definition with a single FLOAT64 field and epsilon 0, so every delivery
    /// is one double read as dwData[0].
    /// </summary>
    private void RegisterToSimConnect(SimVarRequest simVar)
    {
        if (_simconnect == null) return;

        _simconnect.AddToDataDefinition(simVar.Definition, simVar.Name, simVar.Units,
            SIMCONNECT_DATATYPE.FLOAT64, 0.0f,
            SimConnect.SIMCONNECT_UNUSED);
        _simconnect.RegisterDataDefineStruct<double>(simVar.Definition);
    }

    /// <summary>
    /// Copies the received double into every simvar registered under this request id and into the
    /// aircraft config under that simvar's address.
    /// </summary>
    private void PopulateSimVars(SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        var requestId = (SimClientRequest)data.dwRequestID;
        foreach (var simVar in from simVar in _simvarRequests
                 where simVar.Request == requestId
                 select simVar)
        {
            simVar.Value = (double)data.dwData[0];
            _aircraftConfig?.SetValueForAddress(simVar.Address, (double)data.dwData[0]);
        }
    }

    /// <summary>
    /// For FlightData and then each simvar, a one-shot request by type gives an immediate snapshot,
    /// and a per-frame subscription with the CHANGED flag sends data only when a value differs from
    /// the last send.
    /// </summary>
    private void RegisterAndStartCollection()
    {
        if (_simconnect == null) return;

        Log.Verbose("Starting data requests");
        _simconnect.RequestDataOnSimObjectType(SimClientRequest.FlightDataStartup, SimClientDefinition.FlightData, 0, 
            SIMCONNECT_SIMOBJECT_TYPE.USER);

        _simconnect.RequestDataOnSimObject(SimClientRequest.FlightDataCallback, SimClientDefinition.FlightData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

        foreach (var simVar in _simvarRequests)
        {
            _simconnect.RequestDataOnSimObjectType(simVar.Request, simVar.Definition, 0,
                SIMCONNECT_SIMOBJECT_TYPE.USER);
            _simconnect.RequestDataOnSimObject(simVar.Request, simVar.Definition,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
                SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        }
    }

    /// <summary>
    /// Folds one flight-data frame into _latestData. Frames with a zero year, day or time, or a
    /// position within about half a degree of 0,0, are dropped, so the snapshot keeps its last
    /// accepted values.
    /// </summary>
    private void MapStaticDataRequest(DataRequestStruct data)
    {
        if (data.Year == 0 || data.DayOfYear == 0 || data.Time == 0) return;

        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0) return;

        var simtimestarttime = DateTimeOffset.MinValue;

        var simtime = new DateTime((int)data.Year, 1, 1);
        simtime = simtime.AddDays(data.DayOfYear - 1);
        simtimestarttime = new DateTimeOffset(simtime.AddSeconds(data.Time), TimeSpan.Zero);

        if (simtimestarttime == default) return;

        _latestData ??= new AcarsDataRequest();
        
        _latestData.IsFilled = true;
        _latestData.Paused = _isPaused;
        _latestData.Replay = false;
        _latestData.DateTime = simtimestarttime;
        _latestData.DateTimeSystem = DateTime.UtcNow;
        _latestData.Latitude = data.Latitude;
        _latestData.Longitude = data.Longitude;

        _latestData.Pitch =
            Math.Round(data.Pitch * -1,
                0); //MSFS provides a value that have the wrong way around, not sure if this is fsuipc or real SimConnect
        // Bank is rounded to whole degrees, so 12.6 becomes 13.
        _latestData.Bank = Math.Round(data.Bank, 0);
        _latestData.Heading = GeometryUtils.NormalizeHeading(data.Heading);
        _latestData.HeadingMagnetic = GeometryUtils.NormalizeHeading(data.HeadingMagnetic);
        _latestData.MagVar = Math.Round(data.MagVar, 2);
        _latestData.GroundSpeed = Speed.FromKnots(data.GroundSpeed);
        _latestData.IndicatedAirspeed = Speed.FromKnots(data.IndicatedSpeed);
        _latestData.VerticalSpeed = Speed.FromFeetPerMinute(data.VerticalSpeed);
        // The touchdown fields take the current vertical speed and G-force on every frame; no
        // touchdown detection happens here.
        _latestData.VerticalSpeedTouchdown = Speed.FromFeetPerMinute(data.VerticalSpeed);

        _latestData.GForce = Math.Round(data.GForce, 2);
        _latestData.GForceTouchDown = Math.Round(data.GForce, 2);
        _latestData.UnlimitedFuel = data.UnlimitedFuel;
        _latestData.TotalWeight = Mass.FromPounds(data.TotalWeight);
        _latestData.FuelQuantity = Mass.FromPounds(data.FuelQuantity);


        _latestData.ParkBrake = data.ParkingBrake;
        _latestData.Flaps = (int)data.FlapsIndex;
        // Gear counts as up only at exactly 0 percent; any partial extension reads as down.
        _latestData.GearUp = data.GearExtendedPct == 0;
        _latestData.SimRate = data.SimulationRate;
        _latestData.OnGround = data.OnGround;
        _latestData.SlewActive = data.SlewActive;

        _latestData.PlaneAltitude = Length.FromFeet(data.PlaneAltitude);
        // Height above ground while airborne: a plane at 1500 ft over ground at 320 ft gives 1180
        // ft. On the ground it is forced to zero.
        _latestData.GroundAltitude = !_latestData.OnGround
            ? Length.FromFeet(Math.Round(data.PlaneAltitude - data.GroundAltitude, 2))
            : Length.Zero;

        _latestData.EngineType = MapEngineType(data.EngineType);
        _latestData.EngineCount = Convert.ToInt16(data.EngineCount);
        // The arrays are reallocated every frame at EngineCount length; only the first four slots
        // are filled below, so engines beyond four keep default values.
        _latestData.EngineN2Percent = new float[_latestData.EngineCount];
        _latestData.EngineFuelFlow = new MassFlow[_latestData.EngineCount];

        _latestData.TransponderCode = (uint)data.TransponderCode;

        if (_latestData.EngineCount >= 1)
        {
            // Piston engines use the prop RPM percentage and reciprocating fuel flow; every other
            // engine type uses turbine N2 and corrected fuel flow.
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.PropEng1N2, 2));
                _latestData.EngineFuelFlow[0] = MassFlow.FromPoundsPerHour(data.PropEng1FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.TurbEng1N2, 2));
                _latestData.EngineFuelFlow[0] = MassFlow.FromPoundsPerHour(data.TurbEng1FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 2)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.PropEng2N2, 2));
                _latestData.EngineFuelFlow[1] = MassFlow.FromPoundsPerHour(data.PropEng2FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.TurbEng2N2, 2));
                _latestData.EngineFuelFlow[1] = MassFlow.FromPoundsPerHour(data.TurbEng2FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 3)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.PropEng3N2, 2));
                _latestData.EngineFuelFlow[2] = MassFlow.FromPoundsPerHour(data.PropEng3FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.TurbEng3N2, 2));
                _latestData.EngineFuelFlow[2] = MassFlow.FromPoundsPerHour(data.TurbEng3FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 4)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.PropEng4N2, 2));
                _latestData.EngineFuelFlow[3] = MassFlow.FromPoundsPerHour(data.PropEng4FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.TurbEng4N2, 2));
                _latestData.EngineFuelFlow[3] = MassFlow.FromPoundsPerHour(data.TurbEng4FuelFlow);
            }
        }
    }

    /// <summary>
    /// Copies LVar values from the FSUIPC WASM service into the aircraft config. While
    /// _lVarFirstRead is true, every configured address that exists as an LVar is copied; otherwise
    /// the call returns early when nothing changed and copies only the changed addresses.
    /// </summary>
    private void VS_OnValuesChanged(object sender, EventArgs e)
    {
        if (_latestData == null) return;
        if (!MSFSVariableServices.IsRunning) return;
        if (!_lVarFirstRead)
            if (MSFSVariableServices.LVarsChanged == null || MSFSVariableServices.LVarsChanged.Count == 0) return;

        if (_aircraftConfig == null) return;
        foreach (var (fsuipcAddress, _) in _aircraftConfig.GetAllAddresses())
        {
            if (!_lVarFirstRead && !MSFSVariableServices.LVarsChanged.Exists(fsuipcAddress)) continue;
            // Addresses the service does not know as LVars are skipped, so SimConnect ("a:")
            // addresses from the same config pass through untouched here.
            if (!MSFSVariableServices.LVars.Exists(fsuipcAddress)) continue;
            var variable = MSFSVariableServices.LVars[fsuipcAddress];

            var value = variable.Value;

            _aircraftConfig.SetValueForAddress(fsuipcAddress, value);
        }
    }

    /// <summary>
    /// Sets the pause flag under _dataUpdateLock; _isPaused also feeds the next frame that
    /// MapStaticDataRequest writes.
    /// </summary>
    private void HandlePause(bool isPaused)
    {
        lock (_dataUpdateLock)
        {
            _latestData ??= new AcarsDataRequest();
            
            _isPaused = isPaused;
            _latestData.Paused = isPaused;
        }
    }

    #endregion
}
