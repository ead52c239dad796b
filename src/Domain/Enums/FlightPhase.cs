/*
 * FlightTracker's phases in order; an airborne point always returns it to InFlight.
 */
namespace MsfsMissionTracker.App.Domain.Enums;

public enum FlightPhase
{
    Preflight,
    InFlight,
    Landed,
    Arrived
}
