/*
 * One simulator sample as an immutable record: properties are init-only, so variants are made with
 * `with`, as the mock provider does, and the strings start empty rather than null. FlightTracker
 * reads position, altitude, ground state, brake, speeds, sim rate, pause and slew.
 */
namespace MsfsMissionTracker.App.Domain.Entities;

public sealed record TelemetryPoint
{
    public DateTimeOffset RecordedAtUtc { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double AltitudeFt { get; init; }
    public double GroundSpeedKt { get; init; }
    public double IndicatedAirspeedKt { get; init; }
    public double VerticalSpeedFpm { get; init; }
    public double HeadingDeg { get; init; }
    public bool OnGround { get; init; }
    public bool ParkingBrake { get; init; }
    public bool Engine1Running { get; init; }
    public bool Engine2Running { get; init; }
    public double SimRate { get; init; }
    public bool IsPaused { get; init; }
    public bool IsSlewActive { get; init; }
    public double FuelTotal { get; init; }
    public string AircraftTitle { get; init; } = "";
    public string AircraftType { get; init; } = "";
    public string Simulator { get; init; } = "";
    public string SimulatorVersion { get; init; } = "";
}
