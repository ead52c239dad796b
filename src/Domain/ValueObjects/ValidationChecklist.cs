/*
 * Holds the pass or fail results of ten flight checks as init-only flags with camelCase JSON
 * names, and folds nine of them into one submit gate. Because every flag is init-only, a changed
 * result needs a new instance, such as one made with a with-expression.
 */
using System.Text.Json.Serialization;

namespace MsfsMissionTracker.App.Domain.ValueObjects;

public sealed record ValidationChecklist
{
    [JsonPropertyName("correctDepartureAirport")]
    public bool CorrectDepartureAirport { get; init; }

    [JsonPropertyName("takeoffDetected")]
    public bool TakeoffDetected { get; init; }

    [JsonPropertyName("inFlight")]
    public bool InFlight { get; init; }

    [JsonPropertyName("landingDetected")]
    public bool LandingDetected { get; init; }

    [JsonPropertyName("correctArrivalAirport")]
    public bool CorrectArrivalAirport { get; init; }

    /// <summary>
    /// The three absence checks (no slew, valid sim rate, no impossible jumps) start true, so a new
    /// checklist counts them as passed until they are set false, while the other seven start false.
    /// </summary>
    [JsonPropertyName("noSlewDetected")]
    public bool NoSlewDetected { get; init; } = true;

    [JsonPropertyName("simRateValid")]
    public bool SimRateValid { get; init; } = true;

    [JsonPropertyName("trackRecorded")]
    public bool TrackRecorded { get; init; }

    [JsonPropertyName("noImpossibleJumps")]
    public bool NoImpossibleJumps { get; init; } = true;

    [JsonPropertyName("minimumDistanceMet")]
    public bool MinimumDistanceMet { get; init; }

    /// <summary>
    /// True only when all nine checks other than InFlight hold, since InFlight is not part of the
    /// test; a default checklist gives false because takeoff, landing, both airports, track and
    /// distance start false.
    /// </summary>
    public bool CanSubmit =>
        CorrectDepartureAirport &&
        TakeoffDetected &&
        LandingDetected &&
        CorrectArrivalAirport &&
        NoSlewDetected &&
        SimRateValid &&
        TrackRecorded &&
        NoImpossibleJumps &&
        MinimumDistanceMet;
}
