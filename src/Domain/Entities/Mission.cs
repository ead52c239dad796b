/*
 * Immutable mission records, each holding legs that point back to it by MissionId.
 */
namespace MsfsMissionTracker.App.Domain.Entities;
public sealed record Mission(Guid Id, string Title, string Description, string Status, IReadOnlyList<MissionLeg> Legs);
/// <summary>
/// CompletionState is a plain string, like Mission.Status.
/// </summary>
public sealed record MissionLeg(Guid Id, Guid MissionId, int SequenceNumber, Airport Departure, Airport Arrival, double PlannedDistanceNm, string CompletionState);
