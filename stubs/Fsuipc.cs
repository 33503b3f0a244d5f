// Stand-in for the FSUIPC client library (namespace FSUIPC), which NuGet does not serve: FSUIPC's offset memory and
// its WASM L-var module, as a running simulator would hold them. The host side (FsuipcHost, or an offset whose Value
// is set before Process, as FSUIPC writes do) gives the state; members are only those the clients call.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace FSUIPC;

public enum FlightSim { FSX, P3D64, MSFS }

public enum FsControl { PAUSE_ON }

public enum LOGLEVEL { LOG_LEVEL_BUFFER }

public class FSUIPCException(string message) : Exception(message);

public static class FSUIPCConnection
{
    internal static readonly byte[] Memory = new byte[0x10000];
    private static readonly Dictionary<string, List<Offset>> Groups = new();
    internal static bool Running;
    internal static FlightSim Sim;

    public static bool GroupsIsolatedToThread { get; set; }
    public static bool IsOpen { get; internal set; }

    public static void Open()
    {
        if (!Running) throw new FSUIPCException("FSUIPC is not running");
        IsOpen = true;
    }

    // FSUIPC connects only when the sim asked for is the one running
    public static void Open(FlightSim flightSim)
    {
        if (Running && flightSim != Sim) throw new FSUIPCException($"FSUIPC is not running on {flightSim}");
        Open();
    }

    public static void Close() => IsOpen = false;

    public static void Process(string group)
    {
        if (!IsOpen) throw new FSUIPCException("The FSUIPC connection is not open");
        lock (Groups)
        {
            foreach (var offset in Groups.GetValueOrDefault(group) ?? []) offset.Exchange(Memory);
        }
    }

    public static void DeleteGroup(string group)
    {
        lock (Groups) Groups.Remove(group);
    }

    /// <summary>
    /// Only PAUSE_ON does anything in this stub: it sets a short 1 at 0x264 of the stub's memory
    /// itself and ignores parameterValue, and every other control is dropped. The real library
    /// passes the control on to the simulator, which acts on it.
    /// </summary>
    public static void SendControlToFS(FsControl control, int parameterValue)
    {
        if (!IsOpen) throw new FSUIPCException("The FSUIPC connection is not open");
        if (control == FsControl.PAUSE_ON) BitConverter.TryWriteBytes(Memory.AsSpan(0x264), (short)1);
    }

    internal static void Join(Offset offset)
    {
        lock (Groups)
        {
            if (!Groups.TryGetValue(offset.Group, out var offsets)) Groups[offset.Group] = offsets = new();
            offsets.Add(offset);
        }
    }

    internal static void Leave(Offset offset)
    {
        lock (Groups) Groups.GetValueOrDefault(offset.Group)?.Remove(offset);
    }
}

public abstract class Offset
{
    protected Offset(string group, int address, int length)
    {
        Group = group;
        Address = address;
        Length = length;
        FSUIPCConnection.Join(this);
    }

    internal string Group { get; }
    protected int Address { get; }
    protected int Length { get; }
    public bool ValueChanged { get; protected set; }
    internal abstract object? Boxed { get; }

    public T GetValue<T>() => (T)Boxed!;

    public void Disconnect() => FSUIPCConnection.Leave(this);

    internal abstract void Exchange(byte[] memory);
}

public class Offset<T> : Offset
{
    private T _value = default!;
    private bool _pendingWrite;
    private bool _read;

    public Offset(string group, int address)
        : this(group, address, typeof(T).IsArray || typeof(T) == typeof(string) ? 0 : Unsafe.SizeOf<T>())
    {
    }

