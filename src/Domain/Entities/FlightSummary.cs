/*
 * Immutable result of one tracked flight session against a mission leg: validity flags, measured
 * statistics, warnings and rejection reasons.
 */
using MsfsMissionTracker.App.Domain.Enums;
namespace MsfsMissionTracker.App.Domain.Entities;
/// <summary>
/// LandingRateFpm is nullable, unlike the other measurements.
/// </summary>
public sealed record FlightSummary(Guid LocalSessionId, Guid MissionId, Guid LegId, bool DepartureValid, bool ArrivalValid, bool TakeoffDetected, bool LandingDetected, double DistanceFlownNm, TimeSpan Duration, double MaxAltitudeFt, double AverageGroundSpeedKt, double? LandingRateFpm, string AircraftTitle, string Simulator, int TelemetryPointCount, FlightPhase FinalPhase, IReadOnlyList<string> Warnings, IReadOnlyList<string> RejectionReasons);
