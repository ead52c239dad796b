using MsfsMissionTracker.App.Domain.ValueObjects;

namespace MsfsMissionTracker.App.Tests;

public sealed class ValidationChecklistTests
{
    private static readonly ValidationChecklist AllProven = new()
    {
        CorrectDepartureAirport = true, TakeoffDetected = true, LandingDetected = true, CorrectArrivalAirport = true,
        TrackRecorded = true, MinimumDistanceMet = true
    };

    [Fact]
    public void CanSubmit_needs_every_required_check_but_not_InFlight()
    {
        Assert.True(AllProven.CanSubmit);
        Assert.False((AllProven with { LandingDetected = false }).CanSubmit);
    }
}
