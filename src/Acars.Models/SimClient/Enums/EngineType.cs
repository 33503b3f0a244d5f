namespace Acars.Models.SimClient.Enums;

/// <summary>SimConnect's and FSUIPC's (0x0609) engine type numbering.</summary>
public enum EngineType
{
    Piston = 0,
    Jet = 1,
    None = 2,
    Helo = 3,
    Helicopter = Helo,
    Unspecified = 4,
    Turboprop = 5
}
