/*
 * Defines a generic success-or-failure wrapper for API calls and the mission and enrollment shapes
 * read from JSON. An enrollment carries its mission and current leg inline, both nullable, next to
 * the current leg id.
 */
using System.Text.Json.Serialization;

namespace MsfsMissionTracker.App.Infrastructure.Api;

public sealed record ApiResult<T>(
    bool Succeeded,
    T? Value,
    string? Error,
    bool Retryable,
    System.Net.HttpStatusCode? StatusCode
)
{
    /// <summary>
    /// A success is never retryable and carries no error text.
    /// </summary>
    public static ApiResult<T> Ok(T value, System.Net.HttpStatusCode? statusCode)
        => new(true, value, null, false, statusCode);

    /// <summary>
    /// Value is left at default(T), for example null for a reference type or 0 for int, and
    /// statusCode defaults to null when not given.
    /// </summary>
    public static ApiResult<T> Fail(string error, bool retryable, System.Net.HttpStatusCode? statusCode = null)
        => new(false, default, error, retryable, statusCode);
}

public sealed record ApiMission(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("legs")] IReadOnlyList<ApiMissionLeg> Legs
);

public sealed record ApiMissionEnrollment(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("missionId")] Guid MissionId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("currentLegId")] Guid? CurrentLegId,
    [property: JsonPropertyName("mission")] ApiMission? Mission,
    [property: JsonPropertyName("currentLeg")] ApiMissionLeg? CurrentLeg
);
