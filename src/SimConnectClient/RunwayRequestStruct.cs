/*
 * Packed record with two doubles, three floats, four ints and two nested 12-byte threshold
 * records, laid end to end for 68 bytes.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RunwayRequestStruct
{
    public double Latitude;
    public double Longitude;
    public float Heading;
    public float Length;
    public float Width;

    public int PrimaryNumber;
    public int PrimaryDesignator;
    public int SecondaryNumber;
    public int SecondaryDesignator;

    public ThresholdRequestStruct PrimaryThreshold;
    public ThresholdRequestStruct SecondaryThreshold;
}
