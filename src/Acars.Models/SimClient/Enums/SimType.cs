/*
 * Simulators the clients tell apart; ToStringFast returns the member name.
 */
namespace Acars.Models.SimClient.Enums;

public enum SimType
{
    MSFS2020,
    MSFS2024,
    MSFSTK,
    MSFS,
    FSX,
    Prepar3D
}

public static class SimTypeExtensions
{
    public static string ToStringFast(this SimType value) => value.ToString();
}
