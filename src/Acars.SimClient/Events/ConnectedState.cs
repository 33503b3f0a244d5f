/*
 * Connection states a client reports through ConnectionStateEventArgs.
 */
namespace Acars.SimClient.Events;

public enum ConnectedState
{
    Connected,
    Disconnected,
    Closed
}
