/*
 * Connects the app to Microsoft Flight Simulator 2024 through SimConnect, turns the data it sends
 * about the user's aircraft into TelemetryPoint values, and lets the app switch between that
 * source and a mock one. The SimConnect provider needs a window handle and message id from
 * ConfigureWindow before ConnectAsync can run. After that, the window's message loop calls
 * ProcessWindowMessage, which has SimConnect raise its receive events, and OnRecvSimobjectData
 * queues one point per sample. ReadTelemetryAsync empties that queue every 100 ms until cancelled.
 * SelectableFlightSimulatorProvider forwards connect and read calls to the selected provider, and
 * SimConnectSdkProbe finds the first existing copy of the managed SimConnect assembly.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using MsfsMissionTracker.App.Application.FlightTracking;
using MsfsMissionTracker.App.Domain.Entities;

namespace MsfsMissionTracker.App.Infrastructure.SimConnect;

/// <summary>
/// Holds at most one SimConnect connection at a time. The queue hands samples from the
/// message-driven receive callback to the async reader.
/// </summary>
public sealed class Msfs2024SimConnectProvider : IFlightSimulatorProvider, IWin32FlightSimulatorProvider, IDisposable
{
    /// <summary>
    /// Object id 0 asks SimConnect for the user's own aircraft.
    /// </summary>
    private const uint UserSimObject = 0;
    /// <summary>
    /// Only ReadTelemetryAsync removes points, so samples that arrive while nobody is reading stay
    /// queued and are yielded on the next read.
    /// </summary>
    private readonly ConcurrentQueue<TelemetryPoint> _telemetryQueue = new();
    private Microsoft.FlightSimulator.SimConnect.SimConnect? _simConnect;
    private nint _windowHandle;
    private int _simConnectMessageId;
    private string _aircraftTitle = "Unknown Aircraft";
    /// <summary>
    /// Filled in by the OnRecvOpen handler; samples that arrive before that event report "Unknown".
    /// </summary>
    private string _simulatorVersion = "Unknown";
    public string Name => "MSFS 2024 SimConnect";

    /// <summary>
    /// Must be called before ConnectAsync, because a zero handle or message id makes ConnectAsync
    /// throw.
    /// </summary>
    public void ConfigureWindow(nint windowHandle, int simConnectMessageId)
    {
        _windowHandle = windowHandle;
        _simConnectMessageId = simConnectMessageId;
    }

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        // SimConnect posts its notifications to this window under this message id, so both values
        // must be set.
        if (_windowHandle == nint.Zero || _simConnectMessageId == 0)
        {
            throw new InvalidOperationException("SimConnect requires the WPF window handle before connecting.");
        }

        // A live connection is reused as it stands; a new one is opened only after a quit.
        if (_simConnect != null)
        {
            return Task.CompletedTask;
        }

        // The field is assigned only after the constructor returns, so if opening fails it stays
        // null and a later call tries again.
        _simConnect = new Microsoft.FlightSimulator.SimConnect.SimConnect(
            "MSFS Mission Tracker",
            _windowHandle,
            (uint)_simConnectMessageId,
            null,
            0);
        // The data definition is built before RequestDataOnSimObject refers to it.
        ConfigureDataDefinitions(_simConnect);
        _simConnect.OnRecvOpen += (_, data) =>
        {
            _simulatorVersion = $"{data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}.{data.dwApplicationBuildMajor}.{data.dwApplicationBuildMinor}";
        };
        _simConnect.OnRecvQuit += (_, _) =>
        {
            // Clearing the connection lets the next ConnectAsync open a new one. An enumeration
            // that is already running keeps polling the now-silent queue until it is cancelled.
            Disconnect();
        };
        _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
        // Asks for the telemetry definition on the user aircraft on the SECOND period; each reply
        // comes back through OnRecvSimobjectData.
        _simConnect.RequestDataOnSimObject(
            DataRequest.Telemetry,
            DataDefinition.Telemetry,
            UserSimObject,
            SIMCONNECT_PERIOD.SECOND,
            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
            0,
            1,
            0);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryPoint> ReadTelemetryAsync(
        MissionLeg leg,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This is an async iterator, so the check runs when enumeration starts, not when the
        // method is called.
        if (_simConnect == null)
        {
            throw new InvalidOperationException("Connect to SimConnect before reading telemetry.");
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // Drains everything queued since the last pass before waiting again.
            while (_telemetryQueue.TryDequeue(out var point))
            {
                yield return point;
            }

            // If cancellation comes during the wait, Task.Delay throws, so enumeration ends with a
            // cancellation exception rather than through the loop condition.
            await Task.Delay(100, cancellationToken);
        }
    }

    /// <summary>
    /// Meant to be called for every window message; only the SimConnect id pumps the connection.
    /// ReceiveMessage runs the registered handlers on the calling thread, and the call does nothing
    /// once the connection is gone.
    /// </summary>
    public void ProcessWindowMessage(int messageId)
    {
        if (messageId == _simConnectMessageId)
        {
            _simConnect?.ReceiveMessage();
        }
    }

    public void Dispose()
    {
        // Same teardown as a simulator quit; later calls find a null field and do nothing more.
        Disconnect();
    }

    private static void ConfigureDataDefinitions(Microsoft.FlightSimulator.SimConnect.SimConnect simConnect)
    {
        // Entries must be added in the same order and with the same types as the fields of
        // SimConnectTelemetryData: FLOAT64 maps to double, INT32 to int, and STRING256 to the
        // 256-character strings. Otherwise the packed reply is unpacked into the wrong fields.
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.Latitude);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.Longitude);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.AltitudeFt);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.GroundSpeedKt);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.IndicatedAirspeedKt);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.VerticalSpeedFpm);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.HeadingDeg);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.OnGround);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "BRAKE PARKING INDICATOR", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.ParkingBrake);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.Engine1Running);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "GENERAL ENG COMBUSTION:2", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.Engine2Running);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.SimRate);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "SIM PAUSED", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.IsPaused);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.INT32, 0, (uint)SimVar.IsSlewActive);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "FUEL TOTAL QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0, (uint)SimVar.FuelTotal);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0, (uint)SimVar.AircraftTitle);
        simConnect.AddToDataDefinition(DataDefinition.Telemetry, "CATEGORY", null, SIMCONNECT_DATATYPE.STRING256, 0, (uint)SimVar.AircraftType);
        // Registering the struct lets the managed wrapper unpack each reply into
        // SimConnectTelemetryData, which is why dwData[0] can be cast to it.
        simConnect.RegisterDataDefineStruct<SimConnectTelemetryData>(DataDefinition.Telemetry);
    }

    private void OnRecvSimobjectData(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        // Ignores replies to other requests and replies with no payload.
        if (data.dwRequestID != (uint)DataRequest.Telemetry || data.dwData.Length == 0)
        {
            return;
        }

        var raw = (SimConnectTelemetryData)data.dwData[0];
        // Keeps the last non-blank title, so a blank title in a later sample does not wipe an
        // earlier name.
        _aircraftTitle = string.IsNullOrWhiteSpace(raw.AircraftTitle) ? _aircraftTitle : raw.AircraftTitle;
        // Flags arrive as 0 or non-zero ints and become bools. A sim rate of 0 or below is
        // reported as 1, so a reported 0 becomes 1.
        _telemetryQueue.Enqueue(new TelemetryPoint
        {
            RecordedAtUtc = DateTimeOffset.UtcNow,
            Latitude = raw.Latitude,
            Longitude = raw.Longitude,
            AltitudeFt = raw.AltitudeFt,
            GroundSpeedKt = raw.GroundSpeedKt,
            IndicatedAirspeedKt = raw.IndicatedAirspeedKt,
            VerticalSpeedFpm = raw.VerticalSpeedFpm,
            HeadingDeg = raw.HeadingDeg,
            OnGround = raw.OnGround != 0,
            ParkingBrake = raw.ParkingBrake != 0,
            Engine1Running = raw.Engine1Running != 0,
            Engine2Running = raw.Engine2Running != 0,
            SimRate = raw.SimRate <= 0 ? 1 : raw.SimRate,
            IsPaused = raw.IsPaused != 0,
            IsSlewActive = raw.IsSlewActive != 0,
            FuelTotal = raw.FuelTotal,
            AircraftTitle = _aircraftTitle,
            AircraftType = string.IsNullOrWhiteSpace(raw.AircraftType) ? "Unknown" : raw.AircraftType,
            Simulator = "MSFS 2024",
            SimulatorVersion = _simulatorVersion
        });
    }

    private void Disconnect()
    {
        _simConnect?.Dispose();
        _simConnect = null;
    }

    /// <summary>
    /// Single ids for the one definition and the one request; both have the value 0.
    /// </summary>
    private enum DataDefinition
    {
        Telemetry
    }

    private enum DataRequest
    {
        Telemetry
    }

    /// <summary>
    /// Used only as datum ids when the definition is built; the order mirrors the struct.
    /// </summary>
    private enum SimVar
    {
        Latitude,
        Longitude,
        AltitudeFt,
        GroundSpeedKt,
        IndicatedAirspeedKt,
        VerticalSpeedFpm,
        HeadingDeg,
        OnGround,
        ParkingBrake,
        Engine1Running,
        Engine2Running,
        SimRate,
        IsPaused,
        IsSlewActive,
        FuelTotal,
        AircraftTitle,
        AircraftType
    }

    /// <summary>
    /// Pack = 1 leaves no padding, so SimRate starts right after the four 4-byte ints, 16 bytes
    /// after HeadingDeg ends.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SimConnectTelemetryData
    {
        public double Latitude;
        public double Longitude;
        public double AltitudeFt;
        public double GroundSpeedKt;
        public double IndicatedAirspeedKt;
        public double VerticalSpeedFpm;
        public double HeadingDeg;
        public int OnGround;
        public int ParkingBrake;
        public int Engine1Running;
        public int Engine2Running;
        public double SimRate;
        public int IsPaused;
        public int IsSlewActive;
        public double FuelTotal;

        /// <summary>
        /// SizeConst 256 matches the STRING256 entries in the data definition.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AircraftTitle;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AircraftType;
    }
}

/// <summary>
/// Both providers are created once and kept, so switching away from MSFS 2024 and back reuses the
/// same SimConnect provider and its connection.
/// </summary>
public sealed class SelectableFlightSimulatorProvider : IFlightSimulatorProvider, IWin32FlightSimulatorProvider
{
    private readonly MockFlightSimulatorProvider _mockProvider = new();
    private readonly Msfs2024SimConnectProvider _msfsProvider = new();
    private string _selectedProvider = "Mock";
    public IReadOnlyList<string> AvailableProviders { get; } = ["Mock", "MSFS 2024"];

    public string SelectedProvider
    {
        get => _selectedProvider;
        // Any name not in AvailableProviders, including null, falls back to "Mock".
        set => _selectedProvider = AvailableProviders.Contains(value) ? value : "Mock";
    }

    public string Name => ActiveProvider.Name;

    /// <summary>
    /// Re-evaluated on every call, so changing SelectedProvider between ConnectAsync and
    /// ReadTelemetryAsync sends the read to the other provider.
    /// </summary>
    private IFlightSimulatorProvider ActiveProvider => SelectedProvider == "MSFS 2024" ? _msfsProvider : _mockProvider;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        return ActiveProvider.ConnectAsync(cancellationToken);
    }

    public IAsyncEnumerable<TelemetryPoint> ReadTelemetryAsync(MissionLeg leg, CancellationToken cancellationToken)
    {
        return ActiveProvider.ReadTelemetryAsync(leg, cancellationToken);
    }

    /// <summary>
    /// Always forwarded to the SimConnect provider, whatever is selected, so the window is set up
    /// before MSFS 2024 is chosen.
    /// </summary>
    public void ConfigureWindow(nint windowHandle, int simConnectMessageId)
    {
        _msfsProvider.ConfigureWindow(windowHandle, simConnectMessageId);
    }

    /// <summary>
    /// Also forwarded regardless of selection; the SimConnect provider ignores messages while it
    /// has no connection.
    /// </summary>
    public void ProcessWindowMessage(int messageId)
    {
        _msfsProvider.ProcessWindowMessage(messageId);
    }
}

public sealed class SimConnectSdkProbe
{
    private const string SimConnectDll = "Microsoft.FlightSimulator.SimConnect.dll";
    private readonly IReadOnlyList<string> _additionalCandidates;

    public SimConnectSdkProbe(IEnumerable<string>? additionalCandidates = null)
    {
        // Copies the caller's sequence once, so later changes to it do not affect probing.
        _additionalCandidates = additionalCandidates?.ToArray() ?? [];
    }

    public string? FindSdkAssembly()
    {
        // Caller-supplied paths are checked first, then the app folder, its External\SimConnect
        // subfolder, the FSX SDK folder, and the MSFS 2024 SDK under both program-files folders.
        var candidates = _additionalCandidates
            .Concat([
                Path.Combine(AppContext.BaseDirectory, SimConnectDll),
                Path.Combine(AppContext.BaseDirectory, "External", "SimConnect", SimConnectDll),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Games", "Microsoft Flight Simulator X SDK", "SDK", "Core Utilities Kit", "SimConnect SDK", "lib", "managed", SimConnectDll),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft Flight Simulator 2024 SDK", "SimConnect SDK", "lib", "managed", SimConnectDll),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Flight Simulator 2024 SDK", "SimConnect SDK", "lib", "managed", SimConnectDll)
            ]);

        // The sequence is lazy, so File.Exists runs only until the first hit; returns null when no
        // candidate exists.
        return candidates.FirstOrDefault(File.Exists);
    }
}
