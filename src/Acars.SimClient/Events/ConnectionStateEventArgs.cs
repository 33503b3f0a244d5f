/*
 * Event payload: the new ConnectedState and whether a reconnect should be tried.
 */
namespace Acars.SimClient.Events;

public class ConnectionStateEventArgs : EventArgs
{
    public ConnectedState State { get; init; }
    public bool ShouldTryReconnect { get; init; }
}
