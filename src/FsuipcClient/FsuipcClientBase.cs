/*
 * Reads aircraft and simulator state through the FSUIPC client library and turns it into start and
 * telemetry requests. A fixed "Start" offset group is declared with the instance and read by
 * CreateStartRequest. RegisterDataStreams rebuilds the "Data" group, including offsets for the
 * addresses the aircraft configuration lists, and CreateDataRequest reads that group on each poll.
 * Raw offset integers are scaled into degrees, units and flags, and configuration features are
 * written back when their values change. Reads open the connection on demand, so callers only need
 * to call RegisterDataStreams, with a session active, before polling telemetry.
 */
using System.Runtime.InteropServices;
using Acars.Models.SimClient;
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects;
using Acars.SimClient.AircraftConfig;
using Acars.SimClient.Clients;
using Acars.SimClient.Enums;
using Acars.SimClient.Events;
using Acars.SimClient.Utils;
using DeepCloner.Core;
using FSUIPC;
using Serilog;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Windows.FsuipcClient;

public class FsuipcClientBase : SimClientBase, IDisposable
{
    /// <summary>
    /// Static, so one data read runs at a time across every instance; CreateDataRequest takes it
    /// without waiting and returns null when it is already held.
    /// </summary>
    private static readonly SemaphoreSlim Semaphore = new(1, 1);

    /// <summary>
    /// Maps each configuration address string to the offset registered for it in the "Data" group.
    /// The whole map is replaced on every RegisterFeatureOffsets call, so UpdateFeatures sees only
    /// the current aircraft's addresses.
    /// </summary>
    private Dictionary<string, Offset> FeatureAddresses = new();

    /// <summary>
    /// Offsets in the "Start" group are created once with the instance and are read only when
    /// CreateStartRequest processes that group.
    /// </summary>
    private readonly Offset<string> _asAtcType = new("Start", 0x3500, 256);

    private readonly Offset<string> _asConfig = new("Start", 0x3C00, 256);

    private readonly Offset<byte> _asDay = new("Start", 0x23D);

    private readonly Offset<ushort> _asDaysFromYear = new("Start", 0x23E);

    private readonly Offset<short>
        _asEngineCount = new("Start", 0xAEC);

    private readonly Offset<byte>
        _asEngineType = new("Start", 0x609);

    private readonly Offset<ushort>
        _asFlapsCount = new("Start", 0x3BF8);

    private readonly Offset<uint> _asHeading = new("Start", 0x580);

    private readonly Offset<byte> _asHour = new("Start", 0x23B);

    private readonly Offset<byte> _asInMenu = new("Start", 0x3365);

    private readonly Offset<FsLatitude> _asLat = new("Start", 0x560, 8);

    private readonly Offset<FsLongitude> _asLon = new("Start", 0x568, 8);

    private readonly Offset<short> _asMagVar = new("Start", 0x2A0);

    private readonly Offset<byte> _asMinute = new("Start", 0x23C);

    private readonly Offset<byte> _asMonth = new("Start", 0x242);

    private readonly Offset<ushort> _asOnGround = new("Start", 0x366);

    private readonly Offset<short> _asParkingBrake = new("Start", 0xBC8);

    private readonly Offset<short> _asPaused = new("Start", 0x264);

    private readonly Offset<byte> _asReadyToFly = new("Start", 0x3364);

    private readonly Offset<string> _asTitle = new("Start", 0x3D00, 256);

    private readonly Offset<byte> _asUnlimitedFuel = new("Start", 0x123F);

    private readonly Offset<ushort> _asYear = new("Start", 0x240);
    /// <summary>
    /// The "Data" group offsets stay null until RegisterDataStreams assigns them, so
    /// CreateDataRequest must not run before that call.
    /// </summary>
    private Offset<double> _adAircraftWeight;
    private Offset<int> _adAircraftZfw;
    private Offset<int> _adBank;
    private Offset<byte> _adDay;
    private Offset<ushort> _adDaysFromYear;

