/*
 * Scan modes for MSFS scenery; Minimal is the only member.
 */
namespace VMSL.Scenery.Scenery;

public enum MsFsScanMode
{
    Minimal
}
