/*
 * Airport from scenery with its runways and gates. UpdateLocations sets Distance from the given
 * position. CreateBounds joins the runway and gate bounds into one convex hull, leaving out parts
 * whose bounds are null, so it belongs after those parts have built theirs.
 */
using NetTopologySuite.Geometries;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.Models.SimObjects;

public class Airport
{
    public string ICAO { get; set; } = "";
    public string Name { get; set; } = "";
    public Length Altitude { get; set; }
    public double MagVar { get; set; }
    public bool IsFilled { get; set; }
    public List<Runway> Runways { get; set; } = new();
    public List<Gate> Gates { get; set; } = new();
    /// <summary>
    /// This is (0, 0) until SetLocation runs, so a Distance taken before then is measured to that
    /// point.
    /// </summary>
    public LatLonPoint Location { get; set; }

    /// <summary>Great-circle distance from the position last given to UpdateLocations.</summary>
    public Length Distance { get; set; }

    public Geometry? Bounds { get; private set; }

    public void SetLocation(double latitude, double longitude) => Location = new LatLonPoint(latitude, longitude);

    public void UpdateLocations(LatLonPoint position, double heading, double altitude, bool onGround) =>
        Distance = position.DistanceTo(Location);

    // the hull of the runways and gates
    public void CreateBounds() =>
        Bounds = new GeometryCollection(Runways.Select(r => r.Bounds).Concat(Gates.Select(g => g.Bounds)).OfType<Geometry>().ToArray())
            .ConvexHull();
}
