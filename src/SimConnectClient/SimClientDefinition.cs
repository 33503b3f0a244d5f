/*
 * Definition ids, where the hidden Dummy member takes 0 so real entries start at 1.
 */
using System.ComponentModel;

namespace Acars.SimClient.Windows.SimConnectClient;

public enum SimClientDefinition
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    Dummy,
    Startup,
    FlightData,
    FacilityDetails
}
