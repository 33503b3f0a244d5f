namespace Acars.Models.SimClient.Enums;

/// <summary>The events the clients subscribe to or send; the value is the SimConnect event id, the name its system event name.</summary>
public enum SimEvent
{
    None,
    Crashed,
    CrashReset,
    SimStart,
    Sim,
    Pause,
    Paused,
    Unpaused,
    View,
    GearToggle
}

public static class SimEventExtensions
{
    public static string ToStringFast(this SimEvent value) => value.ToString();
}