    private Offset<double> _adEng1FuelFlow;
    private Offset<short> _adEng1N2;

    private Offset<double> _adEng2FuelFlow;
    private Offset<short> _adEng2N2;

    private Offset<double> _adEng3FuelFlow;
    private Offset<short> _adEng3N2;

    private Offset<double> _adEng4FuelFlow;
    private Offset<short> _adEng4N2;

    private Offset<short> _adEngCount;
    private Offset<byte> _adEngineType;
    private Offset<int> _adFlapCurrentDetent;
    private Offset<short> _adFlapDetentSize;
    private Offset<int> _adFuelWeight;

    private Offset<int> _adGearUp;
    private Offset<short> _adGForce;
    private Offset<short> _adGForceTouchdown;

    private Offset<uint> _adGroundAlt;

    private Offset<int> _adGroundSpeed;

    private Offset<uint> _adHeading;

    private Offset<byte> _adHour;

    private Offset<int> _adIas;

    private Offset<byte> _adInMenu;

    private Offset<FsLatitude> _adLat;

    private Offset<FsLongitude> _adLon;

    private Offset<short> _adMagVar;

    private Offset<byte> _adMinute;

    private Offset<byte> _adMonth;
    private Offset<ushort> _adOnGround;
    private Offset<short> _adParkingBrake;
    private Offset<short> _adPaused;
    private Offset<int> _adPitch;

    private Offset<double> _adPlaneAlt;

    private Offset<byte> _adReadyToFly;

    private Offset<short> _adReplay;

    private Offset<byte> _adSecond;
    private Offset<short> _adSimRate;
    private Offset<short> _adSlew;
    private Offset<byte[]> _adTransponderCode;
    private Offset<int> _adVertSpeed;
    private Offset<int> _adVertSpeedTouchdown;

    private Offset<ushort> _adYear;
    /// <summary>
    /// This is 2^32, the full range of a 32-bit angle value, which ValueToDegrees maps onto 360
    /// degrees.
    /// </summary>
    private const long _degreeDenominator = 4294967296;
    private readonly SimType _simType;
    private string _connectionAddress;

    /// <summary>
    /// The sim type chosen here decides which simulator Connect opens, and whether dates are read
    /// as day of year or as month and day.
    /// </summary>
    public FsuipcClientBase(SimType simType)
    {
        _simType = simType;
        // Turned off so that offset groups declared on one thread can be processed from whichever
        // thread later polls them.
        FSUIPCConnection.GroupsIsolatedToThread = false;
    }

    public bool Connected => FSUIPCConnection.IsOpen;

    public void Dispose()
    {
    }

    public override event ConnectionStateHandler ConnectionStateEvent;

    /// <summary>
    /// Scales a raw 32-bit angle to degrees, rounded to two places; for example 1073741824 * 360 /
    /// 4294967296 gives 90.0.
    /// </summary>
    private static double ValueToDegrees(double value) => Math.Round(value * 360 / _degreeDenominator, 2);

    /// <summary>
    /// Scales a raw 16-bit variation to degrees; for example -910 * 360 / 65536 is about -4.999,
    /// which rounds to -5.0.
    /// </summary>
    private static double ValueToMagneticVariation(double value) => Math.Round(value * 360 / 65536, 2);

    public override Task<bool> SimModuleInstalled(Version requiredVersion) => Task.FromResult(true);

