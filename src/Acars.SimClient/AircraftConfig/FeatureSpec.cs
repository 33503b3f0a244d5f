using Acars.Models.SimClient.Enums;
using Acars.SimClient.Enums;

namespace Acars.SimClient.AircraftConfig;

/// <summary>
/// One feature of an aircraft: the address it is read from ("A:NAME, units" simvar, "0x...." FSUIPC offset, else an
/// L-var name), how that address is read, and the rule that turns the address's value into on/off.
/// </summary>
public class FeatureSpec
{
    public AircraftFeature Feature { get; init; }
    public string Address { get; init; } = "";
    public FeatureType Type { get; init; }

    /// <summary>The length in bytes of an array address (IntArray, FloatArray).</summary>
    public int Length { get; init; }
    public Func<object, bool> Rule { get; init; } = value => Convert.ToDouble(value) != 0;

    /// <summary>
    /// The address is parsed as hex, and a "0x" prefix is accepted: "0x66C0" gives 26304. An L-var
    /// name throws FormatException.
    /// </summary>
    public static long GetAddressAsInt(string address) => Convert.ToInt64(address, 16);
}
