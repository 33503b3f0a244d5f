namespace VMSL.Utilities.GeoUtils;

public readonly record struct Latitude
{
    /// <param name="degrees">Decimal degrees, north positive.</param>
    /// <param name="clamp">Keep a value the sim gives past a pole within [-90, 90].</param>
    public Latitude(double degrees, bool clamp = false) => Degrees = clamp ? Math.Clamp(degrees, -90, 90) : degrees;

    /// <summary>
    /// Without clamp, a value outside [-90, 90] is kept as given.
    /// </summary>
    public double Degrees { get; }
}
