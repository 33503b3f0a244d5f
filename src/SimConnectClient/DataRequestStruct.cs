/*
 * Flat record that the marshaller fills field by field, in declared order, from an unmanaged block
 * with no padding between fields. Each offset follows only from the order and sizes of the fields
 * before it. Adding, removing, resizing or reordering a field therefore shifts every later field,
 * and the layout must still match the one the data source writes.
 */
using System.Runtime.InteropServices;

namespace Acars.SimClient.Windows.SimConnectClient;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DataRequestStruct
{
    public uint Year;
    public uint DayOfYear;
    public uint Time;
    public double Latitude;
    public double Longitude;
    public double PlaneAltitude;
    public double GroundAltitude;
    public double Pitch;
    public double Bank;
    public double Heading;
    public double HeadingMagnetic;
    public double MagVar;
    public double GroundSpeed;
    public double IndicatedSpeed;
    public double VerticalSpeed;
    public double GForce;
    /// <summary>
    /// With no MarshalAs attribute, a bool marshals as a four-byte Win32 BOOL, not one byte, which
    /// affects every following offset.
    /// </summary>
    public bool UnlimitedFuel;
    public double TotalWeight;
    public double FuelQuantity;
    public bool ParkingBrake;
    public uint FlapsIndex;
    public bool OnGround;
    public double GearExtendedPct;
    public uint SimulationRate;
    public bool SlewActive;

    public int EngineType;
    public int EngineCount;
    public float TurbEng1N2;
    public float TurbEng2N2;
    public float TurbEng3N2;
    public float TurbEng4N2;
    public float PropEng1N2;
    public float PropEng2N2;
    public float PropEng3N2;
    public float PropEng4N2;
    public float TurbEng1FuelFlow;
    public float TurbEng2FuelFlow;
    public float TurbEng3FuelFlow;
    public float TurbEng4FuelFlow;
    public float PropEng1FuelFlow;
    public float PropEng2FuelFlow;
    public float PropEng3FuelFlow;
    public float PropEng4FuelFlow;
    public int TransponderCode;

    public bool SpoilersArmed;
    public float SpoilerPosition;
}
