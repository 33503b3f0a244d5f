/*
 * Start-of-flight snapshot of the sim and aircraft: sim type, identity strings, engine and gear
 * setup, position, heading and flags; unlike AcarsDataRequest, its DateTime is a plain DateTime.
 */
using Acars.Models.SimClient.Enums;
using VMSL.Utilities.GeoUtils;

namespace Acars.Models.SimClient;

/// <summary>The aircraft and its state when the flight starts.</summary>
public class AcarsStartRequest
{
    public SimType SimType { get; set; }
    public DateTime DateTime { get; set; }
    public DateTimeOffset DateTimeSystem { get; set; }
    /// <summary>
    /// Empty rather than null until set; ConfigFile is the one identity field that may be null.
    /// </summary>
    public string Title { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string? ConfigFile { get; set; }
    public AircraftType AircraftType { get; set; }
    public EngineType EngineType { get; set; }
    public int EngineCount { get; set; }
    public Latitude Latitude { get; set; }
    public Longitude Longitude { get; set; }
    public double Heading { get; set; }
    public double HeadingMagnetic { get; set; }
    public bool OnGround { get; set; }
    public bool GearRetractable { get; set; }
    public bool ParkBrake { get; set; }
    public bool Paused { get; set; }
    public int FlapsCount { get; set; }
    public bool UnlimitedFuel { get; set; }

    /// <summary>
    /// A valid date comes back with Kind Utc, while an invalid one, such as all-zero fields, leaves
    /// default(DateTime), 0001-01-01 with Kind Unspecified.
    /// </summary>
    public void SetDateTime(int year, int month, int day, int hour, int minute, int second) =>
        DateTime = SimDate.From(year, month, day, hour, minute, second) ?? default;

    public void SetDateTimeElapsedDays(int year, int dayOfYear, int hour, int minute, int second) =>
        DateTime = SimDate.FromDayOfYear(year, dayOfYear, hour, minute, second) ?? default;
}
