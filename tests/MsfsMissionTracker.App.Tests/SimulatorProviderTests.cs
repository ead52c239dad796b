/*
 * Tests the simulator providers. The selectable provider, set to "MSFS 2024", reads a CSV feed
 * named by the SIMCONNECT_FEED variable once a window message is configured and pumped. An unknown
 * provider name falls back to Mock. SimConnectSdkProbe is checked for the order in which it tries
 * candidate paths. The mock provider must fly a leg from stand to stand. FrankfurtLeg and
 * FlyMockAsync are also used by FlightTrackerTests.
 */
using MsfsMissionTracker.App.Application.FlightTracking;
using MsfsMissionTracker.App.Domain.Entities;
using MsfsMissionTracker.App.Infrastructure.SimConnect;

namespace MsfsMissionTracker.App.Tests;

public sealed class SimulatorProviderTests
{
    internal static readonly MissionLeg FrankfurtLeg = new(Guid.NewGuid(), Guid.NewGuid(), 1,
        new Airport("EDDF", "Frankfurt", 50.0333, 8.5706, 364), new Airport("EDFE", "Egelsbach", 49.9608, 8.6436, 384), 5.2, "Current");

    [Fact]
    public async Task Msfs_2024_reads_the_simconnect_feed_through_the_selectable_provider()
    {
        var feed = Path.GetTempFileName();
        // The header names the columns, and each data row becomes one point; the second row has an
        // empty title and a simulation rate of 0, but the assertion below expects "Cessna 172" and
        // 1.0 on both points.
        File.WriteAllLines(feed, [
            "PLANE LATITUDE,PLANE LONGITUDE,PLANE ALTITUDE,GROUND VELOCITY,AIRSPEED INDICATED,VERTICAL SPEED,PLANE HEADING DEGREES TRUE,SIM ON GROUND,BRAKE PARKING INDICATOR,GENERAL ENG COMBUSTION:1,GENERAL ENG COMBUSTION:2,SIMULATION RATE,SIM PAUSED,IS SLEW ACTIVE,FUEL TOTAL QUANTITY,TITLE,CATEGORY",
            "50.0333,8.5706,364,0,0,0,90,1,1,1,0,1,0,0,40,Cessna 172,Airplane",
            "50.0340,8.5710,900,110,105,700,90,0,0,1,0,0,0,0,39.5,,Airplane"]);
        // The variable is process-wide and points the MSFS 2024 path at this file instead of a
        // live simulator.
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", feed);
        var provider = new SelectableFlightSimulatorProvider { SelectedProvider = "MSFS 2024" };
        // Bounds the whole test at 20 s if no points arrive.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Connecting before ConfigureWindow must throw, so the window has to be configured first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ConnectAsync(timeout.Token));
        provider.ConfigureWindow(1, 0x0402);
        await provider.ConnectAsync(timeout.Token);
        // A second connect on an already connected provider must not throw.
        await provider.ConnectAsync(timeout.Token);
        // Calls ProcessWindowMessage with the configured message id right away and then every 100
        // ms while points are read.
        using var pump = new Timer(_ => provider.ProcessWindowMessage(0x0402), null, 0, 100);
        var points = new List<TelemetryPoint>();
        await foreach (var point in provider.ReadTelemetryAsync(FrankfurtLeg, timeout.Token))
        {
            points.Add(point);
            // The loop stops after two points, one per data row, because the stream does not end
            // on its own.
            if (points.Count == 2)
            {
                break;
            }
        }

        Assert.Equal([364.0, 900.0], points.Select(p => p.AltitudeFt));
        Assert.Equal([true, false], points.Select(p => p.OnGround));
        Assert.All(points, p => Assert.Equal(("MSFS 2024", "Cessna 172", 1.0), (p.Simulator, p.AircraftTitle, p.SimRate)));
    }

    [Fact]
    public void An_unknown_provider_name_falls_back_to_mock()
    {
        Assert.Equal("Mock", new SelectableFlightSimulatorProvider { SelectedProvider = "X-Plane" }.Name);
    }

    [Fact]
    public void Sdk_probe_tries_the_callers_candidates_first_and_skips_missing_ones()
    {
        var candidate = Path.GetTempFileName();

        // The first candidate does not exist and the second is a real temp file, so the probe must
        // skip the first and return the second.
        var found = new SimConnectSdkProbe([Path.Combine(Path.GetTempPath(), "missing", "SimConnect.dll"), candidate]).FindSdkAssembly();

        Assert.Equal(candidate, found);
        // With no candidates given, the probe returns the SimConnect assembly path under the app's
        // base directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Microsoft.FlightSimulator.SimConnect.dll"), new SimConnectSdkProbe().FindSdkAssembly());
    }

    [Fact]
    public async Task Mock_flies_the_leg_from_the_departure_stand_to_a_stop_at_the_arrival()
    {
        var points = await FlyMockAsync(FrankfurtLeg);

        // The first point must be stationary on the ground at the departure latitude, and the last
        // point stopped with the parking brake set at the arrival latitude.
        Assert.True(points[0].OnGround && points[0].Latitude == 50.0333 && points[0].GroundSpeedKt == 0);
        Assert.Contains(points, p => !p.OnGround && p.AltitudeFt > 3000);
        Assert.True(points[^1].OnGround && points[^1].ParkingBrake && points[^1].GroundSpeedKt == 0 && points[^1].Latitude == 49.9608);
    }

    /// <summary>
    /// Reads the mock stream to its end with no cancellation, so the mock must finish by itself;
    /// FlightTrackerTests edit the returned list in place.
    /// </summary>
    internal static async Task<List<TelemetryPoint>> FlyMockAsync(MissionLeg leg)
    {
        var points = new List<TelemetryPoint>();
        await foreach (var point in new MockFlightSimulatorProvider().ReadTelemetryAsync(leg, CancellationToken.None))
        {
            points.Add(point);
        }

        return points;
    }
}
