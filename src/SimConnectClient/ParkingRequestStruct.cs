/*
 * Packed record of eight 4-byte fields, 32 bytes in all with no padding, read in declared order.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ParkingRequestStruct
{
    public int Type;
    public int Name;
    public int Suffix;
    public uint Number;
    public float Heading;
    public float Radius;
    public float BiasX;
    public float BiasZ;
}
