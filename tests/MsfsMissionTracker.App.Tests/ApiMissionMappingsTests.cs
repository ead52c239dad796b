/*
 * Checks ToMission on three identical legs from Bern to a point one degree further north: with the
 * middle leg current the labels run Completed, Current, Pending; with no current leg all are
 * Completed; and one degree of latitude plans to 60 nm within 0.1.
 */
using MsfsMissionTracker.App.Infrastructure.Api;

namespace MsfsMissionTracker.App.Tests;

public sealed class ApiMissionMappingsTests
{
    [Fact]
    public void ToMission_marks_legs_around_the_current_one_and_plans_their_distance()
    {
        var airport = new ApiAirport(Guid.NewGuid(), "LSZB", "Bern", "Switzerland", 46.9141, 7.4971, 1674);
        var legs = Enumerable.Range(1, 3).Select(n => new ApiMissionLeg(Guid.NewGuid(), Guid.Empty, n, airport, airport with { Latitude = 47.9141 }, 3, 3)).ToArray();
        var mission = new ApiMission(Guid.Empty, "Swiss Lakes", null, "Published", legs);

        var current = new ApiMissionEnrollment(Guid.Empty, Guid.Empty, "Active", legs[1].Id, mission, legs[1]).ToMission();
        var completed = new ApiMissionEnrollment(Guid.Empty, Guid.Empty, "Completed", null, mission, null).ToMission();

        Assert.Equal(["Completed", "Current", "Pending"], current.Legs.Select(leg => leg.CompletionState));
        Assert.All(completed.Legs, leg => Assert.Equal("Completed", leg.CompletionState));
        Assert.Equal(60, current.Legs[0].PlannedDistanceNm, 0.1);
    }
}
