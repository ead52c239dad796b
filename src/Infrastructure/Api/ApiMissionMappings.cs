/*
 * Turns a backend enrolment into the domain Mission: legs sorted by sequence number, airports
 * copied field by field, and each leg's planned distance computed as the great-circle distance
 * between its two airports.
 */
using MsfsMissionTracker.App.Application.FlightTracking;
using MsfsMissionTracker.App.Domain.Entities;

namespace MsfsMissionTracker.App.Infrastructure.Api;

public static class ApiMissionMappings
{
    /// <summary>
    /// Legs before the enrolment's current leg are "Completed", the current one "Current" and the
    /// rest "Pending"; without a current leg every leg is "Completed".
    /// </summary>
    public static Mission ToMission(this ApiMissionEnrollment enrollment)
    {
        // An enrolment without its mission throws rather than giving an empty mission.
        var mission = enrollment.Mission ?? throw new InvalidOperationException("The enrolment arrived without its mission.");
        // A current leg id that matches no leg, or is null, falls back to int.MaxValue, so every
        // sequence number lies below it.
        var currentSequence = mission.Legs.FirstOrDefault(leg => leg.Id == enrollment.CurrentLegId)?.SequenceNumber ?? int.MaxValue;
        return new Mission(mission.Id, mission.Title, mission.Description ?? "", mission.Status, [.. mission.Legs
            .OrderBy(leg => leg.SequenceNumber)
            .Select(leg => new MissionLeg(
                leg.Id,
                leg.MissionId,
                leg.SequenceNumber,
                ToAirport(leg.DepartureAirport),
                ToAirport(leg.ArrivalAirport),
                GeoMath.DistanceNm(leg.DepartureAirport.Latitude, leg.DepartureAirport.Longitude, leg.ArrivalAirport.Latitude, leg.ArrivalAirport.Longitude),
                leg.SequenceNumber < currentSequence ? "Completed" : leg.SequenceNumber == currentSequence ? "Current" : "Pending"))]);
    }

    private static Airport ToAirport(ApiAirport airport) =>
        new(airport.Icao, airport.Name, airport.Latitude, airport.Longitude, airport.ElevationFt);
}