    /// <summary>
    /// Returns at once when a connection is already open, and in that case does not raise
    /// ConnectionStateEvent again; the event fires only after a new connection opens. The address
    /// is stored so later polls can reconnect with it, but the open calls below do not use it.
    /// </summary>
    public override Task<bool> Connect(string address = "", bool enableRetry = false)
    {
        _connectionAddress = address;
        if (FSUIPCConnection.IsOpen)
        {
            return Task.FromResult(true);
        }

        try
        {
            // Prepar3D and FSX ask for a specific simulator, while MSFS uses the parameterless
            // open. Any other sim type fails before an open is tried.
            switch (_simType)
            {
                case SimType.Prepar3D:
                    FSUIPCConnection.Open(FlightSim.P3D64);
                    break;
                case SimType.FSX:
                    FSUIPCConnection.Open(FlightSim.FSX);
                    break;
                case SimType.MSFS:
                    FSUIPCConnection.Open();
                    break;
                default:
                    throw new SimClientError("Invalid sim type for FSUIPC: " + _simType.ToStringFast());
            }

            // Catches an open call that returns without throwing but leaves no connection.
            if (!FSUIPCConnection.IsOpen)
            {
                throw new SimClientError("Could not open client connection");
            }
        }
        catch (FSUIPCException e)
        {
            throw new SimClientError(e.Message);
        }
        catch (Exception e)
        {
            // Every failure, including the SimClientError thrown above, leaves as a SimClientError
            // that carries only the original message.
            throw new SimClientError(e.Message);
        }

        ConnectionStateEvent?.Invoke(new ConnectionStateEventArgs { State = ConnectedState.Connected });
        return Task.FromResult(true);
    }

    public override Task Start() => Task.CompletedTask;

    public override Task Reconnect() => Task.CompletedTask;

    public override void ReceiveSimConnectMessage()
    {
    }

    /// <summary>
    /// Yields a telemetry sample, or null when the sim is not ready, the read was skipped, the date
    /// is unset or the position is exactly 0,0. The returned request is a deep clone.
    /// </summary>
    public override async Task<AcarsDataRequest?> GetLastTelemetry()
    {
        await Connect(_connectionAddress, false);
        AcarsDataRequest? request;
        try
        {
            request = await CreateDataRequest();
        }
        catch (FSUIPCException e)
        {
            throw new SimClientError(e.Message);
        }

        // A request whose DateTime still holds its default counts as no usable sample.
        if (request == null || request.DateTime == default)
        {
            return null;
        }

        // A position of exactly 0,0 is treated as no real fix and yields null.
        return request.Latitude == 0 && request.Longitude == 0 ? null : request.DeepClone();
    }

