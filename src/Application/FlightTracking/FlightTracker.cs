/*
 * Judges one mission leg from telemetry: each Add folds the next point into running totals and a
 * ValidationChecklist, replaced through `with` copies, and moves Phase along. The previous point
 * is kept in _last, so the jump check, the summed distance and the landing rate all work on
 * consecutive points. BuildSummary may be called at any time and turns each failed check into a
 * rejection reason.
 */
using MsfsMissionTracker.App.Domain.Entities;
using MsfsMissionTracker.App.Domain.Enums;
using MsfsMissionTracker.App.Domain.ValueObjects;

namespace MsfsMissionTracker.App.Application.FlightTracking;

/// <summary>
/// The program's own check of one leg, point by point. A move faster than 1,000 kt between two
/// points is a jump; the points count as at least one second apart.
/// </summary>
public sealed class FlightTracker
{
    private const double MaxGroundSpeedKt = 1000;
    private const int MinimumTrackPoints = 10;
    /// <summary>
    /// For a 60 nm leg the summed track must reach 48 nm.
    /// </summary>
    private const double MinimumDistanceShare = 0.8;
    private readonly Guid _localSessionId = Guid.NewGuid();
    private readonly MissionLeg _leg;
    private readonly double _departureRadiusNm;
    private readonly double _arrivalRadiusNm;
    private TelemetryPoint? _first;
    private TelemetryPoint? _last;
    private int _pointCount;
    private double _distanceNm;
    private double _maxAltitudeFt;
    private double? _landingRateFpm;
    private bool _paused;

    public FlightTracker(MissionLeg leg, double departureRadiusNm, double arrivalRadiusNm)
    {
        _leg = leg;
        _departureRadiusNm = departureRadiusNm;
        _arrivalRadiusNm = arrivalRadiusNm;
    }

    public FlightPhase Phase { get; private set; } = FlightPhase.Preflight;

    public ValidationChecklist Checklist { get; private set; } = new();

    public void Add(TelemetryPoint point)
    {
        var checklist = Checklist;
        if (_last is null)
        {
            _first = point;
            _maxAltitudeFt = point.AltitudeFt;
            // Made once, on the first point: that point must be on the ground within the departure
            // radius.
            checklist = checklist with { CorrectDepartureAirport = point.OnGround && IsWithin(point, _leg.Departure, _departureRadiusNm) };
        }
        else
        {
            var stepNm = GeoMath.DistanceNm(_last.Latitude, _last.Longitude, point.Latitude, point.Longitude);
            // A zero or negative gap counts as one second. Example: points 0.5 s apart give 1/3600
            // h, and a 0.3 nm step then gives 1,080 kt, so NoImpossibleJumps is cleared.
            var hours = Math.Max(1, (point.RecordedAtUtc - _last.RecordedAtUtc).TotalSeconds) / 3600;
            _distanceNm += stepNm;
            if (stepNm / hours > MaxGroundSpeedKt)
            {
                checklist = checklist with { NoImpossibleJumps = false };
            }
        }

        // Add only ever clears the slew, sim-rate and jump flags, so one bad point fails the leg
        // for good.
        if (point.IsSlewActive)
        {
            checklist = checklist with { NoSlewDetected = false };
        }

        if (point.SimRate > 1)
        {
            checklist = checklist with { SimRateValid = false };
        }

        // Any airborne point sets InFlight from whatever phase, so flying again after a landing
        // starts the flight over.
        if (!point.OnGround)
        {
            checklist = checklist with { TakeoffDetected = true, InFlight = true };
            Phase = FlightPhase.InFlight;
        }
        else if (Phase == FlightPhase.InFlight)
        {
            // While InFlight, the point before a ground point is the last airborne one.
            _landingRateFpm = _last!.VerticalSpeedFpm;
            // Arrival is judged from the first ground point after flight; a later landing
            // overwrites it and the landing rate.
            checklist = checklist with { LandingDetected = true, InFlight = false, CorrectArrivalAirport = IsWithin(point, _leg.Arrival, _arrivalRadiusNm) };
            Phase = FlightPhase.Landed;
        }

        // Checked after the landing branch, so a touchdown point already below 1 kt with the brake
        // set goes from InFlight to Arrived in one Add.
        if (Phase == FlightPhase.Landed && point.OnGround && point.GroundSpeedKt < 1 && point.ParkingBrake)
        {
            Phase = FlightPhase.Arrived;
        }

        _last = point;
        _pointCount++;
        _maxAltitudeFt = Math.Max(_maxAltitudeFt, point.AltitudeFt);
        _paused |= point.IsPaused;
        // Recomputed on every point, not latched, unlike the flags above.
        Checklist = checklist with
        {
            TrackRecorded = _pointCount >= MinimumTrackPoints,
            MinimumDistanceMet = _distanceNm >= MinimumDistanceShare * _leg.PlannedDistanceNm
        };
    }

    public FlightSummary BuildSummary()
    {
        var checklist = Checklist;
        var duration = _first is null ? TimeSpan.Zero : _last!.RecordedAtUtc - _first.RecordedAtUtc;
        (bool Passed, string Reason)[] checks =
        [
            (checklist.CorrectDepartureAirport, "The flight did not start on the ground at the departure airport."),
            (checklist.TakeoffDetected, "No takeoff was detected."),
            (checklist.LandingDetected, "No landing was detected."),
            (checklist.CorrectArrivalAirport, "The landing was not at the arrival airport."),
            (checklist.NoSlewDetected, "Slew mode was used."),
            (checklist.SimRateValid, "The simulation rate was above 1."),
            (checklist.TrackRecorded, "Too few telemetry points were recorded."),
            (checklist.NoImpossibleJumps, "The aircraft jumped between positions."),
            (checklist.MinimumDistanceMet, "Too little of the planned distance was flown.")
        ];
        // Average ground speed is the summed distance over the first-to-last time span, e.g. 30 nm
        // in 15 minutes gives 120 kt; a zero span gives 0.
        return new FlightSummary(
            _localSessionId,
            _leg.MissionId,
            _leg.Id,
            checklist.CorrectDepartureAirport,
            checklist.CorrectArrivalAirport,
            checklist.TakeoffDetected,
            checklist.LandingDetected,
            _distanceNm,
            duration,
            _maxAltitudeFt,
            duration > TimeSpan.Zero ? _distanceNm / duration.TotalHours : 0,
            _landingRateFpm,
            _last?.AircraftTitle ?? "",
            _last?.Simulator ?? "",
            _pointCount,
            Phase,
            _paused ? ["Simulation was paused."] : [],
            [.. checks.Where(check => !check.Passed).Select(check => check.Reason)]);
    }

    private static bool IsWithin(TelemetryPoint point, Airport airport, double radiusNm) =>
        GeoMath.DistanceNm(point.Latitude, point.Longitude, airport.Latitude, airport.Longitude) <= radiusNm;
}
