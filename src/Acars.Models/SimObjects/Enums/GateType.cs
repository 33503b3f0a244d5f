/*
 * Kinds of parking spot for Gate.Type; None, the zero value, is the default.
 */
namespace Acars.Models.SimObjects.Enums;

public enum GateType
{
    None,
    RampRpGa,
    RampCargo,
    RampMil,
    GateSmall,
    GateMedium,
    GateLarge,
    RampGaSmall,
    RampGaMedium,
    RampGaLarge,
    Cargo,
    MeduimCargo,
    LargeCargo,
    RampGaExtraLarge,
    Hangar,
    Vehicles
}
