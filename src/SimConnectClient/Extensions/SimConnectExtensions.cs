/*
 * Registers a sim variable on a SimConnect data definition, with the epsilon fixed at zero and the
 * datum id left unused.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace Acars.SimClient.Windows.SimConnectClient.Extensions;

public static class SimConnectExtensions
{
    public static void AddDefinition(this SimConnect simConnect, SimClientDefinition def, string name, string unit, SIMCONNECT_DATATYPE stype)
        => simConnect.AddToDataDefinition(def, name, unit, stype, 0.0f, SimConnect.SIMCONNECT_UNUSED);
}
