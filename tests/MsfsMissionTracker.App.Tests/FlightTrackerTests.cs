/*
 * Tests FlightTracker's validation with telemetry from the mock simulator flying the Frankfurt leg
 * shared from SimulatorProviderTests. One test checks that an untouched flight ends Arrived with
 * nothing rejected. A theory alters one point and then uses reflection over ValidationChecklist's
 * bool properties to check that exactly the matching check fails, with one rejection reason.
 * ValidationChecklist.CanSubmit is also tested on its own.
 */
using MsfsMissionTracker.App.Application.FlightTracking;
using MsfsMissionTracker.App.Domain.Entities;
using MsfsMissionTracker.App.Domain.Enums;
using MsfsMissionTracker.App.Domain.ValueObjects;

namespace MsfsMissionTracker.App.Tests;

public sealed class FlightTrackerTests
{
    private static readonly MissionLeg Leg = SimulatorProviderTests.FrankfurtLeg;

    [Fact]
    public void CanSubmit_needs_every_required_check_but_not_InFlight()
    {
        // Only these six checks are set, and InFlight stays at its default, yet CanSubmit must be
        // true.
        var proven = new ValidationChecklist
        {
            CorrectDepartureAirport = true, TakeoffDetected = true, LandingDetected = true, CorrectArrivalAirport = true, TrackRecorded = true, MinimumDistanceMet = true
        };

        Assert.True(proven.CanSubmit);
        // A `with` copy clearing one required check must block submission.
        Assert.False((proven with { LandingDetected = false }).CanSubmit);
    }

    [Fact]
    public async Task The_mocks_flight_of_the_leg_arrives_and_can_be_submitted()
    {
        var tracker = Track(await SimulatorProviderTests.FlyMockAsync(Leg));
        var summary = tracker.BuildSummary();

        Assert.Equal(FlightPhase.Arrived, tracker.Phase);
        Assert.True(tracker.Checklist.CanSubmit);
        Assert.Empty(summary.RejectionReasons);
        // A negative rate means the aircraft was descending at touchdown.
        Assert.True(summary.LandingRateFpm < 0);
        // The flown track must lie within 5% of the planned distance, for example 5.0 nm planned
        // gives 4.75 to 5.25 nm.
        Assert.InRange(summary.DistanceFlownNm, Leg.PlannedDistanceNm * 0.95, Leg.PlannedDistanceNm * 1.05);
    }

    // The radii are 1 nm, so a point moved 1.5 nm is off the airport without looking like a jump.
    [Theory]
    [InlineData("departure", nameof(ValidationChecklist.CorrectDepartureAirport))]
    [InlineData("slew", nameof(ValidationChecklist.NoSlewDetected))]
    [InlineData("simrate", nameof(ValidationChecklist.SimRateValid))]
    [InlineData("jump", nameof(ValidationChecklist.NoImpossibleJumps))]
    [InlineData("arrival", nameof(ValidationChecklist.CorrectArrivalAirport))]
    public async Task One_bad_point_fails_exactly_its_check(string change, string failedCheck)
    {
        var points = await SimulatorProviderTests.FlyMockAsync(Leg);
        // This is the first point after the last airborne one, the touchdown; if no point were
        // airborne, FindLastIndex returns -1 and this becomes 0.
        var landing = points.FindLastIndex(p => !p.OnGround) + 1;
        var middle = landing / 2;
        // The departure change hits the first point, the arrival change the touchdown point, and
        // the others a point halfway to touchdown.
        var index = change switch { "departure" => 0, "arrival" => landing, _ => middle };
        var point = points[index];
        // At about 60 nm per degree of latitude, +0.1° moves the point about 6 nm, which is enough
        // to read as a jump.
        points[index] = change switch
        {
            "slew" => point with { IsSlewActive = true },
            "simrate" => point with { SimRate = 4 },
            "jump" => point with { Latitude = point.Latitude + 0.1 },
            _ => point with { Latitude = point.Latitude + 0.025 }
        };

        var tracker = Track(points);

        // InFlight and CanSubmit are excluded because they are not individual checks; every other
        // false bool counts as a failed check.
        var failed = typeof(ValidationChecklist).GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && p.Name is not "InFlight" and not "CanSubmit" && !(bool)p.GetValue(tracker.Checklist)!);
        Assert.Equal([failedCheck], failed.Select(p => p.Name));
        Assert.Single(tracker.BuildSummary().RejectionReasons);
    }

    /// <summary>
    /// Points are added one by one in stream order, as the tracker would receive them live.
    /// </summary>
    private static FlightTracker Track(IEnumerable<TelemetryPoint> points)
    {
        var tracker = new FlightTracker(Leg, 1, 1);
        foreach (var point in points)
        {
            tracker.Add(point);
        }

        return tracker;
    }
}
