/*
 * Holds the app's aircraft definitions and evaluates the feature rules of the loaded aircraft.
 * Configure picks the definition, groups its features by address and clears values and results
 * left from before. A client then reads the addresses through GetAllAddresses, stores each value
 * read through SetValueForAddress and calls RunAllEvaluations. After that, IsEnabledAndValue
 * answers for each feature.
 */
using System.Collections.Concurrent;
using Acars.Models.SimClient.Enums;

namespace Acars.SimClient.AircraftConfig;

/// <summary>The aircraft definitions the app knows; configured for the loaded aircraft, it turns the values read from the sim into features.</summary>
public class AircraftConfiguration(IEnumerable<AircraftDefinition> definitions)
{
    private readonly List<AircraftDefinition> _definitions = definitions.ToList();
    private readonly ConcurrentDictionary<string, object?> _values = new();
    private readonly ConcurrentDictionary<AircraftFeature, bool> _results = new();
    private Dictionary<string, List<FeatureSpec>> _addresses = new();

    public void Configure(AircraftConfigSimType simType, string? title, string? icao, string? configFile)
    {
        // The first matching definition wins, so an entry with no Title or Icao listed earlier
        // hides more specific ones after it.
        var definition = _definitions.FirstOrDefault(d => d.Matches(simType, title, icao));
        _addresses = definition?.Features.GroupBy(f => f.Address).ToDictionary(g => g.Key, g => g.ToList()) ?? new();
        _values.Clear();
        _results.Clear();
    }

    public Dictionary<string, List<FeatureSpec>> GetAllAddresses() => _addresses;

    public void SetValueForAddress(string address, object? value) => _values[address] = value;

    public void RunAllEvaluations()
    {
        foreach (var (address, features) in _addresses)
        {
            // An address not yet read, or read as null, is skipped, so its features keep any
            // result from an earlier run since Configure.
            if (!_values.TryGetValue(address, out var value) || value == null) continue;

            foreach (var feature in features) _results[feature.Feature] = feature.Rule(value);
        }
    }

    /// <summary>
    /// enabled is false when no rule for the feature has produced a result since Configure.
    /// </summary>
    public (bool enabled, bool value) IsEnabledAndValue(AircraftFeature feature) =>
        _results.TryGetValue(feature, out var value) ? (true, value) : (false, false);
}
