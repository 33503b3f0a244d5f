// Stand-in for Microsoft.FlightSimulator.SimConnect, the managed SimConnect client of MSFS, which these machines lack.
// It acts as a running simulator: it answers only from the state a caller put into SimConnectHost, in the units the
// client asks for, and has only the members the clients call.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INT32, FLOAT32, FLOAT64, STRING256 }

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }

public enum SIMCONNECT_PERIOD { SIM_FRAME }

[Flags]
public enum SIMCONNECT_DATA_REQUEST_FLAG { CHANGED = 1 }

[Flags]
public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY = 0x10 }

public enum SIMCONNECT_FACILITY_LIST_TYPE { AIRPORT }

public enum SIMCONNECT_FACILITY_DATA_TYPE { AIRPORT, RUNWAY, PAVEMENT, TAXI_PARKING }

public enum SIMCONNECT_EXCEPTION { }

public class SIMCONNECT_RECV { public uint dwID; }

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { public string szApplicationName = ""; }

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID;
    public uint dwData;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA;

public class SIMCONNECT_RECV_AIRPORT_LIST : SIMCONNECT_RECV
{
    public uint dwEntryNumber;
    public uint dwOutOf;
    public object[] rgData = [];
}

public class SIMCONNECT_DATA_FACILITY_AIRPORT
{
    public string Ident = "";
    public double Latitude;
    public double Longitude;
    public double Altitude;
}

public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
{
    public uint UserRequestId;
    public object[] Data = [];
}

public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV { public uint RequestId; }