    public Offset(string group, int address, int length) : base(group, address, length)
    {
    }

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            _pendingWrite = true;
        }
    }

    internal override object? Boxed => _value;

    // a pending write puts the value's bytes into memory; otherwise the value is read, little-endian, from memory
    internal override void Exchange(byte[] memory)
    {
        var bytes = memory.AsSpan(Address, Length);
        if (_pendingWrite)
        {
            _pendingWrite = false;
            bytes.Clear();
            switch (_value)
            {
                case string text: Encoding.ASCII.GetBytes(text.AsSpan(0, Math.Min(text.Length, Length - 1)), bytes); break;
                case byte[] raw: raw.AsSpan(0, Math.Min(raw.Length, Length)).CopyTo(bytes); break;
                case int[] ints: MemoryMarshal.AsBytes(ints.AsSpan()).CopyTo(bytes); break;
                case float[] floats: MemoryMarshal.AsBytes(floats.AsSpan()).CopyTo(bytes); break;
                case FsLatitude latitude: BitConverter.TryWriteBytes(bytes, latitude.Raw); break;
                case FsLongitude longitude: BitConverter.TryWriteBytes(bytes, longitude.Raw); break;
                default: Unsafe.WriteUnaligned(ref bytes[0], _value); break;
            }

            return;
        }

        var end = bytes.IndexOf((byte)0);
        object value = typeof(T) switch
        {
            var type when type == typeof(string) => Encoding.ASCII.GetString(bytes[..(end < 0 ? bytes.Length : end)]),
            var type when type == typeof(byte[]) => bytes.ToArray(),
            var type when type == typeof(int[]) => MemoryMarshal.Cast<byte, int>(bytes).ToArray(),
            var type when type == typeof(float[]) => MemoryMarshal.Cast<byte, float>(bytes).ToArray(),
            var type when type == typeof(FsLatitude) => new FsLatitude { Raw = BitConverter.ToInt64(bytes) },
            var type when type == typeof(FsLongitude) => new FsLongitude { Raw = BitConverter.ToInt64(bytes) },
            _ => Unsafe.ReadUnaligned<T>(ref bytes[0])!
        };
        ValueChanged = !_read || !StructuralComparisons.StructuralEqualityComparer.Equals(_value, value);
        _value = (T)value;
        _read = true;
    }
}

// latitude in FS units: raw * 90 / (10001750 * 65536 * 65536)
public struct FsLatitude
{
    private const double UnitsPerDegree = 10001750.0 * 65536 * 65536 / 90;

    public FsLatitude(double decimalDegrees) => Raw = (long)(decimalDegrees * UnitsPerDegree);

    internal long Raw { get; init; }
    public double DecimalDegrees => Raw / UnitsPerDegree;
}

// longitude in FS units: raw * 360 / (65536 * 65536 * 65536 * 65536)
public struct FsLongitude
{
    private const double UnitsPerDegree = 65536.0 * 65536 * 65536 * 65536 / 360;

    public FsLongitude(double decimalDegrees) => Raw = (long)(decimalDegrees * UnitsPerDegree);

    internal long Raw { get; init; }
    public double DecimalDegrees => Raw / UnitsPerDegree;
}

public class LogEventArgs(string logEntry) : EventArgs
{
    public string LogEntry { get; } = logEntry;
}

public class FsLVar
{
    public double Value { get; internal set; }
}

public class FsLVarCollection
{
    private readonly Dictionary<string, FsLVar> _lVars = new();

    public int Count => _lVars.Count;

    public FsLVar this[string name] => _lVars[name];

    public bool Exists(string name) => _lVars.ContainsKey(name);

    internal void Set(string name, double value) => _lVars[name] = new FsLVar { Value = value };
}

// FSUIPC's WASM module, which reads the simulator's L-vars
public static class MSFSVariableServices
{
    public static LOGLEVEL LogLevel { get; set; }
    public static bool IsRunning { get; private set; }
    public static FsLVarCollection LVars { get; } = new();
    public static FsLVarCollection LVarsChanged { get; private set; } = new();

    public static event EventHandler? OnValuesChanged;
    public static event EventHandler<LogEventArgs>? OnLogEntryReceived;

    // the stand-in has no connection to a WASM module to set up
    public static void Init()
    {
    }

    // the module reports values later, when one changes (SetLVar), never from inside Start
    public static void Start()
    {
        IsRunning = true;
        OnLogEntryReceived?.Invoke(null, new LogEventArgs("L-var services started"));
    }

    public static void Stop() => IsRunning = false;

    internal static void SetLVar(string name, double value)
    {
        LVars.Set(name, value);
        if (!IsRunning) return;

        LVarsChanged = new FsLVarCollection();
        LVarsChanged.Set(name, value);
        OnValuesChanged?.Invoke(null, EventArgs.Empty);
    }
}
