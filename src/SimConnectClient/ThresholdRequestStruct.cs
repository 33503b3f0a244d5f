/*
 * Packed 12-byte record made of two floats followed by Enabled as a 4-byte int.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ThresholdRequestStruct
{
    public float Length;
    public float Width;
    public int Enabled;
}
