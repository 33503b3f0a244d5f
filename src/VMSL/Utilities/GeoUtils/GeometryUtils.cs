namespace VMSL.Utilities.GeoUtils;

public static class GeometryUtils
{
    /// <summary>The heading in [0, 360).</summary>
    public static double NormalizeHeading(this double heading) => (heading % 360 + 360) % 360;
}
