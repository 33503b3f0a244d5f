/*
 * Mutable telemetry sample holding sim flags, position and attitude, UnitsNet quantities for
 * altitudes, speeds and weights, per-engine arrays, the transponder code and a map of feature
 * states. The two setters fill DateTime from the sim's calendar fields through SimDate. When those
 * fields do not form a valid date, DateTime falls back to default(DateTimeOffset).
 */
using Acars.Models.SimClient.Enums;
using UnitsNet;

namespace Acars.Models.SimClient;

/// <summary>One telemetry sample of the aircraft.</summary>
public class AcarsDataRequest
{
    public bool IsFilled { get; set; }
    public DateTimeOffset DateTime { get; set; }
    public DateTimeOffset DateTimeSystem { get; set; }
    public bool Paused { get; set; }
    public bool Replay { get; set; }
    public bool SlewActive { get; set; }
    public double SimRate { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Pitch { get; set; }
    public double Bank { get; set; }
    public double Heading { get; set; }
    public double HeadingMagnetic { get; set; }
    public double MagVar { get; set; }
    public Length PlaneAltitude { get; set; }
    public Length GroundAltitude { get; set; }
    public Speed GroundSpeed { get; set; }
    public Speed SimGroundSpeed { get; set; }
    public Speed IndicatedAirspeed { get; set; }
    public Speed VerticalSpeed { get; set; }
    public Speed VerticalSpeedTouchdown { get; set; }
    public double GForce { get; set; }
    public double GForceTouchDown { get; set; }
    public bool UnlimitedFuel { get; set; }
    public Mass TotalWeight { get; set; }
    public Mass ZeroFuelWeight { get; set; }
    public Mass FuelQuantity { get; set; }
    public bool ParkBrake { get; set; }
    public int Flaps { get; set; }
    public bool GearUp { get; set; }
    public bool OnGround { get; set; }
    public EngineType EngineType { get; set; }
    public int EngineCount { get; set; }
    /// <summary>
    /// Start empty rather than null, so a reader can iterate a sample that was never filled;
    /// nothing here ties their length to EngineCount.
    /// </summary>
    public float[] EngineN2Percent { get; set; } = [];
    public MassFlow[] EngineFuelFlow { get; set; } = [];
    public uint TransponderCode { get; set; }
    public Dictionary<AircraftFeature, bool> Features { get; set; } = new();

    /// <summary>
    /// Example: (2024, 2, 30, 12, 0, 0) is no valid date, so SimDate gives null and DateTime
    /// becomes default, year 1 at zero offset.
    /// </summary>
    public void SetDateTime(int year, int month, int day, int hour, int minute, int second) =>
        DateTime = SimDate.From(year, month, day, hour, minute, second) ?? default(DateTimeOffset);

    /// <summary>
    /// dayOfYear counts from 1: (2024, 60, 12, 0, 0) is 1 January 12:00 plus 59 days, which is 29
    /// February 2024 12:00 UTC; dayOfYear 0 gives default.
    /// </summary>
    public void SetDateTimeElapsedDays(int year, int dayOfYear, int hour, int minute, int second) =>
        DateTime = SimDate.FromDayOfYear(year, dayOfYear, hour, minute, second) ?? default(DateTimeOffset);
}
