/*
 * Describes one sim variable to watch: setting Address splits it into Name and Units, and an
 * observable Value raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Acars.Models.SimClient.Enums;

namespace Acars.SimClient.Windows.SimConnectClient;

public partial class SimVarRequest : ObservableObject
{
    public string Name { get; set; } = "";
    public string Units { get; set; } = "";
    private readonly string _address;

    public string Address
    {
        get => _address;
        init
        {
            _address = value;
            // The input is lowercased and every "a:" is removed, so "A:PLANE ALTITUDE, Feet" gives
            // Name "plane altitude" and Units "feet".
            var tokens = value.ToLowerInvariant().Replace("a:", "").Split(',').Select(s => s.Trim()).ToArray();

            // An address with no comma or more than one comma throws.
            if (tokens.Length != 2)
            {
                throw new ArgumentException($"Invalid simvar for {value}");
            }

            Name = tokens[0];
            Units = tokens[1];
        }
    }

    public AircraftFeature Feature { get; set; }
    public SimClientDefinition Definition;
    public SimClientRequest Request;
    /// <summary>
    /// The toolkit generates a public Value property from this field.
    /// </summary>
    [ObservableProperty] private double _value;
}
