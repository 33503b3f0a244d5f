/*
 * Describes one runway end and builds its footprint. CreateBounds takes the true heading
 * (HeadingMagnetic + MagVar) and Length to find the far end point, then offsets both ends sideways
 * by half the Width to make the four corners of Bounds. Bounds stays null until CreateBounds runs
 * and is not refreshed when the other properties change, so it must be called after they are all
 * set.
 */
using NetTopologySuite.Geometries;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.Models.SimObjects;

/// <summary>One end of a runway, starting at StartLocation and running along HeadingMagnetic (true: HeadingMagnetic + MagVar, east positive).</summary>
public class Runway
{
    public RunwayId RunwayID { get; set; } = new();
    public string ICAO { get; set; } = "";
    public double MagVar { get; set; }
    public double HeadingMagnetic { get; set; }
    public Length Length { get; set; }
    public Length Width { get; set; }
    public LatLonPoint StartLocation { get; set; }
    public LatLonPoint ThresholdLocation { get; set; }
    public Length ThresholdOffset { get; set; }
    public Geometry? Bounds { get; private set; }

    public void SetLocation(double latitude, double longitude) => StartLocation = new LatLonPoint(latitude, longitude);

    public void CreateBounds()
    {
        var heading = HeadingMagnetic + MagVar;
        var end = StartLocation.OffsetBy(heading, Length);
        var halfWidth = Width.Meters / 2;
        // The corners go start-left, end-left, end-right, start-right, so the ring runs around the
        // edge. A runway 45 m wide puts each edge 22.5 m from the centreline.
        Bounds = Shapes.Polygon([
            StartLocation.OffsetByMetres(heading - 90, halfWidth),
            end.OffsetByMetres(heading - 90, halfWidth),
            end.OffsetByMetres(heading + 90, halfWidth),
            StartLocation.OffsetByMetres(heading + 90, halfWidth)
        ]);
    }
}
