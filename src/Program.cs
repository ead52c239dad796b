/*
 * Runs one leg from the console: logs in, lists the missions, enrols in the chosen one if needed,
 * then flies the enrolment's current leg through the chosen provider. Points stream into a
 * FlightTracker and go up in batches of ten to a flight session that opens on the first point;
 * when the tracker reaches Arrived or Ctrl+C cancels, the rest is uploaded and the session is
 * finished with the tracker's summary. Exit code 2 means bad arguments, 1 a failure, and 0 success
 * or no leg to fly.
 */
using System.Diagnostics;
using MsfsMissionTracker.App.Application.FlightTracking;
using MsfsMissionTracker.App.Domain.Entities;
using MsfsMissionTracker.App.Domain.Enums;
using MsfsMissionTracker.App.Infrastructure.Api;
using MsfsMissionTracker.App.Infrastructure.SimConnect;

namespace MsfsMissionTracker.App;

public static class Program
{
    private const int SimConnectMessageId = 0x0400 + 2; // WM_USER + 2
    private const int UploadBatchSize = 10;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: MsfsMissionTracker.App <backend-url> <email> <password> [provider] [mission-id]");
            return 2;
        }

        using var stop = new CancellationTokenSource();
        // Cancelling the event keeps the process alive, so Ctrl+C only cancels the token and the
        // run can still upload and finish what it has.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        var client = new BackendApiClient(new HttpClient { BaseAddress = new Uri(args[0]) });
        var login = await client.LoginAsync(args[1], args[2], stop.Token);
        if (!login.Succeeded)
        {
            return Fail(login);
        }

        client.SetBearerToken(login.Value!.AccessToken);
        Console.WriteLine($"Logged in as {login.Value.User.DisplayName} ({login.Value.User.Role})");

        var missions = await client.GetAvailableMissionsAsync(stop.Token);
        var progress = await client.GetPilotProgressAsync(stop.Token);
        if (!missions.Succeeded || !progress.Succeeded)
        {
            // When both calls fail, the missions error is the one reported.
            return missions.Succeeded ? Fail(progress) : Fail(missions);
        }

        foreach (var available in missions.Value!)
        {
            Console.WriteLine($"{available.Id}  {available.Title}  {available.Legs.Count} legs  {available.Status}");
        }

        // The fifth argument picks the mission; without it the first listed mission is used.
        var missionId = args.Length > 4 ? Guid.Parse(args[4]) : missions.Value[0].Id;
        var enrollment = progress.Value!.FirstOrDefault(e => e.MissionId == missionId);
        if (enrollment is null)
        {
            var enrolled = await client.EnrollInMissionAsync(missionId, stop.Token);
            if (!enrolled.Succeeded)
            {
                return Fail(enrolled);
            }

            enrollment = enrolled.Value!;
        }

        var mission = enrollment.ToMission();
        Console.WriteLine($"Mission {mission.Title} ({enrollment.Status})");
        foreach (var missionLeg in mission.Legs)
        {
            Console.WriteLine($"  {missionLeg.SequenceNumber}. {missionLeg.Departure.Icao} -> {missionLeg.Arrival.Icao}  {missionLeg.PlannedDistanceNm:F1} nm  {missionLeg.CompletionState}");
        }

        // The API leg is looked up as well because it carries the departure and arrival radii that
        // MissionLeg does not hold.
        var apiLeg = enrollment.Mission!.Legs.FirstOrDefault(l => l.Id == enrollment.CurrentLegId);
        if (apiLeg is null)
        {
            Console.WriteLine("The mission has no current leg to fly.");
            return 0;
        }

        var leg = mission.Legs.Single(l => l.Id == apiLeg.Id);
        var provider = new SelectableFlightSimulatorProvider { SelectedProvider = args.Length > 3 ? args[3] : "Mock" };
        if (provider.SelectedProvider == "MSFS 2024" && new SimConnectSdkProbe().FindSdkAssembly() is null)
        {
            Console.Error.WriteLine("The SimConnect SDK assembly was not found.");
            return 1;
        }

        // A console has no window: the process handle stands in for it, and this timer is the
        // message pump that hands SimConnect its messages.
        provider.ConfigureWindow(Process.GetCurrentProcess().Handle, SimConnectMessageId);
        // The timer ticks at once and then every 100 ms, and `using` keeps it alive for the rest
        // of Main.
        using var pump = new Timer(_ => provider.ProcessWindowMessage(SimConnectMessageId), null, 0, 100);
        try
        {
            await provider.ConnectAsync(stop.Token);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not connect to {provider.Name}: {ex.Message}");
            return 1;
        }

        var tracker = new FlightTracker(leg, apiLeg.DepartureRadiusNm, apiLeg.ArrivalRadiusNm);
        var batch = new List<TelemetryPoint>();
        Guid? sessionId = null;
        // Cancellation ends the loop through OperationCanceledException, which is swallowed so the
        // points gathered so far are still summarised and sent.
        try
        {
            await foreach (var point in provider.ReadTelemetryAsync(leg, stop.Token))
            {
                if (sessionId is null)
                {
                    // The session opens only once a point arrives, so it can name that point's
                    // aircraft and simulator; CancellationToken.None keeps Ctrl+C from cutting
                    // this call short, as with the uploads and the finish.
                    var session = await client.CreateFlightSessionAsync(mission.Id, leg.Id, new { title = point.AircraftTitle, type = point.AircraftType }, new { name = point.Simulator, version = point.SimulatorVersion }, CancellationToken.None);
                    if (!session.Succeeded)
                    {
                        return Fail(session);
                    }

                    sessionId = session.Value!.Id;
                    Console.WriteLine($"Flight session {sessionId} opened ({point.AircraftTitle}, {point.Simulator})");
                }

                // The phase is read before Add so each transition is printed once.
                var phase = tracker.Phase;
                tracker.Add(point);
                batch.Add(point);
                if (tracker.Phase != phase)
                {
                    Console.WriteLine($"Phase: {tracker.Phase}");
                }

                // A retryable failure leaves the batch full, so the next point retries it with one
                // more: after 10 points fail, the next upload sends 11.
                if (batch.Count >= UploadBatchSize)
                {
                    await UploadAsync(client, sessionId.Value, batch);
                }

                // Breaking here ends the stream at arrival instead of waiting for the provider to
                // run out.
                if (tracker.Phase == FlightPhase.Arrived)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        // No point means no session was ever opened, so there is nothing to finish.
        if (sessionId is null)
        {
            Console.Error.WriteLine("No telemetry was received.");
            return 1;
        }

        if (batch.Count > 0)
        {
            await UploadAsync(client, sessionId.Value, batch);
        }

        // The summary is built even when the leg never arrived; its rejection reasons then say
        // what failed.
        var summary = tracker.BuildSummary();
        Console.WriteLine($"Distance {summary.DistanceFlownNm:F1} nm, duration {summary.Duration:hh\\:mm\\:ss}, max altitude {summary.MaxAltitudeFt:F0} ft, " +
            $"average ground speed {summary.AverageGroundSpeedKt:F0} kt, landing rate {summary.LandingRateFpm?.ToString("F0") ?? "-"} fpm, final phase {summary.FinalPhase}");
        Console.WriteLine(summary.RejectionReasons.Count == 0 ? "Leg can be submitted." : string.Join(Environment.NewLine, summary.RejectionReasons));
        foreach (var warning in summary.Warnings)
        {
            Console.WriteLine($"Warning: {warning}");
        }

        var finish = await client.FinishFlightSessionAsync(sessionId.Value, summary, CancellationToken.None);
        if (!finish.Succeeded)
        {
            return Fail(finish);
        }

        Console.WriteLine($"Flight session {sessionId} finished.");
        return 0;
    }

    /// <summary>
    /// A retryable failure keeps the batch for the next upload; any other drops it.
    /// </summary>
    private static async Task UploadAsync(BackendApiClient client, Guid sessionId, List<TelemetryPoint> batch)
    {
        var result = await client.UploadTelemetryBatchAsync(sessionId, batch, CancellationToken.None);
        // Retryable failures are not printed.
        if (!result.Succeeded && !result.Retryable)
        {
            Console.Error.WriteLine(result.Error);
        }

        if (result.Succeeded || !result.Retryable)
        {
            batch.Clear();
        }
    }

    private static int Fail<T>(ApiResult<T> result)
    {
        Console.Error.WriteLine(result.Error);
        return 1;
    }
}
