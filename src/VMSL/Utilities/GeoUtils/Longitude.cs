namespace VMSL.Utilities.GeoUtils;

public readonly record struct Longitude
{
    /// <param name="degrees">Decimal degrees, east positive.</param>
    /// <param name="wrap">Bring a value past the antimeridian back into [-180, 180).</param>
    public Longitude(double degrees, bool wrap = false) => Degrees = wrap ? ((degrees + 180) % 360 + 360) % 360 - 180 : degrees;

    /// <summary>
    /// With wrap, 190 gives -170 and 180 gives -180.
    /// </summary>
    public double Degrees { get; }
}
