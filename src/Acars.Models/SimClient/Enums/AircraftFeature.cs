/*
 * Aircraft lights a definition can report on or off; GetValues returns every member in value
 * order, here their declaration order.
 */
namespace Acars.Models.SimClient.Enums;

public enum AircraftFeature
{
    NavigationLights,
    BeaconLights,
    LandingLights,
    TaxiLights,
    StrobeLights,
    InstrumentLights,
    RecognitionLights,
    WingLights,
    LogoLights,
    CabinLights
}

public static class AircraftFeatureExtensions
{
    public static AircraftFeature[] GetValues() => Enum.GetValues<AircraftFeature>();
}
