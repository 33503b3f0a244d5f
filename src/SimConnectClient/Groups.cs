/*
 * Group ids, where Group1 is implicitly 0 and IdPriorityStandard has an explicit value.
 */
namespace Acars.SimClient.Windows.SimConnectClient;

public enum Groups
{
    Group1,
    IdPriorityStandard = 1900000000
}
