/*
 * Connects to the simulator through SimConnect and keeps one mutable AcarsDataRequest snapshot.
 * SimConnect data callbacks overwrite that snapshot, and callers read it back as deep clones.
 * Connect opens the session, subscribes to system events and waits until a Sim or SimStart event
 * marks the sim ready. It then starts the FSUIPC variable services, whose change callback copies
 * aircraft-config L-var values into the snapshot's feature map. RegisterDataStreams defines the
 * flight data, RegisterAndStartCollection requests it, and ReceiveSimConnectMessage must be pumped
 * for any callback to run. A semaphore serializes connect, stop, dispose, telemetry reads and
 * feature updates, while a separate lock guards writes into the snapshot.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects;
using Acars.SimClient;
using Acars.SimClient.Clients;
using Acars.SimClient.Events;
using Acars.SimClient.Windows.SimConnectLegacy.Extensions;
using DeepCloner.Core;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.VisualStudio.Threading;
using Nuke.Common.IO;
using Serilog;
using Serilog.Events;
using UnitsNet.Units;
using VMSL.Scenery.Sources;
using VMSL.Utilities.GeoUtils;
using EngineType = Acars.Models.SimClient.Enums.EngineType;

namespace Acars.SimClient.Windows.SimConnectLegacy;

public sealed class MsFsClientBase : SimClientBase, IDisposable
{
    /// <summary>
    /// Message id handed to SimConnect with the window handle. SimConnect posts this message to
    /// that window when data is waiting, and ReceiveSimConnectMessage then dispatches it to the
    /// handlers below.
    /// </summary>
    private const int WM_USER_SIMCONNECT = 0x0402;
    private const SIMCONNECT_SIMOBJECT_TYPE _simConnectUserType = SIMCONNECT_SIMOBJECT_TYPE.USER;

    /// <summary>
    /// Static, so it is shared by every instance. The static variable-services events get handlers
    /// attached once per process, bound to the instance that attached them, until Stop detaches
    /// them.
    /// </summary>
    private static bool callbackAdded = false;

    /// <summary>
    /// Single-slot gate. Connect and GetLastTelemetry use WaitAsync(0), so they return immediately
    /// when it is taken, while Dispose, Stop and the L-var callback block until it is free.
    /// </summary>
    private readonly SemaphoreSlim _simConnectSemaphore = new(1, 1);
    /// <summary>
    /// Guards field writes to _latestData from the SimConnect data callbacks and pause handling,
    /// and the deep clone taken in GetLastTelemetry, so a reader never copies a half-updated
    /// snapshot.
    /// </summary>
    private readonly object _dataUpdateLock = new();

    private readonly JoinableTaskContext _joinableTaskContext;
    private readonly JoinableTaskCollection _jtc;
    private readonly JoinableTaskFactory _jtf;

    private readonly MsFs2020SceneryReader _msfsReader;
    private readonly SimType _simType;
    /// <summary>
    /// Starts non-null but unfilled. GetLastTelemetry returns null until MapStaticDataRequest sets
    /// IsFilled.
    /// </summary>
    private AcarsDataRequest? _latestData = new();
    /// <summary>
    /// While true, VS_OnValuesChanged reads every configured address instead of only the changed
    /// ones, because no change events exist yet at start-up.
    /// </summary>
    private bool _lVarFirstRead = true;
    private VMSL.Scenery.Scenery.BglReader.LocalizedStrings? _localizedStrings;
    private bool _showedDisconnectedLog;
    private SimConnect? _simconnect;
    private AcarsStartRequest? _startRequest;
    /// <summary>
    /// Created fresh by each Connect. A Sim event with data 0 or a SimStart event completes it with
    /// true, and a SimConnect exception completes it with false. It is set to null once the ready
    /// wait is over.
    /// </summary>
    private TaskCompletionSource<bool>? simInReadyState;
    private bool _isPaused;

    /// <summary>
    /// Replaced by each CreateStartRequest call and completed by MapSimConnectStartRequest when the
    /// startup data arrives.
    /// </summary>
    private TaskCompletionSource<AcarsStartRequest?> _startRequestFuture = new();

    public MsFsClientBase(
        SimType simType,
        string[] excludedPaths,
        string[] msFsExcludeFiles)
    {
        _simType = simType;
        // The reader is used here only for the L-var module path and for localized title strings.
        // The sim type reported in start requests comes from _simType.
        _msfsReader = new MsFs2020SceneryReader(SimType.MSFSTK)
        {
            ExcludedPaths = excludedPaths,
            ScanMode = VMSL.Scenery.Scenery.MsFsScanMode.Minimal
        };

        // A parameterless JoinableTaskContext takes the constructing thread as its main thread.
        // Event handling in OnSimconnectOnRecvEvent is switched back to that thread.
        _joinableTaskContext = new JoinableTaskContext();
        _jtc = _joinableTaskContext.CreateCollection();
        _jtf = _joinableTaskContext.CreateFactory(_jtc);
    }

    public void Dispose()
    {
        // Waits synchronously so disposal cannot interleave with Connect, Stop or a telemetry
        // read. It stops the variable services before releasing the SimConnect session.
        _simConnectSemaphore.Wait();
        try
        {
            if (MSFSVariableServices.IsRunning) MSFSVariableServices.Stop();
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

    /// <summary>
    /// Loads the localized strings on first use and caches them. MapSimConnectStartRequest clears
    /// the cache after each use, so the next localized title loads them again.
    /// </summary>
    [MemberNotNull(nameof(_localizedStrings))]
    private void LoadLocalizedStrings()
    {
        if (_localizedStrings is null) _localizedStrings = _msfsReader.LoadLocalizedStrings();
    }

    public override event SimClientBase.ConnectionStateHandler? ConnectionStateEvent;

    /// <summary>
    /// Never returns false: every failure throws with a message meant for the user. The manifest's
    /// package_version is parsed as a Version and compared component-wise, so a manifest at 1.2.9
    /// fails a 1.2.10 requirement. A missing key makes the indexer throw, and an empty value makes
    /// the Version constructor throw.
    /// </summary>
    public override async Task<bool> SimModuleInstalled(Version requiredVersion)
    {
        var lVarModuleDirectory = _msfsReader.LVarModulePath;
        if (!Directory.Exists(lVarModuleDirectory)) throw new Exception("LVar Module Missing, please download it from FSUIPC.com");

        AbsolutePath manifestFile = lVarModuleDirectory / "manifest.json";
        if (!File.Exists(manifestFile)) throw new Exception("FSUIPC WASM module not installed, please download it from FSUIPC.com");

        Dictionary<string, object>? json;

        try
        {
            // FileShare.ReadWrite lets the manifest be read even if another process has it open
            // for writing.
            await using var jsonStream =
                File.Open(manifestFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            json = await JsonSerializer.DeserializeAsync<Dictionary<string, object>>(jsonStream);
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

        var version = new Version(Convert.ToString(json["package_version"]) ?? "");
        if (version < requiredVersion)
            throw new Exception(
                $"The FSUIPC WASM module is out of date, minimum {requiredVersion} is required, please update from fsuipc.com");

        return true;
    }

    /// <summary>
    /// Returns false without waiting if another call holds the semaphore, or if the sim reports an
    /// exception before it is ready. Returns true at once if a session already exists. A failure to
    /// construct the session throws SimClientError after logging.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_simconnect))]
    public override async Task<bool> Connect(string address = "", bool enableRetry = false)
    {
        if (!await _simConnectSemaphore.WaitAsync(0))
        {
            return false;
        }

        try
        {
            if (_simconnect != null) return true;

            try
            {
                _simconnect = new SimConnect("vmsacars", m_hWnd, WM_USER_SIMCONNECT, null, 0);

                // Reset after a successful open so the next outage is logged again.
                _showedDisconnectedLog = false;
            }
            catch (COMException e)
            {
                // A COM failure is logged once per outage, which keeps repeated reconnect attempts
                // from flooding the log. Other exceptions are logged every time.
                if (!_showedDisconnectedLog)
                {
                    Log.Error("MSFS Connection Error: {0}", e.Message);
                    _showedDisconnectedLog = true;
                }

                throw new SimClientError("Could not connect to MSFS: " + e.Message);
            }
            catch (Exception e)
            {
                Log.Error("MSFS Connection Error: {0}", e.Message);
                _showedDisconnectedLog = true;

                throw new SimClientError("Could not connect to MSFS: " + e.Message);
            }

            // RunContinuationsAsynchronously keeps the event handler's TrySetResult from running
            // the rest of Connect inline on the handler's thread.
            simInReadyState = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _simconnect.OnRecvOpen += SimConnect_OnRecvOpen;
            _simconnect.OnRecvQuit += SimConnect_OnRecvQuit;
            _simconnect.OnRecvException += SimConnect_OnRecvException;
            _simconnect.OnRecvEvent += OnSimconnectOnRecvEvent;

            _simconnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
            _simconnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimobjectDataBytype;

            // The Sim and SimStart subscriptions are what complete simInReadyState. If nothing
            // pumps ReceiveSimConnectMessage, the await below never finishes.
            _simconnect.SubscribeToSystemEvent(SimEvent.Sim, SimEvent.Sim.ToStringFast());
            _simconnect.SubscribeToSystemEvent(SimEvent.SimStart, SimEvent.SimStart.ToStringFast());
            _simconnect.SubscribeToSystemEvent(SimEvent.Paused, SimEvent.Paused.ToStringFast());
            _simconnect.SubscribeToSystemEvent(SimEvent.Unpaused, SimEvent.Unpaused.ToStringFast());
            _simconnect.SubscribeToSystemEvent(SimEvent.View, SimEvent.View.ToStringFast());

            // Joining the collection lets the event tasks queued by OnSimconnectOnRecvEvent, which
            // switch to the main thread, run while this await is pending.
            using (_jtc.Join())
            {
                if (!await simInReadyState.Task) return false;
            }

            simInReadyState = null;

            try
            {
                MSFSVariableServices.LogLevel = (LOGLEVEL)2;

                // The static flag keeps the handlers from being attached twice when Connect runs
                // again after a reconnect without Stop.
                if (!callbackAdded)
                {
                    MSFSVariableServices.OnValuesChanged += VS_OnValuesChanged;
                    MSFSVariableServices.OnLogEntryReceived += VS_OnLogEntryReceived;
                    callbackAdded = true;
                }

                // Init must precede Start. Failures here are only logged, so Connect still returns
                // true and flight telemetry works without L-var features.
                MSFSVariableServices.Init();

                MSFSVariableServices.Start();
            }
            catch (Exception e)
            {
                Log.Error(@"Error initializing WASM module ${0}", e.Message);
            }
        }
        finally
        {
            _simConnectSemaphore.Release();
        }

        return true;
    }

    private void VS_OnLogEntryReceived(object? sender, LogEventArgs e)
    {
        Log.Verbose("LVar Log: {message}", e.LogEntry);
    }

    /// <summary>
    /// Starts collection only on a successful connect. The flight-data definition must already
    /// exist from RegisterDataStreams for the requests to be valid.
    /// </summary>
    public override async Task Start()
    {
        if (await Connect())
        {
            RegisterAndStartCollection();
        }
    }

    /// <summary>
    /// A new SimConnect session has no definitions, so the saved start request is replayed before
    /// collection restarts. Nothing is registered if no start request was ever stored.
    /// </summary>
    public override async Task Reconnect()
    {
        if (await Connect() && _startRequest != null && _simconnect != null)
        {
            RegisterDataStreams(_startRequest);
            RegisterAndStartCollection();
        }
    }

    /// <summary>
    /// Stops the variable services, detaches the static handlers, then disposes the session.
    /// _simconnect is cleared in finally even if disposal throws. Because of the early return, the
    /// Closed event with ShouldTryReconnect false is raised only when a session existed.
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

            if (_simconnect == null)
            {
                Log.Verbose("No simconnect active");
                return;
            }

            try
            {
                Log.Verbose("Unsubscribing from system events");
            }
            catch (Exception e)
            {
                Log.Error(e, "Unsubscribe error");
            }

            Log.Verbose("Disposing");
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
        }

        // Raised after the semaphore is released, so a handler that calls Connect finds the gate
        // free.
        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Closed,
            ShouldTryReconnect = false
        });
    }

    /// <summary>
    /// Returns null when the gate is busy, when there is no session, when no valid sample has
    /// arrived yet, or when the position is exactly 0,0. Otherwise it returns a deep clone, so
    /// later callbacks cannot change the caller's copy.
    /// </summary>
    public override async Task<AcarsDataRequest?> GetLastTelemetry()
    {
        // Attempt to acquire semaphore without waiting
        if (!await _simConnectSemaphore.WaitAsync(0))
        {
            // Another thread holds the semaphore; skip this execution
            return null;
        }

        try
        {
            // Proceed with safe access to SimConnect
            if (_simconnect == null)
                return null;

            if (!_latestData!.IsFilled)
                return null;

            // MapStaticDataRequest already drops positions that round to 0,0. This also covers the
            // default coordinates of a snapshot that only HandlePause created.
            if (_latestData != null && _latestData is { Latitude: 0.0d, Longitude: 0.0d })
                return null;

            lock (_dataUpdateLock) return _latestData.DeepClone();
        }
        finally
        {
            _simConnectSemaphore.Release();
        }
    }

    /// <summary>
    /// Always completes with null. Telemetry for this client comes from GetLastTelemetry.
    /// </summary>
    public override Task<AcarsDataRequest?> CreateDataRequest()
    {
        return Task.FromResult<AcarsDataRequest?>(null);
    }

    /// <summary>
    /// Dispatches queued SimConnect messages to the handlers on the calling thread. Any exception
    /// ends the session and raises Closed with ShouldTryReconnect true.
    /// </summary>
    public override void ReceiveSimConnectMessage()
    {
        try
        {
            if (_simconnect == null) return;

            _simconnect.ReceiveMessage();
        }
        catch (COMException e)
        {
            Log.Error(e, "ReceiveSimConnectMessage: Error in Simconnect: {error}", e.Message);
            _simconnect?.Dispose();
            _simconnect = null;

            ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
            {
                State = ConnectedState.Closed,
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
                State = ConnectedState.Closed,
                ShouldTryReconnect = true
            });
        }
    }

    /// <summary>
    /// Always throws. Airport lookups are not provided by this client.
    /// </summary>
    public override Task<Airport> GetAirportData(string icao)
    {
        throw new NotSupportedException();
    }

    public override Task<Airport> FindClosestAirport(LatLonPoint location)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Skipped silently when there is no session. A COM failure runs Stop, which clears
    /// _simconnect, so the remaining AddDefinition calls in the same batch return early.
    /// </summary>
    private void AddDefinition(
        Definition def,
        string name,
        string? unit,
        SIMCONNECT_DATATYPE stype)
    {
        if (_simconnect is null) return;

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
                State = ConnectedState.Closed,
                ShouldTryReconnect = true
            });
        }
    }

    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        Log.Verbose("SimConnect_OnRecvOpen, app={name}", data.szApplicationName);
    }

    /// <summary>
    /// Stop raises Closed with ShouldTryReconnect false, then this raises Closed with it true.
    /// Listeners therefore see both events, and the last one asks for a reconnect.
    /// </summary>
    private void SimConnect_OnRecvQuit(SimConnect? sender, SIMCONNECT_RECV data)
    {
        Log.Error("SimConnect_OnRecvQuit, dwid={dwid}", data.dwID);

        Stop();

        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Closed,
            ShouldTryReconnect = true
        });
    }

    /// <summary>
    /// Failing the pending ready wait makes an in-progress Connect return false instead of waiting
    /// forever.
    /// </summary>
    private void SimConnect_OnRecvException(SimConnect? sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        var ex = (SIMCONNECT_EXCEPTION)data.dwException;
        Log.Error("SimConnect_OnRecvException: {error}", ex);

        simInReadyState?.TrySetResult(false);

        Stop();

        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs
        {
            State = ConnectedState.Closed,
            ShouldTryReconnect = true
        });
    }

    /// <summary>
    /// Periodic updates from the per-object request arrive here. dwData[0] is the DataRequestStruct
    /// registered for Definition.FlightData, and it is mapped under the data lock.
    /// </summary>
    private void SimConnect_OnRecvSimobjectData(SimConnect? sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        switch (data.dwRequestID)
        {
            case (uint)Request.FlightDataStartup:
            case (uint)Request.FlightDataCallback:
                lock (_dataUpdateLock) MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// By-type answers arrive here: the one-shot startup request from CreateStartRequest, and the
    /// first flight-data snapshot from RegisterAndStartCollection.
    /// </summary>
    private void SimConnect_OnRecvSimobjectDataBytype(SimConnect? sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        switch (data.dwRequestID)
        {
            case (uint)Request.Startup:
                MapSimConnectStartRequest((StartupRequestStruct)data.dwData[0]);
                break;
            case (uint)Request.FlightDataStartup:
            case (uint)Request.FlightDataCallback:
                lock (_dataUpdateLock) MapStaticDataRequest((DataRequestStruct)data.dwData[0]);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Event values are captured before the work is queued, and the switch then runs on the
    /// JoinableTaskContext's main thread. A Sim event with data 0 completes the ready wait and
    /// clears pause, while any non-zero Sim data sets pause. A View event with data 0 sets pause.
    /// </summary>
    private void OnSimconnectOnRecvEvent(SimConnect? sender, SIMCONNECT_RECV_EVENT data)
    {
        var dwData = data.dwData;
        var eventId = (SimEvent)data.uEventID;

        Log.Debug($"Detected SystemEvent, ID={eventId.ToStringFast()}, dwData={dwData}");

        // The returned task is not awaited. It is tracked in _jtc, which Connect joins while
        // waiting for readiness.
        _jtf.RunAsync(async () =>
        {
            await _jtf.SwitchToMainThreadAsync();

            switch (eventId)
            {
                case SimEvent.Pause:
                    HandlePause(dwData == 1);
                    break;
                case SimEvent.Sim:
                    if (dwData == 0) simInReadyState?.TrySetResult(true);
                    HandlePause(dwData != 0);
                    break;
                case SimEvent.SimStart:
                    simInReadyState?.TrySetResult(true);
                    HandlePause(false);
                    break;
                case SimEvent.Paused:
                    HandlePause(true);
                    break;
                case SimEvent.Unpaused:
                    HandlePause(false);
                    break;
                case SimEvent.View:
                    HandlePause(dwData == 0);
                    break;
                default:
                    Log.Information($"Uncaptured SystemEvent, ID={eventId.ToStringFast()}, dwData={dwData}");
                    break;
            }
        });
    }

    /// <summary>
    /// Stores the start request even without a session so Reconnect can replay it. SimConnect fills
    /// DataRequestStruct in the order of these AddDefinition calls, so each new variable needs a
    /// struct field at the same position with a matching type: INT32 to a 32-bit integer, FLOAT64
    /// to a double, FLOAT32 to a float.
    /// </summary>
    public override void RegisterDataStreams(AcarsStartRequest features)
    {
        _startRequest = features;
        if (_simconnect == null)
        {
            Log.Error("Simconnect error registering datastreams");
            return;
        }

        // The Zulu fields are whole numbers. MapStaticDataRequest rebuilds the timestamp from
        // year, day of year and seconds of day.
        AddDefinition(Definition.FlightData, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "GROUND ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "MAGVAR", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "GPS GROUND SPEED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "UNLIMITED FUEL", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "GEAR TOTAL PCT EXTENDED", "percentage", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.FlightData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.INT32);

        AddDefinition(Definition.FlightData, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "NUMBER OF ENGINES", "number", SIMCONNECT_DATATYPE.INT32);

        // Four slots are always defined for each engine-specific variable. MapStaticDataRequest
        // fills only as many as NUMBER OF ENGINES reports, choosing the piston or turbine set from
        // ENGINE TYPE:0.
        AddDefinition(Definition.FlightData, "TURB ENG N2:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG N2:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);

        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:1", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:2", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:3", "percent", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "PROP MAX RPM PERCENT:4", "percent", SIMCONNECT_DATATYPE.FLOAT32);

        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "TURB ENG CORRECTED FF:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);

        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:2", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:3", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        AddDefinition(Definition.FlightData, "RECIP ENG FUEL FLOW:4", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT32);
        
        AddDefinition(Definition.FlightData, "LIGHT NAV", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT BEACON", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT TAXI", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT STROBE", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT LANDING", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "LIGHT WING", "bool", SIMCONNECT_DATATYPE.INT32);
        
        AddDefinition(Definition.FlightData, "TRANSPONDER CODE:1", "enum", SIMCONNECT_DATATYPE.INT32);
        
        AddDefinition(Definition.FlightData, "SPOILERS ARMED", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.FlightData, "SPOILERS HANDLE POSITION", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64);
        

        // Must come after all AddDefinition calls for FlightData, because it binds the completed
        // definition to the struct layout.
        _simconnect?.RegisterDataDefineStruct<DataRequestStruct>(Definition.FlightData);

        RegisterFeatureOffsets(features);
    }

    private void RegisterFeatureOffsets(AcarsStartRequest features)
    {
        // The aircraft configuration uses the title, ICAO type and config file from the start
        // request. It is skipped when no configuration object exists.
        _aircraftConfig?.Configure(AircraftConfigSimType.MsfsSimConnect, features.Title, features.AircraftIcao, features.ConfigFile);
    }

    /// <summary>
    /// First a one-shot by-type request with radius 0, which returns the user aircraft at once.
    /// Then a per-frame request flagged CHANGED, so later updates arrive only when some defined
    /// value differs.
    /// </summary>
    private void RegisterAndStartCollection()
    {
        if (_simconnect == null) return;

        _simconnect?.RequestDataOnSimObjectType(Request.FlightDataStartup, Definition.FlightData, 0U,
            _simConnectUserType);

        _simconnect?.RequestDataOnSimObject(Request.FlightDataCallback, Definition.FlightData,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
    }

    private void MapStaticDataRequest(DataRequestStruct data)
    {
        // Drops samples whose Zulu fields are zero, and positions that round to 0,0. For example,
        // latitude 0.4 and longitude -0.3 both round to 0, so the sample is ignored and the
        // previous snapshot stays.
        if (data.Year == 0 || data.DayOfYear == 0 || data.Time == 0) return;

        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0) return;

        // Day of year is 1-based: day 32 with time 3600 gives the 32nd day of the year at 01:00,
        // marked as UTC through the zero offset.
        var dt = new DateTime((int)data.Year, 1, 1);
        dt = dt.AddDays(data.DayOfYear - 1);
        dt = dt.AddSeconds(data.Time);
        var timestamp = new DateTimeOffset(dt, TimeSpan.Zero);

        if (timestamp == default(DateTimeOffset)) return;

        _latestData ??= new AcarsDataRequest();

        _latestData.IsFilled = true;
        // Taken from the field set by HandlePause, so a new sample keeps the current pause state.
        _latestData.Paused = _isPaused;
        _latestData.Replay = false;
        _latestData.DateTime = timestamp;
        _latestData.DateTimeSystem = DateTime.UtcNow;
        _latestData.Latitude = data.Latitude;
        _latestData.Longitude = data.Longitude;
        // The sign is flipped and the value rounded to whole degrees, so a raw -5.4 becomes 5.
        _latestData.Pitch = Math.Round(data.Pitch * -1D, 0);
        _latestData.Bank = Math.Round(data.Bank, 0);
        _latestData.Heading = data.Heading.NormalizeHeading();
        _latestData.HeadingMagnetic = data.HeadingMagnetic.NormalizeHeading();
        _latestData.MagVar = Math.Round(data.MagVar, 2);
        _latestData.GroundSpeed = UnitsNet.Speed.FromKnots(data.GroundSpeed);
        _latestData.IndicatedAirspeed = UnitsNet.Speed.FromKnots(data.IndicatedSpeed);
        _latestData.VerticalSpeed = UnitsNet.Speed.FromFeetPerMinute(data.VerticalSpeed);
        // The touchdown fields copy the current sample on every update, so they hold the last
        // sample received.
        _latestData.VerticalSpeedTouchdown = UnitsNet.Speed.FromFeetPerMinute(data.VerticalSpeed);
        _latestData.GForce = Math.Round(data.GForce, 2);
        _latestData.GForceTouchDown = Math.Round(data.GForce, 2);
        _latestData.UnlimitedFuel = data.UnlimitedFuel;
        _latestData.TotalWeight = UnitsNet.Mass.FromPounds(data.TotalWeight);
        _latestData.FuelQuantity = UnitsNet.Mass.FromPounds(data.FuelQuantity);
        _latestData.ParkBrake = data.ParkingBrake;
        _latestData.Flaps = (int)data.FlapsIndex;
        // Only a gear value of exactly 0 counts as up, so a partly extended gear is reported as
        // down.
        _latestData.GearUp = data.GearExtendedPct == 0.0;
        _latestData.SimRate = data.SimulationRate;
        _latestData.OnGround = data.OnGround;
        _latestData.SlewActive = data.SlewActive;
        _latestData.PlaneAltitude = UnitsNet.Length.FromFeet(data.PlaneAltitude);
        // Airborne, this is height above ground: 1200.5 - 300.25 gives 900.25 ft. On the ground it
        // is zero.
        _latestData.GroundAltitude = !_latestData.OnGround
            ? UnitsNet.Length.FromFeet(Math.Round(data.PlaneAltitude - data.GroundAltitude, 2))
            : UnitsNet.Length.Zero;
        _latestData.EngineType = MapEngineType(data.EngineType);
        // Convert.ToInt16 throws for counts outside the short range. The arrays are sized to the
        // count: zero engines give empty arrays, and engines beyond the fourth keep default
        // values.
        _latestData.EngineCount = Convert.ToInt16(data.EngineCount);
        _latestData.EngineN2Percent = new float[_latestData.EngineCount];
        _latestData.EngineFuelFlow = new UnitsNet.MassFlow[_latestData.EngineCount];
        _latestData.TransponderCode = (uint)data.TransponderCode;

        // props
        if (_latestData.EngineCount >= 1)
        {
            // Only piston engines use the prop variables. Jet, turboprop, helicopter and
            // unspecified types all take the turbine variables.
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.PropEng1N2, 2));
                _latestData.EngineFuelFlow[0] = UnitsNet.MassFlow.FromPoundsPerHour(data.PropEng1FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[0] = Convert.ToSingle(Math.Round(data.TurbEng1N2, 2));
                _latestData.EngineFuelFlow[0] = UnitsNet.MassFlow.FromPoundsPerHour(data.TurbEng1FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 2)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.PropEng2N2, 2));
                _latestData.EngineFuelFlow[1] = UnitsNet.MassFlow.FromPoundsPerHour(data.PropEng2FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[1] = Convert.ToSingle(Math.Round(data.TurbEng2N2, 2));
                _latestData.EngineFuelFlow[1] = UnitsNet.MassFlow.FromPoundsPerHour(data.TurbEng2FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 3)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.PropEng3N2, 2));
                _latestData.EngineFuelFlow[2] = UnitsNet.MassFlow.FromPoundsPerHour(data.PropEng3FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[2] = Convert.ToSingle(Math.Round(data.TurbEng3N2, 2));
                _latestData.EngineFuelFlow[2] = UnitsNet.MassFlow.FromPoundsPerHour(data.TurbEng3FuelFlow);
            }
        }

        if (_latestData.EngineCount >= 4)
        {
            if (_latestData.EngineType == EngineType.Piston)
            {
                _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.PropEng4N2, 2));
                _latestData.EngineFuelFlow[3] = UnitsNet.MassFlow.FromPoundsPerHour(data.PropEng4FuelFlow);
            }
            else
            {
                _latestData.EngineN2Percent[3] = Convert.ToSingle(Math.Round(data.TurbEng4N2, 2));
                _latestData.EngineFuelFlow[3] = UnitsNet.MassFlow.FromPoundsPerHour(data.TurbEng4FuelFlow);
            }
        }
    }

    /// <summary>
    /// For each configured address whose L-var exists, copies the value into the aircraft
    /// configuration: all addresses on the first read, and afterwards only those in the changed
    /// set. When any value was copied, it evaluates the configuration under the semaphore and
    /// writes every enabled feature into the snapshot's Features map.
    /// </summary>
    private void VS_OnValuesChanged(object? sender, EventArgs e)
    {
        if (_latestData == null || !MSFSVariableServices.IsRunning) return;

        // When we spin up we won't have any lvar change events, so we want to read all of the ones we're interested in
        if (!_lVarFirstRead && (MSFSVariableServices.LVarsChanged == null || MSFSVariableServices.LVarsChanged.Count == 0)) return;

        var hasAnyValues = false;

        if (_aircraftConfig == null) return;
        
        foreach (var (addr, _) in _aircraftConfig.GetAllAddresses())
        {
            if ((_lVarFirstRead || MSFSVariableServices.LVarsChanged.Exists(addr)) &&
                MSFSVariableServices.LVars.Exists(addr))
            {
                var value = MSFSVariableServices.LVars[addr].Value;
                _aircraftConfig.SetValueForAddress(addr, value);
                hasAnyValues = true;
            }
        }

        // No matching addresses means nothing new to evaluate, so the semaphore is not taken.
        if (!hasAnyValues) return;

        _simConnectSemaphore.Wait();

        try
        {
            _aircraftConfig?.RunAllEvaluations();

            foreach (var value in AircraftFeatureExtensions.GetValues())
            {
                // A missing configuration yields (false, false). Disabled features are not
                // written, so they keep any earlier value in the map.
                var (itemIsEnabled, itemValue) = _aircraftConfig?.IsEnabledAndValue(value) ?? (false, false);

                if (itemIsEnabled) _latestData.Features[value] = itemValue;
            }
        }
        finally
        {
            _simConnectSemaphore.Release();
        }
    }

    /// <summary>
    /// Updates both the field and the snapshot under the data lock. The next MapStaticDataRequest
    /// copies the same paused flag, and a snapshot is created if none exists yet.
    /// </summary>
    private void HandlePause(bool isPaused)
    {
        lock (_dataUpdateLock)
        {
            // If telemetry is as of yet unfilled, instantiate _latestData
            _latestData ??= new AcarsDataRequest();

            _isPaused = isPaused;
            _latestData.Paused = isPaused;
        }
    }

    /// <summary>
    /// Replaces the future before connecting so the startup callback completes the new one. Returns
    /// null without a session. Otherwise it waits until MapSimConnectStartRequest completes the
    /// future, which happens only while ReceiveSimConnectMessage is being pumped. A SimClientError
    /// from Connect propagates to the caller.
    /// </summary>
    public override async Task<AcarsStartRequest?> CreateStartRequest()
    {
        _startRequestFuture = new TaskCompletionSource<AcarsStartRequest?>();
        await Connect();

        AddDefinition(Definition.Startup, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        AddDefinition(Definition.Startup, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "IS GEAR RETRACTABLE", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32);
        AddDefinition(Definition.Startup, "ENGINE TYPE:0", "enum", SIMCONNECT_DATATYPE.INT32);
        // String variables take no unit and are read into fixed 256-character fields.
        AddDefinition(Definition.Startup, "TITLE", null, SIMCONNECT_DATATYPE.STRING256);
        AddDefinition(Definition.Startup, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING256);

        if (_simconnect == null) return null;

        // Registered after all Startup definitions, and before the request, so the by-type answer
        // can be cast to StartupRequestStruct.
        _simconnect.RegisterDataDefineStruct<StartupRequestStruct>(Definition.Startup);

        // Request the data
        _simconnect.RequestDataOnSimObjectType(Request.Startup, Definition.Startup, 0U,
            _simConnectUserType);

        return await _startRequestFuture.Task;
    }

    /// <summary>
    /// Positions that round to 0,0 are stored as exactly 0,0. The timestamp is built as in
    /// MapStaticDataRequest and marked UTC. A helicopter engine type changes the aircraft type from
    /// Other to Helo.
    /// </summary>
    private void MapSimConnectStartRequest(StartupRequestStruct data)
    {
        if (Math.Round(data.Latitude, 0) == 0 && Math.Round(data.Longitude, 0) == 0)
        {
            data.Latitude = 0.0D;
            data.Longitude = 0.0D;
        }

        var dt = new DateTime((int)data.Year, 1, 1);
        dt = dt.AddDays(data.DayOfYear - 1);
        var launchDateTime = dt.AddSeconds(data.Time);
        launchDateTime = DateTime.SpecifyKind(launchDateTime, DateTimeKind.Utc);

        var ret = new AcarsStartRequest
        {
            DateTimeSystem = DateTimeOffset.UtcNow,
            SimType = _simType,
            Latitude = new Latitude(data.Latitude),
            Longitude = new Longitude(data.Longitude),
            Heading = data.Heading.NormalizeHeading(),
            DateTime = launchDateTime,
            OnGround = data.OnGround,
            GearRetractable = data.GearRetractable,
            Title = data.Title,
            ParkBrake = data.ParkingBrake,
            EngineType = MapEngineType(data.EngineType),
            AircraftType = AircraftType.Other,
        };

        if (ret.EngineType == EngineType.Helo)
        {
            ret.AircraftType = AircraftType.Helo;
        }

        ret.AircraftIcao = data.AtcType;

        // Titles or ATC types containing ".text" are localization keys. They are resolved through
        // the scenery reader's strings, which are then released so the next lookup reloads them.
        if (ret.Title.Contains(".text") || ret.AircraftIcao.Contains(".text"))
        {
            LoadLocalizedStrings();

            if (ret.Title.Contains(".text"))
                ret.Title = _localizedStrings.GetStringValue(ret.Title);

            if (ret.AircraftIcao.Contains(".text"))
                ret.AircraftIcao = _localizedStrings.GetStringValue(ret.AircraftIcao);

            _localizedStrings = null;
        }

        // Kept so Reconnect can register the data streams again for a new session.
        _startRequest = ret;

        if (Log.IsEnabled(LogEventLevel.Verbose))
            Log.Verbose("Startup data received, publishing event");

        _startRequestFuture.TrySetResult(ret);
    }

    /// <summary>
    /// Maps the sim's engine-type code. Code 4 and any unlisted code fall back to Jet.
    /// </summary>
    private static EngineType MapEngineType(int engineType)
    {
        return engineType switch
        {
            0 => EngineType.Piston,
            1 => EngineType.Jet,
            2 => EngineType.Turboprop,
            3 => EngineType.Helo,
            5 => EngineType.Unspecified,
            _ => EngineType.Jet
        };
    }

    /// <summary>
    /// Does nothing without a session. Only GearToggle is sent, to the user aircraft with the group
    /// id treated as a priority. Every other event is ignored.
    /// </summary>
    public override void SendEventToSim(SimEvent ev)
    {
        if (_simconnect == null) return;
        if (ev == SimEvent.GearToggle)
        {
            _simconnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, ev, 0,
                Groups.IdPriorityStandard,
                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }
    }
}