public delegate void SimConnectRecvHandler<in T>(SimConnect sender, T data);

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    private const uint RecvIdQuit = 3;
    private const int AirportsPerPacket = 100;

    private readonly ConcurrentQueue<Action> _messages = new();
    private readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private readonly Dictionary<uint, List<string>> _facilityDefinitions = new();
    private readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> _facilityStructs = new();
    private readonly Dictionary<string, uint> _systemEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, (uint Define, byte[]? LastSent)> _frameRequests = new();
    private bool _disposed;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        if (!SimConnectHost.Running)
            throw new COMException("No simulator is running", unchecked((int)0x80004005));

        SimConnectHost.Connections.Add(this);
        _messages.Enqueue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = szName }));
    }

    public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event SimConnectRecvHandler<SIMCONNECT_RECV>? OnRecvQuit;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>? OnRecvSimobjectDataBytype;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_AIRPORT_LIST>? OnRecvAirportList;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_FACILITY_DATA>? OnRecvFacilityData;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_FACILITY_DATA_END>? OnRecvFacilityDataEnd;

    public void Dispose()
    {
        _disposed = true;
        SimConnectHost.Connections.Remove(this);
    }

    public void ReceiveMessage()
    {
        foreach (var (request, (define, lastSent)) in _frameRequests.ToList())
        {
            var bytes = Pack(define);
            if (lastSent != null && bytes.SequenceEqual(lastSent)) continue;

            _frameRequests[request] = (define, bytes);
            var data = ToStruct(bytes, _structs[define]);
            _messages.Enqueue(() => OnRecvSimobjectData?.Invoke(this,
                new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request, dwData = [data] }));
        }

        while (!_disposed && _messages.TryDequeue(out var deliver)) deliver();
    }

    /// <summary>
    /// UnitsName, fEpsilon and DatumID are not kept. Pack uses the host's value for each name as it
    /// stands, whereas SimConnect converts each datum into the units it is asked for.
    /// </summary>
    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType,
        float fEpsilon, uint DatumID)
    {
        // the pipe to a sim that has gone is broken, as SimConnect reports it
        if (!SimConnectHost.Running) throw new COMException("The simulator has closed", unchecked((int)0x80004005));

        var define = Convert.ToUInt32(DefineID);
        if (!_definitions.TryGetValue(define, out var items)) _definitions[define] = items = new();
        items.Add((DatumName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[Convert.ToUInt32(dwID)] = typeof(T);

    public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
    {
        var define = Convert.ToUInt32(DefineID);
        var data = ToStruct(Pack(define), _structs[define]);
        _messages.Enqueue(() => OnRecvSimobjectDataBytype?.Invoke(this,
            new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Convert.ToUInt32(RequestID), dwData = [data] }));
    }

    /// <summary>
    /// Period, Flags, ObjectID, origin, interval and limit are ignored. Data goes out from
    /// ReceiveMessage once per call and only when it has changed, as if CHANGED were always set and
    /// each call were one frame. Real SimConnect sends SIM_FRAME data every frame unless CHANGED is
    /// given.
    /// </summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        => _frameRequests[Convert.ToUInt32(RequestID)] = (Convert.ToUInt32(DefineID), null);

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
    {
        _systemEvents[SystemEventName] = Convert.ToUInt32(EventID);
        // "Sim" and "Pause" report the current state at once, as SimConnect documents
        if (SystemEventName is "Sim" or "Pause")
            Notify(SystemEventName, SimConnectHost.EventState(SystemEventName));
    }

    /// <summary>
    /// The stub only records the event id in SimConnectHost.TransmittedEvents and ignores the
    /// object, data, group and flags. The real call sends the event to the simulator.
    /// </summary>
    public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        => SimConnectHost.TransmittedEvents.Add(Convert.ToUInt32(EventID));

    public void AddToFacilityDefinition(Enum DefineID, string FieldName)
    {
        var define = Convert.ToUInt32(DefineID);
        if (!_facilityDefinitions.TryGetValue(define, out var fields)) _facilityDefinitions[define] = fields = new();
        fields.Add(FieldName);
    }

    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE dwType) => _facilityStructs[dwType] = typeof(T);

    public void RequestFacilityData(Enum DefineID, Enum RequestID, string ICAO, string Region)
    {
        var request = Convert.ToUInt32(RequestID);
        var airport = SimConnectHost.Airports.FirstOrDefault(a => a.Icao.Equals(ICAO, StringComparison.OrdinalIgnoreCase));
        if (airport != null)
        {
            // the flat definition is a tree of OPEN ... CLOSE blocks: one reply for each instance of each block, depth first
            var root = new FacilityBlock("", new(), new());
            var open = new Stack<FacilityBlock>([root]);
            foreach (var field in _facilityDefinitions[Convert.ToUInt32(DefineID)])
            {
                if (field.StartsWith("OPEN "))
                {
                    var block = new FacilityBlock(field[5..], new(), new());
                    open.Peek().Children.Add(block);
                    open.Push(block);
                }
                else if (field.StartsWith("CLOSE ")) open.Pop();
                else open.Peek().Fields.Add(field);
            }

            foreach (var block in root.Children.Where(b => b.Name == "AIRPORT")) SendFacility(request, block, airport);
        }

        _messages.Enqueue(() => OnRecvFacilityDataEnd?.Invoke(this, new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = request }));
    }

    // a long list comes in packets of at most AirportsPerPacket, each saying which of how many it is
    public void RequestFacilitiesList_EX1(SIMCONNECT_FACILITY_LIST_TYPE type, Enum RequestID)
    {
        var packets = SimConnectHost.Airports.Select(object (a) => new SIMCONNECT_DATA_FACILITY_AIRPORT
        {
            Ident = a.Icao, Latitude = a.Latitude, Longitude = a.Longitude, Altitude = a.Altitude
        }).Chunk(AirportsPerPacket).DefaultIfEmpty([]).ToArray();
        for (var i = 0; i < packets.Length; i++)
        {
            var packet = new SIMCONNECT_RECV_AIRPORT_LIST { dwEntryNumber = (uint)i, dwOutOf = (uint)packets.Length, rgData = packets[i] };
            _messages.Enqueue(() => OnRecvAirportList?.Invoke(this, packet));
        }
    }

    // nothing here subscribes to facility lists, so there is nothing to end
    public void UnsubscribeToFacilities(SIMCONNECT_FACILITY_LIST_TYPE type)
    {
    }

    internal void Notify(string systemEvent, uint data)
    {
        if (!_systemEvents.TryGetValue(systemEvent, out var eventId)) return;
        _messages.Enqueue(() => OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = eventId, dwData = data }));
    }

    internal void Exception(uint exception) =>
        _messages.Enqueue(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = exception }));

    internal void Quit() => _messages.Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV { dwID = RecvIdQuit }));

    private sealed record FacilityBlock(string Name, List<string> Fields, List<FacilityBlock> Children);

    private void SendFacility(uint request, FacilityBlock block, IFacility facility)
    {
        var dataType = block.Name switch
        {
            "AIRPORT" => SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT,
            "RUNWAY" => SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY,
            "PRIMARY_THRESHOLD" or "SECONDARY_THRESHOLD" => SIMCONNECT_FACILITY_DATA_TYPE.PAVEMENT,
            _ => SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING
        };
        var bytes = block.Fields.SelectMany(field => facility.Field(field) switch
        {
            double d => BitConverter.GetBytes(d),
            float f => BitConverter.GetBytes(f),
            int i => BitConverter.GetBytes(i),
            uint u => BitConverter.GetBytes(u),
            var text => Fixed((string)text, field == "ICAO" ? 8 : 64) // ICAO is char[8], NAME64 char[64]
        }).ToArray();
        var data = ToStruct(bytes, _facilityStructs[dataType]);
        _messages.Enqueue(() => OnRecvFacilityData?.Invoke(this, new SIMCONNECT_RECV_FACILITY_DATA { UserRequestId = request, Data = [data] }));

        foreach (var child in block.Children)
        foreach (var item in facility.Children(child.Name))
            SendFacility(request, child, item);
    }

    private byte[] Pack(uint define) => _definitions[define].SelectMany(item => item.Type switch
    {
        SIMCONNECT_DATATYPE.INT32 => BitConverter.GetBytes((int)SimConnectHost.Number(item.Name)),
        SIMCONNECT_DATATYPE.FLOAT32 => BitConverter.GetBytes((float)SimConnectHost.Number(item.Name)),
        SIMCONNECT_DATATYPE.FLOAT64 => BitConverter.GetBytes(SimConnectHost.Number(item.Name)),
        _ => Fixed(SimConnectHost.Text(item.Name), 256)
    }).ToArray();

    private static byte[] Fixed(string text, int size)
    {
        var bytes = new byte[size];
        Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, size - 1), bytes, 0);
        return bytes;
    }

    // marshals the packed data into the registered struct as SimConnect does; a struct larger than the data reads zeros
    private static object ToStruct(byte[] bytes, Type type)
    {
        var buffer = new byte[Math.Max(bytes.Length, Marshal.SizeOf(type))];
        bytes.CopyTo(buffer, 0);
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type)!;
        }
        finally
        {
            handle.Free();
        }
    }
}
