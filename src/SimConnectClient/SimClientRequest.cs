/*
 * Request ids, where the hidden Dummy member takes 0, so Startup is 1 and FacilityDetails is 6.
 */
using System.ComponentModel;

namespace Acars.SimClient.Windows.SimConnectClient;

public enum SimClientRequest
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    Dummy,
    Startup,
    FlightDataStartup,
    FlightDataCallback,
    AirportsInRange,
    AirportsOutOfRange,
    FacilityDetails
}
