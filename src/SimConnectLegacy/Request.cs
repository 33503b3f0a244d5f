/*
 * Request ids, where _ holds 0, making Startup 1 and FlightDataCallback 3.
 */
namespace Acars.SimClient.Windows.SimConnectLegacy;

public enum Request
{
    _,
    Startup,
    FlightDataStartup,
    FlightDataCallback
}
