using MsfsMissionTracker.App.Domain.Entities;

namespace MsfsMissionTracker.App.Application.FlightTracking;

public interface IFlightSimulatorProvider
{
    string Name { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    IAsyncEnumerable<TelemetryPoint> ReadTelemetryAsync(MissionLeg leg, CancellationToken cancellationToken);
}

/// <summary>
/// For providers whose replies arrive as window messages: the host hands over its window and
/// message id, then passes each such message on.
/// </summary>
public interface IWin32FlightSimulatorProvider
{
    void ConfigureWindow(nint windowHandle, int simConnectMessageId);

    void ProcessWindowMessage(int messageId);
}
