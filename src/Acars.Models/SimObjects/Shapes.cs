/*
 * Closed NetTopologySuite polygons from lat/lon corners, with X as longitude and Y as latitude.
 */
using NetTopologySuite.Geometries;
using VMSL.Utilities.GeoUtils;

namespace Acars.Models.SimObjects;

internal static class Shapes
{
    public static Polygon Polygon(IEnumerable<LatLonPoint> corners)
    {
        var coordinates = corners.Select(c => c.ToPoint().Coordinate).ToList();
        // A LinearRing must end on its first coordinate; an empty corner list throws here.
        coordinates.Add(coordinates[0]);
        return new Polygon(new LinearRing(coordinates.ToArray()));
    }
}
