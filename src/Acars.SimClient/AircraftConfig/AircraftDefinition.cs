using Acars.Models.SimClient.Enums;

namespace Acars.SimClient.AircraftConfig;

/// <summary>The features of the aircraft of one sim type whose title holds Title and whose ICAO type is Icao (either may be left out).</summary>
public class AircraftDefinition
{
    public AircraftConfigSimType SimType { get; init; }
    public string? Title { get; init; }
    public string? Icao { get; init; }
    public List<FeatureSpec> Features { get; init; } = new();

    public bool Matches(AircraftConfigSimType simType, string? title, string? icao) =>
        simType == SimType
        && (Title == null || title?.Contains(Title, StringComparison.OrdinalIgnoreCase) == true)
        && (Icao == null || string.Equals(icao, Icao, StringComparison.OrdinalIgnoreCase));
}
