// Stand-in for the MSFS SDK's managed SimConnect client (Microsoft.FlightSimulator.SimConnect.dll),
// with only the members lorbeLor.GsxBridge calls. No simulator runs here: the text file named by the
// environment variable SIMCONNECT_SIM_FILE plays it. A line NAME=value is a variable's value (a variable
// the file does not name reads 0); a line holding just a system event's name (SimStart, FlightLoaded) is
// that event, sent once each time the file's content changes. Removing the file closes the simulator.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64 }

public enum SIMCONNECT_PERIOD { VISUAL_FRAME }

[Flags]
public enum SIMCONNECT_DATA_REQUEST_FLAG { CHANGED = 1 }

public class SIMCONNECT_RECV_EVENT { public uint uEventID; }

public class SIMCONNECT_RECV_SIMOBJECT_DATA { public uint dwRequestID; public object[] dwData = []; }

public class SIMCONNECT_RECV_EXCEPTION { public uint dwException; }

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    public event Action<SimConnect, EventArgs>? OnRecvOpen;
    public event Action<SimConnect, EventArgs>? OnRecvQuit;
#pragma warning disable CS0067 // declared for its subscriber; this stand-in reports no exceptions
    public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
#pragma warning restore CS0067
    public event Action<SimConnect, SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;

    private readonly string _simFile;
    private readonly Dictionary<string, uint> _systemEvents = new();
    private readonly Dictionary<uint, List<string>> _definitions = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private readonly Dictionary<uint, (uint Definition, SIMCONNECT_DATA_REQUEST_FLAG Flags, double[]? LastSent)> _requests = new();
    private bool _opened, _closed;
    private string? _lastContent;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? hEventHandle, uint configIndex)
    {
        _simFile = Environment.GetEnvironmentVariable("SIMCONNECT_SIM_FILE") ?? "";
        if (!File.Exists(_simFile))
            throw new COMException("Simulator is not running (SIMCONNECT_SIM_FILE names no file).");
    }

    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) =>
        _systemEvents[systemEventName] = Convert.ToUInt32(eventId);

    /// <summary>
    /// Unit, data type, epsilon and datum id are ignored here and each value is passed through as
    /// written, whereas the SDK's client converts each value to the named units and, with the
    /// CHANGED flag, reports only changes larger than epsilon.
    /// </summary>
    public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        var id = Convert.ToUInt32(defineId);
        (_definitions.TryGetValue(id, out var variables) ? variables : _definitions[id] = new()).Add(datumName);
    }

    public void RegisterDataDefineStruct<T>(Enum defineId) => _structs[Convert.ToUInt32(defineId)] = typeof(T);

    /// <summary>
    /// Object, period, origin, interval and limit are ignored: each ReceiveMessage call answers
    /// every request at most once, whereas the SDK sends on the requested period for the requested
    /// object. Replacing an entry clears LastSent, so a renewed CHANGED request is answered even
    /// when no value changed.
    /// </summary>
    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
        SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) =>
        _requests[Convert.ToUInt32(requestId)] = (Convert.ToUInt32(defineId), flags, null);

    public void ReceiveMessage()
    {
        if (_closed)
            throw new COMException("Simulator has closed the connection.");

        if (!_opened)
        {
            _opened = true;
            OnRecvOpen?.Invoke(this, EventArgs.Empty);
        }

        if (!File.Exists(_simFile))
        {
            _closed = true;
            OnRecvQuit?.Invoke(this, EventArgs.Empty);
            return;
        }

        var content = File.ReadAllText(_simFile);
        var lines = content.Split('\n', StringSplitOptions.TrimEntries);
        if (content != _lastContent)
        {
            _lastContent = content;
            foreach (var line in lines)
                if (_systemEvents.TryGetValue(line, out var eventId))
                    OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = eventId });
        }

        var variables = new Dictionary<string, double>();
        foreach (var pair in lines.Select(line => line.Split('=', 2, StringSplitOptions.TrimEntries)).Where(pair => pair.Length == 2))
            variables[pair[0]] = double.Parse(pair[1], CultureInfo.InvariantCulture);

        foreach (var (requestId, request) in _requests.ToList())
        {
            var values = _definitions[request.Definition].Select(name => variables.GetValueOrDefault(name)).ToArray();
            if (request.Flags.HasFlag(SIMCONNECT_DATA_REQUEST_FLAG.CHANGED) && request.LastSent?.SequenceEqual(values) == true)
                continue;
            _requests[requestId] = request with { LastSent = values };

            // Lay the values out one after another, as the registered struct reads them.
            var type = _structs[request.Definition];
            var buffer = new double[Math.Max(values.Length, Marshal.SizeOf(type) / sizeof(double) + 1)];
            values.CopyTo(buffer, 0);
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            object data;
            try
            {
                data = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type)!;
            }
            finally
            {
                handle.Free();
            }
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwData = [data] });
        }
    }

    public void Dispose() => _closed = true;
}
