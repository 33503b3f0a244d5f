/*
 * Holds a single notification group id, set explicitly to 1 rather than 0.
 */
namespace Acars.SimClient.Windows.SimConnectLegacy;

public enum NotificationGroups
{
    Group0 = 1
}
