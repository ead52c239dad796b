/*
 * Tests BackendApiClient through a fake HttpMessageHandler that records each request's path,
 * Authorization header and body, then answers with a canned response. The first test makes one
 * call of each kind in a fixed order, with login first so its token can be set before the other
 * six. It then checks the parsed camel-case JSON, the paths in send order, the headers and two
 * request bodies. The second test makes a single call fail in different ways and checks that each
 * failure becomes an unsuccessful result carrying a retry flag, an error text and a status code
 * only when a response existed.
 */
using System.Net;
using MsfsMissionTracker.App.Domain.Entities;
using MsfsMissionTracker.App.Domain.Enums;
using MsfsMissionTracker.App.Infrastructure.Api;

namespace MsfsMissionTracker.App.Tests;

public sealed class BackendApiClientTests
{
    private static readonly Guid Id = Guid.NewGuid();
    /// <summary>
    /// With $$ only doubled braces interpolate, so single braces stay literal JSON and {{Id}} puts
    /// the shared Guid in.
    /// </summary>
    private static readonly string Leg = $$"""{"id":"{{Id}}","sequenceNumber":1,"departureAirport":{"icao":"LSZH"},"arrivalAirport":{"icao":"LSZB"},"arrivalRadiusNm":2.5}""";
    /// <summary>
    /// Reused as the enroll response and as the single item of the progress list, so both yield a
    /// leg arriving at LSZB.
    /// </summary>
    private static readonly string Enrollment = $$"""{"status":"Active","currentLeg":{{Leg}}}""";

    [Fact]
    public async Task Calls_carry_the_token_reach_their_paths_and_read_camel_case_json()
    {
        // Filled in send order, so index 4 is the session-creation request and index 5 the
        // telemetry upload.
        var requests = new List<(string Path, string? Auth, string Body)>();
        // The enroll path contains the Id, so it is matched by suffix; session creation, telemetry
        // and finish all fall to the default body, which is why session.Value.Status reads "Open".
        var client = Client(request => Json(request.RequestUri!.AbsolutePath switch
        {
            "/auth/login" => """{"accessToken":"token-1","user":{"displayName":"Test Pilot"}}""",
            "/pilot/missions" => $$"""[{"title":"Swiss Lakes","legs":[{{Leg}}]}]""",
            "/pilot/progress" => $"[{Enrollment}]",
            var path when path.EndsWith("/enroll") => Enrollment,
            _ => """{"status":"Open"}"""
        }), requests);

        var login = await client.LoginAsync("pilot@example.com", "secret", default);
        // Set after login and before the rest, which is what makes the header list below start
        // with null and then hold six bearer values.
        client.SetBearerToken(login.Value!.AccessToken);
        var missions = await client.GetAvailableMissionsAsync(default);
        var progress = await client.GetPilotProgressAsync(default);
        var enrollment = await client.EnrollInMissionAsync(Id, default);
        var session = await client.CreateFlightSessionAsync(Id, Id, new { title = "C172" }, new { name = "Mock" }, default);
        await client.UploadTelemetryBatchAsync(Id, [new TelemetryPoint()], default);
        // Only Succeeded is checked for this call, since its response is the default status body.
        var finish = await client.FinishFlightSessionAsync(Id, new FlightSummary(Id, Id, Id, true, true, true, true, 50, TimeSpan.Zero, 4400, 120, -300, "C172", "Mock", 1, FlightPhase.Arrived, [], []), default);

        Assert.Equal(("Test Pilot", "Swiss Lakes", "LSZH", 2.5, Id), (login.Value.User.DisplayName, missions.Value![0].Title, missions.Value[0].Legs[0].DepartureAirport.Icao, missions.Value[0].Legs[0].ArrivalRadiusNm, missions.Value[0].Legs[0].Id));
        Assert.Equal(("LSZB", "Active", "Open"), (progress.Value![0].CurrentLeg!.ArrivalAirport.Icao, enrollment.Value!.Status, session.Value!.Status));
        Assert.True(finish.Succeeded);
        Assert.Equal(
            ["/auth/login", "/pilot/missions", "/pilot/progress", $"/pilot/missions/{Id}/enroll", "/tracker/flight-sessions", $"/tracker/flight-sessions/{Id}/telemetry", $"/tracker/flight-sessions/{Id}/finish"],
            requests.Select(r => r.Path));
        // The spread builds null followed by six copies of "Bearer token-1", one per call after
        // login.
        Assert.Equal([null, .. Enumerable.Repeat("Bearer token-1", 6)], requests.Select(r => r.Auth));
        // Every Guid argument is the same Id, so this only proves the leg id is sent under the
        // camel-case name missionLegId.
        Assert.Contains($"\"missionLegId\":\"{Id}\"", requests[4].Body);
        // The uploaded points are wrapped in an object under "points", with recordedAtUtc as the
        // first serialized property of each point.
        Assert.StartsWith("{\"points\":[{\"recordedAtUtc\"", requests[5].Body);
    }

    /// <summary>
    /// 401 asks the user to log in again and is final, 503 is retryable and its error carries the
    /// status plus the response text, 404 is final, and a JSON null body or a thrown exception is
    /// retryable.
    /// </summary>
    [Theory]
    [InlineData("401", false, "log in again")]
    [InlineData("503", true, "503: down for maintenance")]
    [InlineData("404", false, "404")]
    [InlineData("null", true, "empty")]
    [InlineData("network", true, "Network unavailable")]
    [InlineData("timeout", true, "timed out")]
    public async Task Failures_become_results_that_say_whether_to_retry(string outcome, bool retryable, string error)
    {
        // Exceptions thrown here escape the handler's SendAsync as a transport failure would; the
        // cancellation is thrown while the call's token is default and uncancelled.
        var client = Client(_ => outcome switch
        {
            "network" => throw new HttpRequestException("connection refused"),
            "timeout" => throw new TaskCanceledException(),
            "null" => Json("null"),
            _ => new HttpResponseMessage((HttpStatusCode)int.Parse(outcome)) { Content = new StringContent("down for maintenance") }
        });

        var result = await client.GetAvailableMissionsAsync(default);

        // StatusCode is null exactly in the two exception rows, because no response was received.
        Assert.Equal((false, retryable, outcome is "network" or "timeout"), (result.Succeeded, result.Retryable, result.StatusCode is null));
        Assert.Contains(error, result.Error);
    }

    private static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, null, "application/json") };

    /// <summary>
    /// A throwaway list is used when the test does not inspect requests; relative request paths
    /// resolve against BaseAddress.
    /// </summary>
    private static BackendApiClient Client(Func<HttpRequestMessage, HttpResponseMessage> respond, List<(string, string?, string)>? requests = null) =>
        new(new HttpClient(new FakeHandler(respond, requests ?? [])) { BaseAddress = new Uri("http://backend.test") });

    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond, List<(string, string?, string)> requests) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering so it is still available; requests without content
            // are recorded as an empty string.
            requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(), request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return respond(request);
        }
    }
}
