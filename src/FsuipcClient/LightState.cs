/*
 * Bit flags with one bit per member, combined with OR; for example, Nav | Beacon equals 3.
 */
using System;

namespace Acars.SimClient.Windows.FsuipcClient;

[Flags]
public enum LightState : short
{
    None = 0,
    Nav = (1 << 0),
    Beacon = (1 << 1),
    Landing = (1 << 2),
    Taxi = (1 << 3),
    Strobes = (1 << 4),
    Instr = (1 << 5),
    Recog = (1 << 6),
    Wing = (1 << 7),
    Logo = (1 << 8),
    Cabin = (1 << 9),
}
