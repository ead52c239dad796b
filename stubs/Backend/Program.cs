// Stand-in for the mission backend, which these machines don't have: an in-memory minimal API
// seeded from seed.json that answers the calls of BackendApiClient. Start it with
// dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
var missions = seed["missions"]!.AsArray();
var tokens = new ConcurrentDictionary<string, JsonNode>();
var enrollments = new List<Enrollment>();
var sessions = new Dictionary<Guid, Session>();
var gate = new SemaphoreSlim(1);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// One request at a time, and every route but the login needs a token this process issued.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path != "/auth/login" && !(header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out _)))
    {
        context.Response.StatusCode = 401;
        return;
    }

    await gate.WaitAsync();
    try
    {
        await next(context);
    }
    finally
    {
        gate.Release();
    }
});

Guid UserId(HttpContext context) => (Guid)tokens[context.Request.Headers.Authorization.ToString()[7..]]["id"]!;
JsonNode? NextLeg(JsonNode mission, int afterSequence) => mission["legs"]!.AsArray()
    .Where(leg => (int)leg!["sequenceNumber"]! > afterSequence)
    .MinBy(leg => (int)leg!["sequenceNumber"]!);
IResult? OpenSessionOf(HttpContext context, Guid id, out Session session)
{
    session = sessions.GetValueOrDefault(id)!;
    return session?.Enrollment.UserId != UserId(context) ? Results.NotFound() : session.Status != "Open" ? Results.Conflict() : null;
}

app.MapPost("/auth/login", (LoginRequest login) =>
{
    var user = seed["users"]!.AsArray().FirstOrDefault(u => (string?)u!["email"] == login.Email && (string?)u!["password"] == login.Password);
    if (user is null)
    {
        return Results.Unauthorized();
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = user;
    return Results.Ok(new { accessToken = token, tokenType = "Bearer", user = new { id = (Guid)user["id"]!, email = (string?)user["email"], displayName = (string?)user["displayName"], role = (string?)user["role"] } });
});

app.MapGet("/pilot/missions", () => missions);

app.MapGet("/pilot/progress", (HttpContext context) => enrollments.Where(e => e.UserId == UserId(context)).Select(e => e.ToJson()));

app.MapPost("/pilot/missions/{missionId:guid}/enroll", (Guid missionId, HttpContext context) =>
{
    var mission = missions.FirstOrDefault(m => (Guid)m!["id"]! == missionId);
    if (mission is null)
    {
        return Results.NotFound();
    }

    if (enrollments.Any(e => e.UserId == UserId(context) && e.MissionId == missionId))
    {
        return Results.Conflict();
    }

    var enrollment = new Enrollment(Guid.NewGuid(), UserId(context), mission) { CurrentLeg = NextLeg(mission, int.MinValue) };
    enrollments.Add(enrollment);
    return Results.Ok(enrollment.ToJson());
});

app.MapPost("/tracker/flight-sessions", (SessionRequest request, HttpContext context) =>
{
    var enrollment = enrollments.FirstOrDefault(e => e.UserId == UserId(context) && e.MissionId == request.MissionId && e.Status == "Active");
    if (enrollment?.CurrentLegId != request.MissionLegId)
    {
        return Results.Conflict();
    }

    var session = new Session(Guid.NewGuid(), enrollment);
    sessions[session.Id] = session;
    return Results.Ok(new { id = session.Id, status = session.Status });
});

app.MapPost("/tracker/flight-sessions/{id:guid}/telemetry", (Guid id, JsonElement body, HttpContext context) =>
{
    if (OpenSessionOf(context, id, out var session) is { } refusal)
    {
        return refusal;
    }

    var received = body.GetProperty("points").EnumerateArray().Select(point => point.Clone()).ToList();
    session.Points.AddRange(received);
    return Results.Ok(new { received = received.Count, total = session.Points.Count });
});

app.MapPost("/tracker/flight-sessions/{id:guid}/finish", (Guid id, JsonElement summary, HttpContext context) =>
{
    if (OpenSessionOf(context, id, out var session) is { } refusal)
    {
        return refusal;
    }

    session.Status = summary.GetProperty("rejectionReasons").GetArrayLength() == 0 ? "Accepted" : "Rejected";
    if (session.Status == "Accepted")
    {
        var enrollment = session.Enrollment;
        enrollment.CurrentLeg = NextLeg(enrollment.Mission, (int)enrollment.CurrentLeg!["sequenceNumber"]!);
        enrollment.Status = enrollment.CurrentLeg is null ? "Completed" : "Active";
    }

    Console.WriteLine($"Flight session {session.Id}: {session.Status}, {session.Points.Count} telemetry points");
    return Results.Ok(new { id = session.Id, status = session.Status });
});

app.Run();

internal sealed record LoginRequest(string Email, string Password);

internal sealed record SessionRequest(Guid MissionId, Guid MissionLegId);

internal sealed class Enrollment(Guid id, Guid userId, JsonNode mission)
{
    public Guid UserId => userId;
    public Guid MissionId => (Guid)mission["id"]!;
    public JsonNode Mission => mission;
    public string Status { get; set; } = "Active";
    public JsonNode? CurrentLeg { get; set; }
    public Guid? CurrentLegId => (Guid?)CurrentLeg?["id"];

    public object ToJson() => new { id, missionId = MissionId, status = Status, currentLegId = CurrentLegId, mission, currentLeg = CurrentLeg };
}

internal sealed class Session(Guid id, Enrollment enrollment)
{
    public Guid Id => id;
    public Enrollment Enrollment => enrollment;
    public string Status { get; set; } = "Open";
    public List<JsonElement> Points { get; } = [];
}
