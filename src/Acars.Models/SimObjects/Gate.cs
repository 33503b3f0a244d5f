/*
 * Parking spot at an airport. Once Location and Radius are set, CreateBounds approximates the
 * circle of Radius around Location with 36 corners, one every 10 degrees true, through OffsetBy
 * and Shapes.Polygon.
 */
using Acars.Models.SimObjects.Enums;
using NetTopologySuite.Geometries;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.Models.SimObjects;

public class Gate
{
    public string ICAO { get; set; } = "";
    public string Name { get; set; } = "";
    public GateType Type { get; set; }
    public double HeadingTrue { get; set; }
    public Length Radius { get; set; }
    public LatLonPoint Location { get; set; }
    /// <summary>
    /// Null until CreateBounds runs; it is not rebuilt when Location or Radius change.
    /// </summary>
    public Geometry? Bounds { get; private set; }

    public void SetLocation(double latitude, double longitude) => Location = new LatLonPoint(latitude, longitude);

    // the circle of Radius around the gate, as a polygon of 36 sides
    public void CreateBounds() => Bounds = Shapes.Polygon(Enumerable.Range(0, 36).Select(i => Location.OffsetBy(i * 10, Radius)));
}
