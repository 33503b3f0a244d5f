/*
 * Shortens SimConnect data-definition registration so callers pass only the definition, variable
 * name, unit and data type.
 */
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using VMSL.Scenery;

namespace Acars.SimClient.Windows.SimConnectLegacy.Extensions;

public static class SimConnectExtensions
{
    public static void AddDefinition(this SimConnect simConnect, Definition def, string name, string unit,
        SIMCONNECT_DATATYPE stype)
    {
        // Epsilon 0 and an unused datum ID are fixed for every registration.
        simConnect.AddToDataDefinition(def, name, unit, stype, 0f, SimConnect.SIMCONNECT_UNUSED);
    }
}
