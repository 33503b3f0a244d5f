// Host side of the FSUIPC stand-in: a test or the example starts or stops the simulated FSUIPC and sets the sim's L-vars.
// Offsets are set as FSUIPC writes them: an Offset whose Value is set before FSUIPCConnection.Process.
namespace FSUIPC;

public static class FsuipcHost
{
    // a started FSUIPC, on the given sim, holds a fresh, empty offset memory
    public static void Start(FlightSim sim)
    {
        Array.Clear(FSUIPCConnection.Memory);
        FSUIPCConnection.Sim = sim;
        FSUIPCConnection.Running = true;
    }

    public static void Stop()
    {
        FSUIPCConnection.Running = false;
        FSUIPCConnection.IsOpen = false;
    }

    public static void SetLVar(string name, double value) => MSFSVariableServices.SetLVar(name, value);
}
