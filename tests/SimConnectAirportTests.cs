/*
 * Checks that SimConnectClient turns the facility airports seeded into SimConnectHost into
 * airports with paired runway ends, gates and bounds. The constructor loads the jet, adds JFK and
 * LaGuardia, then connects. Each test then reads results through Sim.Pump, and Dispose stops the
 * client.
 */
using Acars.Models.SimClient.Enums;
using Acars.Models.SimObjects;
using Acars.Models.SimObjects.Enums;
using Acars.SimClient.Windows.SimConnectClient;
using Microsoft.FlightSimulator.SimConnect;
using UnitsNet;
using VMSL.Utilities.GeoUtils;

namespace Acars.SimClient.Tests;

public class SimConnectAirportTests : IDisposable
{
    private readonly SimConnectClient _client = new(SimType.MSFS2020);

    public SimConnectAirportTests()
    {
        Sim.LoadJet();
        // JFK with runway 04L/22R (3000 m, its 04L threshold displaced 100 m) and gate A 12; LaGuardia with 04/22
        SimConnectHost.Airports.Add(new FacilityAirport("KJFK", "John F Kennedy Intl", 40.64, -73.78, 4,
            [new FacilityRunway(40.64, -73.78, 40, 3000, 45, 4, 1, 22, 2, new(100, 45, true), new(250, 45, false))],
            [new FacilityParking(5, 12, 0, 12, 180, 20, 100, -200)]));
        SimConnectHost.Airports.Add(new FacilityAirport("KLGA", "LaGuardia", 40.777, -73.873, 6,
            [new FacilityRunway(40.777, -73.873, 44, 2100, 45, 4, 0, 22, 0, new(0, 45, false), new(0, 45, false))], []));
        Assert.True(Sim.Pump(_client, _client.Connect()));
    }

    public void Dispose() => _client.Stop();

    [Fact]
    public void GetAirportData_ReadsRunwayEndsAndGatesOnce()
    {
        var airport = Sim.Pump(_client, _client.GetAirportData("kjfk"))!;

        Assert.Equal(("KJFK", "John F Kennedy Intl", new LatLonPoint(40.64, -73.78)), (airport.ICAO, airport.Name, airport.Location));
        // The single facility runway yields two Runway entries, one for each end.
        var (primary, secondary) = (airport.Runways[0], airport.Runways[1]);
        Assert.Equal(new RunwayId { Number = 4, Designator = RunwayDesignator.Left }, primary.RunwayID);
        Assert.Equal(new RunwayId { Number = 22, Designator = RunwayDesignator.Right }, secondary.RunwayID);
        // The far end's heading is the near end's plus 180: 40 + 180 = 220.
        Assert.Equal((40, 220), (primary.HeadingMagnetic, secondary.HeadingMagnetic));
        Assert.Equal((Length.FromMeters(3000), Length.FromMeters(45)), (primary.Length, primary.Width));
        // The runway centre sits on the airport reference, so each start lies half the 3000 m
        // length away, 1500 m.
        Assert.Equal(1500, primary.StartLocation.DistanceTo(airport.Location).Meters, 0);
        Assert.Equal(100, primary.ThresholdLocation.DistanceTo(primary.StartLocation).Meters, 3);
        // The far end's spec carries 250 m with a false flag, yet its offset is zero and its
        // threshold equals its start.
        Assert.Equal((Length.FromMeters(100), Length.Zero), (primary.ThresholdOffset, secondary.ThresholdOffset));
        Assert.Equal(secondary.StartLocation, secondary.ThresholdLocation);

        var gate = Assert.Single(airport.Gates);
        Assert.Equal(("Gate A 12", GateType.GateMedium, Length.FromMeters(20)), (gate.Name, gate.Type, gate.Radius));
        // The parking offsets of 100 and -200 m give √(100² + 200²) ≈ 223.6 m from the reference.
        Assert.Equal(Math.Sqrt(100 * 100 + 200 * 200), gate.Location.DistanceTo(airport.Location).Meters, 0);

        // Read through Result with no pump, so a second request for the same airport returns the
        // instance already built.
        Assert.Same(airport, _client.GetAirportData("KJFK").Result);
        Assert.Null(Sim.Pump(_client, _client.GetAirportData("EGLL")));
    }

    [Fact]
    public void FindClosestAirport_GivesTheAirportWhoseBoundsHoldThePosition()
    {
        // far airports ahead of JFK, so that the list comes in two packets and JFK in the second
        SimConnectHost.Airports.InsertRange(0, Enumerable.Range(1, 100).Select(i => new FacilityAirport($"S{i:000}", "", -40, i, 0, [], [])));
        // A point 1000 m out along the 040 runway heading lies inside the 04L bounds.
        var onRunway = new LatLonPoint(40.64, -73.78).OffsetByMetres(40, 1000);

        var airport = Sim.Pump(_client, _client.FindClosestAirport(onRunway))!;

        Assert.Equal("KJFK", airport.ICAO);
        Assert.Equal(1000, airport.Distance.Meters, 0);
        // This point lies near both airports but inside neither one's bounds, so no airport is
        // returned.
        Assert.Null(Sim.Pump(_client, _client.FindClosestAirport(new LatLonPoint(40.70, -73.83))));
    }

    [Fact]
    public void RunwayBounds_RunAlongTheTrueHeading()
    {
        // runway 10 at a variation of 13° west runs true east
        var runway = new Runway { HeadingMagnetic = 103, MagVar = -13, Length = Length.FromMeters(3000), Width = Length.FromMeters(45) };
        runway.SetLocation(40.64, -73.78);

        // The bounds are built from the start location, so SetLocation has to come first.
        runway.CreateBounds();

        // Had the bounds followed 103°, this point would lie about 2900 × sin 13° ≈ 650 m off the
        // centreline, far outside the 22.5 m half-width.
        Assert.True(runway.Bounds!.Contains(runway.StartLocation.OffsetByMetres(90, 2900).ToPoint()));
    }
}
