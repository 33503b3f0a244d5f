/*
 * Definition ids, where the placeholder _ takes 0 so Startup is 1.
 */
namespace Acars.SimClient.Windows.SimConnectLegacy;

public enum Definition
{
    _,
    Startup,
    FlightData
}
