/*
 * Computes great-circle distances in nautical miles for the tracker, the mock provider and the leg
 * mapping.
 */
namespace MsfsMissionTracker.App.Application.FlightTracking;

public static class GeoMath
{
    private const double EarthRadiusNm = 3440.065;

    /// <summary>
    /// Great-circle distance by the haversine formula; coordinates in degrees.
    /// </summary>
    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = ToRadians(lat2 - lat1);
        var dLon = ToRadians(lon2 - lon1);
        var a = Math.Pow(Math.Sin(dLat / 2), 2) +
            Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Min keeps rounding from handing Asin a value above 1; one degree of latitude comes out
        // at about 60.04 nm.
        return 2 * EarthRadiusNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
