// Stand-in for the SimConnect SDK's managed assembly, for machines without the simulator. It
// holds only what the tracker calls and plays the simulator from a CSV feed named by the
// environment variable SIMCONNECT_FEED: a header row of datum names as given to
// AddToDataDefinition, then one row a sample. On Windows the SDK's own assembly takes its place.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    INT32,
    FLOAT64,
    STRING256
}

public enum SIMCONNECT_PERIOD
{
    SECOND
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT
}

public class SIMCONNECT_RECV
{
}

public sealed class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public uint dwApplicationVersionMajor, dwApplicationVersionMinor, dwApplicationBuildMajor, dwApplicationBuildMinor;
}

public sealed class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public delegate void SimConnectRecvHandler<T>(SimConnect sender, T data) where T : SIMCONNECT_RECV;

public sealed class SimConnect : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(1);
    private readonly string[] _header;
    private readonly Queue<string[]> _rows;
    private readonly List<string> _datumNames = [];
    private Type? _structType;
    private uint? _requestId;
    private DateTime? _lastSentUtc;
    private bool _opened;
    private bool _quit;

    public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event SimConnectRecvHandler<SIMCONNECT_RECV>? OnRecvQuit;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;

    public SimConnect(string name, nint hWnd, uint userEventWin32, WaitHandle? hEventHandle, uint configIndex)
    {
        var feed = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
        if (string.IsNullOrEmpty(feed) || !File.Exists(feed))
        {
            throw new COMException("No simulator is running (SIMCONNECT_FEED names no feed file).");
        }

        var lines = File.ReadAllLines(feed).Where(line => line.Trim().Length > 0).Select(line => line.Split(',')).ToArray();
        _header = lines.Length > 0 ? lines[0].Select(column => column.Trim()).ToArray() : [];
        _rows = new Queue<string[]>(lines.Skip(1));
    }

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        _datumNames.Add(datumName);
    }

    public void RegisterDataDefineStruct<T>(Enum defineId)
    {
        _structType = typeof(T);
    }

    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
    {
        _requestId = Convert.ToUInt32(requestId, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// After the open, at most one sample a period, then the quit. Handlers may dispose this.
    /// </summary>
    public void ReceiveMessage()
    {
        if (!_opened)
        {
            _opened = true;
            OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN());
        }

        if (_requestId is not { } requestId || _quit || DateTime.UtcNow - _lastSentUtc < Period)
        {
            return;
        }

        _lastSentUtc = DateTime.UtcNow;
        if (_rows.TryDequeue(out var row))
        {
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwData = [ToStruct(row)] });
        }
        else
        {
            _quit = true;
            OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
        }
    }

    public void Dispose()
    {
        _requestId = null;
        _rows.Clear();
    }

    // Field i of the registered struct takes the column of the i-th datum name.
    private object ToStruct(string[] row)
    {
        var type = _structType ?? throw new COMException("No struct registered for the data definition.");
        var value = Activator.CreateInstance(type)!;
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(field => field.MetadataToken).ToArray();
        for (var i = 0; i < fields.Length && i < _datumNames.Count; i++)
        {
            var column = Array.IndexOf(_header, _datumNames[i]);
            var text = column >= 0 && column < row.Length ? row[column].Trim() : "";
            fields[i].SetValue(value, fields[i].FieldType == typeof(string)
                ? text
                : Convert.ChangeType(text.Length == 0 ? "0" : text, fields[i].FieldType, CultureInfo.InvariantCulture));
        }

        return value;
    }
}
