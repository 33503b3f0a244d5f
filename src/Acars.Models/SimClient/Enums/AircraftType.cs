/*
 * Aircraft categories; Helo and Helicopter are aliases sharing RotaryWing's value.
 */
namespace Acars.Models.SimClient.Enums;

public enum AircraftType
{
    FixedWing,
    RotaryWing,
    Helo = RotaryWing,
    Helicopter = RotaryWing,
    Other,
    Unknown
}
