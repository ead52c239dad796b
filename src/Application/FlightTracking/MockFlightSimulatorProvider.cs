/*
 * Plays back a scripted flight of a leg without a simulator: parked points at the departure,
 * airborne points interpolated linearly in latitude and longitude, then three ground points at the
 * arrival slowing from 40 to 0 kt, with the brake set only on the last. Points carry a simulated
 * clock that advances 10 s per point while the real wait is 20 ms, so a FlightTracker fed this
 * stream reaches Arrived on the final point.
 */
using System.Runtime.CompilerServices;
using MsfsMissionTracker.App.Domain.Entities;

namespace MsfsMissionTracker.App.Application.FlightTracking;

/// <summary>
/// One simulated flight of the leg at 120 kt, a point every 10 simulated seconds: parked at the
/// departure airport, airborne on the straight line, then stopped at the arrival airport.
/// </summary>
public sealed class MockFlightSimulatorProvider : IFlightSimulatorProvider
{
    private const double CruiseSpeedKt = 120;
    private const double CruiseHeightFt = 3000;
    private const int ParkedPoints = 3;
    private static readonly TimeSpan SimulatedStep = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RealStep = TimeSpan.FromMilliseconds(20);

    public string Name => "Mock";

    public Task ConnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async IAsyncEnumerable<TelemetryPoint> ReadTelemetryAsync(
        MissionLeg leg,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var departure = leg.Departure;
        var arrival = leg.Arrival;
        var distanceNm = GeoMath.DistanceNm(departure.Latitude, departure.Longitude, arrival.Latitude, arrival.Longitude);
        var stepNm = CruiseSpeedKt * SimulatedStep.TotalHours;
        // Step 0 is the departure, step `steps` the arrival; the steps between are airborne.
        var steps = Math.Max(2, (int)Math.Ceiling(distanceNm / stepNm));
        var heading = CourseDeg(departure, arrival);
        var time = DateTimeOffset.UtcNow;
        var template = new TelemetryPoint
        {
            Latitude = departure.Latitude,
            Longitude = departure.Longitude,
            AltitudeFt = departure.ElevationFt,
            HeadingDeg = heading,
            OnGround = true,
            Engine1Running = true,
            SimRate = 1,
            FuelTotal = 40,
            AircraftTitle = "Mock Trainer",
            AircraftType = "Airplane",
            Simulator = "Mock",
            SimulatorVersion = "1.0"
        };

        double AltitudeAt(int step)
        {
            // Altitude runs linearly between the airport elevations, plus a 3,000 ft sine hump
            // that is zero at both ends and peaks midway.
            var fraction = (double)step / steps;
            return departure.ElevationFt + (arrival.ElevationFt - departure.ElevationFt) * fraction +
                CruiseHeightFt * Math.Sin(Math.PI * fraction);
        }

        // Vertical speed is the altitude change to the next step per simulated minute, so the last
        // airborne point descends toward the arrival elevation; with 180 steps and equal
        // elevations that is about -314 fpm, which the tracker records as the landing rate.
        var points = Enumerable.Range(0, ParkedPoints)
            .Select(_ => template with { ParkingBrake = true })
            .Concat(Enumerable.Range(1, steps - 1).Select(step => template with
            {
                Latitude = departure.Latitude + (arrival.Latitude - departure.Latitude) * step / steps,
                Longitude = departure.Longitude + (arrival.Longitude - departure.Longitude) * step / steps,
                AltitudeFt = AltitudeAt(step),
                GroundSpeedKt = CruiseSpeedKt,
                IndicatedAirspeedKt = CruiseSpeedKt,
                VerticalSpeedFpm = (AltitudeAt(step + 1) - AltitudeAt(step)) / SimulatedStep.TotalMinutes,
                OnGround = false
            }))
            .Concat(new[] { 40.0, 10, 0 }.Select(speed => template with
            {
                Latitude = arrival.Latitude,
                Longitude = arrival.Longitude,
                AltitudeFt = arrival.ElevationFt,
                GroundSpeedKt = speed,
                IndicatedAirspeedKt = speed,
                ParkingBrake = speed == 0
            }));

        foreach (var point in points)
        {
            // The delay comes before each point and honours cancellation, so stopping throws
            // OperationCanceledException between points.
            await Task.Delay(RealStep, cancellationToken);
            yield return point with { RecordedAtUtc = time };
            time += SimulatedStep;
        }
    }

    private static double CourseDeg(Airport from, Airport to)
    {
        var lat1 = from.Latitude * Math.PI / 180;
        var lat2 = to.Latitude * Math.PI / 180;
        var dLon = (to.Longitude - from.Longitude) * Math.PI / 180;
        var course = Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2),
            Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon));
        return (course * 180 / Math.PI + 360) % 360;
    }
}
