/*
 * Suffix after a runway number; None, the zero value, is the default.
 */
namespace Acars.Models.SimObjects.Enums;

public enum RunwayDesignator
{
    None,
    Left,
    Right,
    Center,
    Water,
    A,
    B,
    Last
}
