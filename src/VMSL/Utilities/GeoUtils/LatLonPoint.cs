/*
 * Value-type point in degrees with spherical-earth math at a mean radius of 6371008.8 m.
 * OffsetByMetres and OffsetBy give the destination along a true heading, and DistanceTo gives the
 * haversine distance.
 */
using NetTopologySuite.Geometries;
using UnitsNet;

namespace VMSL.Utilities.GeoUtils;

public readonly record struct LatLonPoint(double Latitude, double Longitude)
{
    private const double EarthRadiusMetres = 6371008.8;

    /// <summary>The great-circle destination from this point along the heading (degrees true).</summary>
    public LatLonPoint OffsetByMetres(double heading, double metres)
    {
        // Angular distance in radians; 1000 m is about 0.000157.
        var distance = metres / EarthRadiusMetres;
        var bearing = double.DegreesToRadians(heading);
        var latitude = double.DegreesToRadians(Latitude);
        // Asin keeps the latitude within ±90° and Atan2 keeps the longitude change within ±180°,
        // so the latitude needs no further adjustment.
        var destinationLatitude = Math.Asin(Math.Sin(latitude) * Math.Cos(distance) +
                                            Math.Cos(latitude) * Math.Sin(distance) * Math.Cos(bearing));
        var longitudeChange = Math.Atan2(Math.Sin(bearing) * Math.Sin(distance) * Math.Cos(latitude),
            Math.Cos(distance) - Math.Sin(latitude) * Math.Sin(destinationLatitude));
        return new LatLonPoint(double.RadiansToDegrees(destinationLatitude),
            new Longitude(Longitude + double.RadiansToDegrees(longitudeChange), true).Degrees);
    }

    public LatLonPoint OffsetBy(double heading, Length distance) => OffsetByMetres(heading, distance.Meters);

    /// <summary>The great-circle (haversine) distance to the other point.</summary>
    public Length DistanceTo(LatLonPoint other)
    {
        var latitudeChange = double.DegreesToRadians(other.Latitude - Latitude);
        var longitudeChange = double.DegreesToRadians(other.Longitude - Longitude);
        var a = Math.Pow(Math.Sin(latitudeChange / 2), 2) + Math.Cos(double.DegreesToRadians(Latitude)) *
            Math.Cos(double.DegreesToRadians(other.Latitude)) * Math.Pow(Math.Sin(longitudeChange / 2), 2);
        // Example: (0, 0) to (0, 1) gives a = sin²(0.5°) ≈ 7.6e-5 and about 111,195 m, one degree
        // along the equator.
        return Length.FromMeters(2 * EarthRadiusMetres * Math.Asin(Math.Sqrt(a)));
    }

    /// <summary>
    /// NetTopologySuite points take X then Y, so longitude comes first.
    /// </summary>
    public Point ToPoint() => new(Longitude, Latitude);
}