    /// <summary>
    /// Any exception from Close is swallowed, so Stop never throws.
    /// </summary>
    public override void Stop()
    {
        try
        {
            FSUIPCConnection.Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only SimEvent.Pause is acted on, by sending the pause-on control; every other event is
    /// ignored.
    /// </summary>
    public override void SendEventToSim(SimEvent ev)
    {
        if (ev == SimEvent.Pause)
        {
            FSUIPCConnection.SendControlToFS(FsControl.PAUSE_ON, 0);
        }
    }

    /// <summary>
    /// Rebuilds the whole "Data" group from scratch. Deleting the group first keeps offsets from an
    /// earlier call from being processed alongside the new ones.
    /// </summary>
    public override void RegisterDataStreams(AcarsStartRequest features)
    {
        FSUIPCConnection.DeleteGroup("Data");
        _adReadyToFly = new Offset<byte>("Data", 0x3364);
        _adInMenu = new Offset<byte>("Data", 0x3365);
        _adHour = new Offset<byte>("Data", 0x23B);
        _adMinute = new Offset<byte>("Data", 0x23C);
        _adSecond = new Offset<byte>("Data", 0x23A);
        _adDay = new Offset<byte>("Data", 0x23D);
        _adDaysFromYear = new Offset<ushort>("Data", 0x23E);
        _adMonth = new Offset<byte>("Data", 0x242);
        _adYear = new Offset<ushort>("Data", 0x240);
        _adOnGround = new Offset<ushort>("Data", 0x366);
        _adParkingBrake = new Offset<short>("Data", 0xBC8);
        _adSimRate = new Offset<short>("Data", 0xC1A);
        _adSlew = new Offset<short>("Data", 0x5DC);
        _adPaused = new Offset<short>("Data", 0x264);
        _adReplay = new Offset<short>("Data", 0x628);
        _adGearUp = new Offset<int>("Data", 0xBE8);
        _adLat = new Offset<FsLatitude>("Data", 0x560, 8);
        _adLon = new Offset<FsLongitude>("Data", 0x568, 8);
        _adPitch = new Offset<int>("Data", 0x578);
        _adBank = new Offset<int>("Data", 0x57C);
        _adHeading = new Offset<uint>("Data", 0x580);
        _adMagVar = new Offset<short>("Data", 0x2A0);
        _adGroundAlt = new Offset<uint>("Data", 0x31E4);
        _adPlaneAlt = new Offset<double>("Data", 0x6020);
        _adFlapDetentSize = new Offset<short>("Data", 0x3BFA);
        _adFlapCurrentDetent = new Offset<int>("Data", 0xBDC);
        _adGroundSpeed = new Offset<int>("Data", 0x2B4);
        _adIas = new Offset<int>("Data", 0x2BC);
        _adGForce = new Offset<short>("Data", 0x11BA);
        _adGForceTouchdown = new Offset<short>("Data", 0x11B8);
        _adVertSpeed = new Offset<int>("Data", 0x2C8);
        _adVertSpeedTouchdown = new Offset<int>("Data", 0x30C);
        _adFuelWeight = new Offset<int>("Data", 0x126C);
        _adAircraftWeight = new Offset<double>("Data", 0x30C0);
        _adAircraftZfw = new Offset<int>("Data", 0x3BFC);
        _adEngineType = new Offset<byte>("Data", 0x609);
        _adEngCount = new Offset<short>("Data", 0xAEC);
        _adEng1N2 = new Offset<short>("Data", 0x896);
        _adEng2N2 = new Offset<short>("Data", 0x92E);
        _adEng3N2 = new Offset<short>("Data", 0x9C6);
        _adEng4N2 = new Offset<short>("Data", 0xA5E);
        _adEng1FuelFlow = new Offset<double>("Data", 0x918);
        _adEng2FuelFlow = new Offset<double>("Data", 0x9B0);
        _adEng3FuelFlow = new Offset<double>("Data", 0xA48);
        _adEng4FuelFlow = new Offset<double>("Data", 0xAE0);
        // Holds two raw bytes, which are decoded later by UnitConverter.BCD5ToInt.
        _adTransponderCode = new Offset<byte[]>("Data", 0x354, 2);

        Log.Information("Loading config map for offset registration");
        // Feature offsets join the same "Data" group, so one Process call fills both the fixed
        // values and the aircraft-specific ones.
        RegisterFeatureOffsets(features);
    }

    /// <summary>
    /// Throws ArgumentException when _aircraftConfig is null. Otherwise it configures that object
    /// from the Title, AircraftIcao and ConfigFile of a start request, then registers one offset
    /// per configured address.
    /// </summary>
    protected void RegisterFeatureOffsets(AcarsStartRequest features)
    {
        if (_aircraftConfig == null)
        {
            throw new ArgumentException("No session active!");
        }

        // Detaches the previous aircraft's offsets before the map is replaced, so a direct call
        // leaves no stale offsets registered.
        foreach (var kp in FeatureAddresses)
        {
            kp.Value.Disconnect();
        }

        FeatureAddresses = new Dictionary<string, Offset>();

        _aircraftConfig.Configure(AircraftConfigSimType.Fsuipc, features.Title, features.AircraftIcao, features.ConfigFile);
        foreach (var (strAddress, specs) in _aircraftConfig.GetAllAddresses())
        {
            var address = (int)FeatureSpec.GetAddressAsInt(strAddress);

            // The type of the first spec for an address sets the offset's layout, and the array
            // types take their length from that spec. Any type other than Float, IntArray or
            // FloatArray is read as a 32-bit int.
            Offset offset = specs[0].Type switch
            {
                FeatureType.Float => new Offset<double>("Data", address),
                FeatureType.IntArray => new Offset<int[]>("Data", address, specs[0].Length),
                FeatureType.FloatArray => new Offset<float[]>("Data", address, specs[0].Length),
                _ => new Offset<int>("Data", address)
            };
            // Add throws if the same address string is returned twice.
            FeatureAddresses.Add(strAddress, offset);
        }
    }

    /// <summary>
    /// Does nothing without a session. Otherwise FeatureAddresses must hold every address the
    /// configuration returns, because a missing key makes the indexer throw, so
    /// RegisterFeatureOffsets must have run against the same configuration.
    /// </summary>
    protected void UpdateFeatures()
    {
        if (_aircraftConfig == null)
        {
            return;
        }

        foreach (var ( address , list) in _aircraftConfig.GetAllAddresses())
        {
            // Only values that changed since the last process are pushed. Each is read with the
            // same type switch used at registration, so the read matches the registered layout.
            if (FeatureAddresses[address].ValueChanged)
            {
                object? val = list[0].Type switch
                {
                    FeatureType.Float => FeatureAddresses[address].GetValue<double>(),
                    FeatureType.IntArray => FeatureAddresses[address].GetValue<int[]>(),
                    FeatureType.FloatArray => FeatureAddresses[address].GetValue<float[]>(),
                    _ => FeatureAddresses[address].GetValue<int>()
                };
                _aircraftConfig.SetValueForAddress(address, val);
            }
        }
    }

    /// <summary>
    /// Returns null without a session or when another read holds the semaphore. Otherwise it
    /// processes the "Data" group once, updates the configuration features and maps the fresh
    /// values into a telemetry request.
    /// </summary>
    public override async Task<AcarsDataRequest?> CreateDataRequest()
    {
        if (_aircraftConfig == null)
        {
            return null;
        }

        await Connect(_connectionAddress, false);

        // A zero timeout means overlapping polls are dropped rather than queued.
        if (!await Semaphore.WaitAsync(0))
        {
            return null;
        }

        try
        {
            FSUIPCConnection.Process("Data");
        }
        catch (FSUIPCException e)
        {
            // Released here because this throw sits outside the try whose finally releases the
            // semaphore below.
            Semaphore.Release();
            throw new SimClientError(e.Message);
        }

        try
        {
            UpdateFeatures();
            // A non-zero ready-to-fly value means no sample is built, though features were already
            // updated above.
            if (_adReadyToFly.Value != 0)
            {
                return null;
            }

            // Magnetic heading is the true heading plus the variation, normalized again.
            var rawHeading = GeometryUtils.NormalizeHeading(ValueToDegrees(_adHeading.Value));

            var magVar = ValueToMagneticVariation(_adMagVar.Value);

            var magHeading = GeometryUtils.NormalizeHeading(rawHeading + magVar);

            // Ground altitude and ground speed divide by 65536, so a speed of 655360 is 10 m/s.
            // Airspeed divides by 128, so 12800 is 100 knots. Vertical speed divides by 256, and G
            // divides by 624, so 624 is 1.0 g. Sim rate uses integer division by 256, so 512 gives
            // 2 and 384 gives 1. Pitch is negated, and the parking brake counts as set only at
            // 0x7FFF. Being in a menu also counts as paused.
            var request = new AcarsDataRequest
            {
                IsFilled = true,

                DateTimeSystem = DateTime.UtcNow,

                OnGround = _adOnGround.Value == 1,

                ParkBrake = _adParkingBrake.Value == 0x7FFF,

                SimRate = _adSimRate.Value / 256,

                GearUp = _adGearUp.Value == 0,

                Paused = _adPaused.Value == 1 || _adInMenu.Value != 0,

                Replay = _adReplay.Value == 1,

                SlewActive = _adSlew.Value == 1,

                Latitude = _adLat.Value.DecimalDegrees,

                Longitude = _adLon.Value.DecimalDegrees,

                Heading = rawHeading,

                HeadingMagnetic = magHeading,

                MagVar = magVar,

                Pitch = Math.Round(ValueToDegrees(_adPitch.Value), 2) * -1,

                Bank = Math.Round(ValueToDegrees(_adBank.Value), 2),

                GroundAltitude = UnitsNet.Length.FromMeters(_adGroundAlt.Value / 65536d),

                PlaneAltitude = UnitsNet.Length.FromMeters(_adPlaneAlt.Value),

                SimGroundSpeed = UnitsNet.Speed.FromMetersPerSecond(_adGroundSpeed.Value / 65536d),
                GroundSpeed = UnitsNet.Speed.FromMetersPerSecond(_adGroundSpeed.Value / 65536d),

                IndicatedAirspeed = UnitsNet.Speed.FromKnots(_adIas.Value / 128d),

                GForce = _adGForce.Value / 624.0d,

                GForceTouchDown = _adGForceTouchdown.Value / 624.0d,

                VerticalSpeed = UnitsNet.Speed.FromMetersPerSecond(_adVertSpeed.Value / 256d),

                VerticalSpeedTouchdown = UnitsNet.Speed.FromMetersPerSecond(_adVertSpeedTouchdown.Value / 256d)
            };


            // Integer division of the current detent value by the detent size gives the detent
            // index, for example 8192 / 2048 = 4. A size of zero skips this step and leaves Flaps
            // at its default, which avoids a division by zero.
            if (_adFlapDetentSize.Value > 0)
            {
                request.Flaps = _adFlapCurrentDetent.Value / _adFlapDetentSize.Value;
            }

            // For FSX the date is built from the year and the day of the year; other sims use
            // month and day. Seconds are included here, unlike in the start request.
            if (_simType == SimType.FSX)
            {
                request.SetDateTimeElapsedDays(_adYear.Value, _adDaysFromYear.Value, _adHour.Value, _adMinute.Value,
                    _adSecond.Value);
            }
            else
            {
                request.SetDateTime(_adYear.Value, _adMonth.Value, _adDay.Value, _adHour.Value, _adMinute.Value,
                    _adSecond.Value);
            }

            // Shifts a heading below 0 or above 360 by one full turn.
            if (request.Heading < 0)
            {
                request.Heading = 360 + request.Heading;
            }
            else if (request.Heading > 360)
            {
                request.Heading -= 360;
            }

            // On the ground, the ground altitude is forced to zero whatever the raw reading.
            if (request.OnGround)
            {
                request.GroundAltitude = UnitsNet.Length.Zero;
            }

            request.TotalWeight = UnitsNet.Mass.FromPounds(_adAircraftWeight.Value);

            // Integer division by 256 drops the fraction; for example 25600000 gives 100000
            // pounds.
            request.ZeroFuelWeight = UnitsNet.Mass.FromPounds(_adAircraftZfw.Value / 256);

            // For FSX, fuel is total weight minus zero fuel weight; other sims read the fuel
            // weight offset directly.
            request.FuelQuantity = _simType == SimType.FSX
                ? request.TotalWeight - request.ZeroFuelWeight
                : UnitsNet.Mass.FromPounds(_adFuelWeight.Value);

            request.EngineType = (EngineType)_adEngineType.Value;
            request.EngineCount = _adEngCount.Value;
            // The arrays are sized by the reported engine count, but only the first four slots are
            // filled. With six engines, the last two slots keep their default values.
            request.EngineN2Percent = new float[request.EngineCount];
            request.EngineFuelFlow = new UnitsNet.MassFlow[request.EngineCount];
            if (request.EngineCount >= 1)
            {
                request.EngineN2Percent[0] = ConvertEngineToPercent(_adEng1N2.Value);
                request.EngineFuelFlow[0] = UnitsNet.MassFlow.FromPoundsPerHour(_adEng1FuelFlow.Value);
            }

            if (request.EngineCount >= 2)
            {
                request.EngineN2Percent[1] = ConvertEngineToPercent(_adEng2N2.Value);
                request.EngineFuelFlow[1] = UnitsNet.MassFlow.FromPoundsPerHour(_adEng2FuelFlow.Value);
            }

            if (request.EngineCount >= 3)
            {
                request.EngineN2Percent[2] = ConvertEngineToPercent(_adEng3N2.Value);
                request.EngineFuelFlow[2] = UnitsNet.MassFlow.FromPoundsPerHour(_adEng3FuelFlow.Value);
            }

            if (request.EngineCount >= 4)
            {
                request.EngineN2Percent[3] = ConvertEngineToPercent(_adEng4N2.Value);
                request.EngineFuelFlow[3] = UnitsNet.MassFlow.FromPoundsPerHour(_adEng4FuelFlow.Value);
            }

            request.TransponderCode = UnitConverter.BCD5ToInt(_adTransponderCode.Value);
            return request;
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public override Task<Airport> GetAirportData(string icao)
    {
        throw new NotImplementedException();
    }

    public override Task<Airport> FindClosestAirport(LatLonPoint location)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Treats a raw N2 of 16384 as 100 percent, so 8192 gives 50.0.
    /// </summary>
    private static float ConvertEngineToPercent(short value) =>
        Convert.ToSingle(Math.Round(value * 100 / 16384.0, 2));

    /// <summary>
    /// Processes the "Start" group and builds a request describing the loaded aircraft, its
    /// position and the sim time, with seconds always zero. Connect is awaited before the lock
    /// because await cannot appear inside a lock block.
    /// </summary>
    public override async Task<AcarsStartRequest?> CreateStartRequest()
    {
        await Connect(_connectionAddress, false);
        // This lock covers start reads on this instance only. It is separate from the static
        // semaphore, so a start read and a data read can overlap.
        lock (this)
        {
            try
            {
                FSUIPCConnection.Process("Start");
            }
            catch (FSUIPCException e)
            {
                throw new SimClientError(e.Message);
            }

            var rawHeading = GeometryUtils.NormalizeHeading(ValueToDegrees(_asHeading.Value));

            var magVar = ValueToMagneticVariation(_asMagVar.Value);

            var magHeading = GeometryUtils.NormalizeHeading(rawHeading + magVar);

            // Unlike in telemetry, a non-zero ready-to-fly value here marks the request as paused
            // instead of suppressing it.
            var request = new AcarsStartRequest
            {
                SimType = _simType,

                DateTimeSystem = DateTime.UtcNow,

                Title = _asTitle.Value,

                ConfigFile = _asConfig.Value,

                Latitude = new Latitude(_asLat.Value.DecimalDegrees, true),

                Longitude = new Longitude(_asLon.Value.DecimalDegrees, true),

                Heading = rawHeading,

                HeadingMagnetic = magHeading,

                OnGround = _asOnGround.Value == 1,

                ParkBrake = _asParkingBrake.Value == 0x7FFF,

                Paused = _asPaused.Value == 1 || _asReadyToFly.Value != 0 || _asInMenu.Value != 0,

                FlapsCount = _asFlapsCount.Value,

                EngineType = (EngineType)_asEngineType.Value,

                EngineCount = _asEngineCount.Value,

                UnlimitedFuel = _asUnlimitedFuel.Value == 1
            };


            // Only helicopters are classified from the engine type; every other aircraft stays
            // Unknown.
            request.AircraftType = AircraftType.Unknown;

            if (request.EngineType == EngineType.Helicopter)
            {
                request.AircraftType = AircraftType.Helicopter;
            }

            // RegisterFeatureOffsets later passes this value, with Title and ConfigFile, to the
            // aircraft configuration.
            request.AircraftIcao = _asAtcType.Value;

            if (_simType == SimType.FSX)
            {
                request.SetDateTimeElapsedDays(_asYear.Value, _asDaysFromYear.Value, _asHour.Value, _asMinute.Value, 0);
            }
            else
            {
                request.SetDateTime(_asYear.Value, _asMonth.Value, _asDay.Value, _asHour.Value, _asMinute.Value, 0);
            }

            return request;
        }
    }
}
