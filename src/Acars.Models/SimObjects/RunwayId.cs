/*
 * Runway number plus designator; as a record, equality compares both values.
 */
using Acars.Models.SimObjects.Enums;

namespace Acars.Models.SimObjects;

public record RunwayId
{
    public byte Number { get; init; }
    public RunwayDesignator Designator { get; init; }
}
