/*
 * Packed record filled in declared order, with each bool taking four bytes by default. Title and
 * AtcType are inline 256-character buffers, so each takes 256 bytes under the default ANSI
 * charset.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct StartupRequestStruct
{
    public uint Year;
    public uint DayOfYear;
    public uint Time;
    public double Latitude;
    public double Longitude;
    public double Altitude;
    public double Pitch;
    public double Bank;
    public double Heading;
    public bool OnGround;
    public bool GearRetractable;
    public bool ParkingBrake;
    public int EngineType;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Title;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string AtcType;
}
