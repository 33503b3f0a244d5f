/*
 * Checks that AircraftConfiguration keeps only the definition matching the sim type, title and
 * ICAO given to Configure, and that RunAllEvaluations judges each rule on the last value set for
 * its address.
 */
using Acars.Models.SimClient.Enums;
using Acars.SimClient.AircraftConfig;

namespace Acars.SimClient.Tests;

public class AircraftConfigurationTests
{
    private readonly AircraftConfiguration _config = new([
        new AircraftDefinition
        {
            SimType = AircraftConfigSimType.Fsuipc, Title = "737",
            Features = [new FeatureSpec { Feature = AircraftFeature.LogoLights, Address = "0x0D0C" }]
        },
        new AircraftDefinition
        {
            SimType = AircraftConfigSimType.MsfsSimConnect, Title = "737", Icao = "B738",
            Features =
            [
                new FeatureSpec { Feature = AircraftFeature.BeaconLights, Address = "LIGHTING_BEACON" },
                new FeatureSpec { Feature = AircraftFeature.StrobeLights, Address = "LIGHTING_STROBE", Rule = v => (double)v == 2 }
            ]
        }
    ]);

    [Fact]
    public void Configure_SelectsTheDefinitionOfThatSimTypeAndAircraft()
    {
        // The definition titled 737 is chosen for the title PMDG 737-800.
        _config.Configure(AircraftConfigSimType.MsfsSimConnect, "PMDG 737-800", "B738", null);
        Assert.Equal(["LIGHTING_BEACON", "LIGHTING_STROBE"], _config.GetAllAddresses().Keys);

        // Another ICAO, or the MSFS2020 sim type that no definition has, selects nothing.
        _config.Configure(AircraftConfigSimType.MsfsSimConnect, "PMDG 737-800", "B737", null);
        Assert.Empty(_config.GetAllAddresses());
        _config.Configure(AircraftConfigSimType.MSFS2020, "PMDG 737-800", "B738", null);
        Assert.Empty(_config.GetAllAddresses());
    }

    [Fact]
    public void RunAllEvaluations_AppliesEachRuleToTheLatestValue()
    {
        _config.Configure(AircraftConfigSimType.MsfsSimConnect, "PMDG 737-800", "B738", null);
        // The strobe rule holds only for 2, so it is true only if the second value replaced the
        // first.
        _config.SetValueForAddress("LIGHTING_STROBE", 1d);
        _config.SetValueForAddress("LIGHTING_STROBE", 2d);

        _config.RunAllEvaluations();

        Assert.Equal((true, true), _config.IsEnabledAndValue(AircraftFeature.StrobeLights));
        // Beacon, never given a value, and logo lights, from the FSUIPC definition that was not
        // chosen, both report (false, false).
        Assert.Equal((false, false), _config.IsEnabledAndValue(AircraftFeature.BeaconLights));
        Assert.Equal((false, false), _config.IsEnabledAndValue(AircraftFeature.LogoLights));
    }
}
