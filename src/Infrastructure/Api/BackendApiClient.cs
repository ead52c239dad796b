/*
 * Wraps the tracker's backend HTTP calls: login, mission listing, pilot progress, enrollment, and
 * the create, telemetry and finish steps of a flight session. Each public method hands a deferred
 * request to SendAsync, which sends it and turns the status code and body into an ApiResult.
 * Network errors and timeouts become retryable failures instead of exceptions. SetBearerToken
 * changes the shared client's default headers, so requests sent after it carry the token.
 */
using System.Net.Http.Json;
using MsfsMissionTracker.App.Domain.Entities;

namespace MsfsMissionTracker.App.Infrastructure.Api;

public sealed class BackendApiClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so anonymous members like
    /// missionLegId go out as written and responses bind to the PascalCase records below.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// All routes are relative, so the injected client needs a BaseAddress.
    /// </summary>
    public BackendApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public void SetBearerToken(string accessToken)
    {
        // Replaces the header on the shared client, so it applies to every later request through
        // that HttpClient.
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
    }

    public async Task<ApiResult<LoginResponse>> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        // The request is passed as a lambda so SendAsync starts it inside its try block and can
        // catch its network failures.
        return await SendAsync<LoginResponse>(() => _httpClient.PostAsJsonAsync("/auth/login", new
        {
            email,
            password
        }, _jsonOptions, cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<IReadOnlyList<ApiMission>>> GetAvailableMissionsAsync(CancellationToken cancellationToken)
    {
        return await SendAsync<IReadOnlyList<ApiMission>>(() => _httpClient.GetAsync("/pilot/missions", cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<IReadOnlyList<ApiMissionEnrollment>>> GetPilotProgressAsync(CancellationToken cancellationToken)
    {
        return await SendAsync<IReadOnlyList<ApiMissionEnrollment>>(() => _httpClient.GetAsync("/pilot/progress", cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<ApiMissionEnrollment>> EnrollInMissionAsync(Guid missionId, CancellationToken cancellationToken)
    {
        // Sends no body; the mission is identified by the route alone.
        return await SendAsync<ApiMissionEnrollment>(() => _httpClient.PostAsync($"/pilot/missions/{missionId}/enroll", null, cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<FlightSessionResponse>> CreateFlightSessionAsync(Guid missionId, Guid legId, object aircraftInfo, object simulatorInfo, CancellationToken cancellationToken)
    {
        // Renames legId to missionLegId in the JSON body.
        return await SendAsync<FlightSessionResponse>(() => _httpClient.PostAsJsonAsync("/tracker/flight-sessions", new
        {
            missionId,
            missionLegId = legId,
            aircraftInfo,
            simulatorInfo
        }, _jsonOptions, cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<object>> UploadTelemetryBatchAsync(Guid flightSessionId, IReadOnlyList<TelemetryPoint> points, CancellationToken cancellationToken)
    {
        // Wrapping points makes the body an object with a points array rather than a bare array.
        return await SendAsync<object>(() => _httpClient.PostAsJsonAsync($"/tracker/flight-sessions/{flightSessionId}/telemetry", new { points }, _jsonOptions, cancellationToken), cancellationToken);
    }

    public async Task<ApiResult<object>> FinishFlightSessionAsync(Guid flightSessionId, FlightSummary summary, CancellationToken cancellationToken)
    {
        return await SendAsync<object>(() => _httpClient.PostAsJsonAsync($"/tracker/flight-sessions/{flightSessionId}/finish", summary, _jsonOptions, cancellationToken), cancellationToken);
    }

    private async Task<ApiResult<T>> SendAsync<T>(Func<Task<HttpResponseMessage>> send, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await send();
            // 401 is checked before the generic failure path and is never retryable, so callers
            // can prompt a fresh login instead of retrying.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return ApiResult<T>.Fail("Unauthorized. Please log in again.", retryable: false, response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                // The raw error body goes into the message, for example "Backend returned 503:
                // ...".
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return ApiResult<T>.Fail($"Backend returned {(int)response.StatusCode}: {body}", retryable: IsRetryable(response.StatusCode), response.StatusCode);
            }

            var value = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
            // A JSON null body yields null here and is reported as a retryable failure.
            return value is null
                ? ApiResult<T>.Fail("Backend response was empty.", retryable: true, response.StatusCode)
                : ApiResult<T>.Ok(value, response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            return ApiResult<T>.Fail($"Network unavailable: {ex.Message}", retryable: true);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ApiResult<T>.Fail("Backend request timed out.", retryable: true);
        }
    }

    /// <summary>
    /// 408, 429 and any 5xx such as 500 or 503 are retryable; 400, 404 or 409 are not.
    /// </summary>
    private static bool IsRetryable(System.Net.HttpStatusCode statusCode) =>
        statusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests || (int)statusCode >= 500;
}

public sealed record LoginResponse(string AccessToken, string TokenType, LoginUser User);

public sealed record LoginUser(Guid Id, string Email, string DisplayName, string Role);

public sealed record FlightSessionResponse(Guid Id, string Status);

public sealed record ApiMissionLeg(
    Guid Id,
    Guid MissionId,
    int SequenceNumber,
    ApiAirport DepartureAirport,
    ApiAirport ArrivalAirport,
    double DepartureRadiusNm,
    double ArrivalRadiusNm);

public sealed record ApiAirport(Guid Id, string Icao, string Name, string Country, double Latitude, double Longitude, int ElevationFt);
