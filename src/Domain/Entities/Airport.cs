/*
 * Immutable airport record whose five positional properties map to camelCase JSON names through
 * System.Text.Json attributes, with elevation in feet.
 */
using System.Text.Json.Serialization;

namespace MsfsMissionTracker.App.Domain.Entities;

public sealed record Airport(
    [property: JsonPropertyName("icao")] string Icao,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("latitude")] double Latitude,
    [property: JsonPropertyName("longitude")] double Longitude,
    [property: JsonPropertyName("elevationFt")] double ElevationFt
);
