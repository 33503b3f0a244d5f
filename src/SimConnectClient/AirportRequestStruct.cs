/*
 * Packed record for marshalling: inline 8- and 64-character text buffers for ICAO and Name, then
 * three doubles, with no padding between fields.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AirportRequestStruct
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
    public string ICAO;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Name;

    public double Latitude;
    public double Longitude;
    public double Altitude;
}
