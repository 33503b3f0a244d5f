/*
 * Sim kinds an AircraftDefinition is keyed on; Matches compares them exactly.
 */
namespace Acars.Models.SimClient.Enums;

public enum AircraftConfigSimType
{
    MSFS2020,
    MsfsSimConnect,
    Fsuipc
}
