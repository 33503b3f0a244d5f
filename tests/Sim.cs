/*
 * Shared fixtures for the client tests: Pump drives a client's SimConnect message loop until a
 * task finishes, LoadJet fills SimConnectHost with a running sim and its variables, and InstallSim
 * and InstallLVarModule lay out a temporary MSFS install on disk for the client to find.
 */
using Acars.SimClient.Clients;
using Microsoft.FlightSimulator.SimConnect;

// the stand-ins are static, like the simulator they stand for
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acars.SimClient.Tests;

internal static class Sim
{
    // the app pumps ReceiveSimConnectMessage from its window's message loop; a test pumps it until the task completes
    public static T Pump<T>(SimClientBase client, Task<T> task)
    {
        Pump(client, (Task)task);
        return task.Result;
    }

    public static void Pump(SimClientBase client, Task task)
    {
        // Ten seconds bound the wait; each round runs one message pass and sleeps a millisecond.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            client.ReceiveSimConnectMessage();
            Thread.Sleep(1);
        }

        // WaitAsync with a zero timeout throws TimeoutException if the task is still running at
        // the deadline, and otherwise rethrows the task's own exception unwrapped.
        task.WaitAsync(TimeSpan.Zero).GetAwaiter().GetResult();
    }

    // a running sim with a jet at JFK, in flight on 2026-12-10 12:00 UTC
    public static void LoadJet()
    {
        SimConnectHost.Reset();
        SimConnectHost.Running = true;
        foreach (var (name, value) in new Dictionary<string, double>
                 {
                     ["ZULU YEAR"] = 2026, ["ZULU DAY OF YEAR"] = 344, ["ZULU TIME"] = 43200,
                     ["PLANE LATITUDE"] = 40.64, ["PLANE LONGITUDE"] = -73.78, ["PLANE ALTITUDE"] = 3000,
                     ["INDICATED ALTITUDE"] = 3000, ["GROUND ALTITUDE"] = 13, ["PLANE PITCH DEGREES"] = 5,
                     ["PLANE BANK DEGREES"] = -10, ["PLANE HEADING DEGREES TRUE"] = 370,
                     ["PLANE HEADING DEGREES MAGNETIC"] = 23, ["MAGVAR"] = -13, ["GPS GROUND SPEED"] = 250,
                     ["AIRSPEED INDICATED"] = 240, ["VERTICAL SPEED"] = 1500, ["G FORCE"] = 1.2,
                     ["TOTAL WEIGHT"] = 150000, ["FUEL TOTAL QUANTITY WEIGHT"] = 30000, ["FLAPS HANDLE INDEX"] = 2,
                     ["IS GEAR RETRACTABLE"] = 1, ["SIMULATION RATE"] = 1, ["ENGINE TYPE:0"] = 1,
                     ["NUMBER OF ENGINES"] = 2, ["TURB ENG N2:1"] = 90, ["TURB ENG N2:2"] = 91,
                     ["PROP MAX RPM PERCENT:1"] = 50, ["TURB ENG CORRECTED FF:1"] = 5000, ["TURB ENG CORRECTED FF:2"] = 5100,
                     ["RECIP ENG FUEL FLOW:1"] = 20, ["TRANSPONDER CODE:1"] = 7700
                 })
        {
            SimConnectHost.Set(name, value);
        }

        // Text variables go through the string overload, which SimConnectHost.Text reads.
        SimConnectHost.Set("TITLE", "Airbus A320 Neo Asobo");
        SimConnectHost.Set("ATC MODEL", "A20N");
    }

    // an MSFS install whose UserCfg.opt, under the user's application-data folder, names a fresh packages folder
    public static string InstallSim(string simFolder)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // On Linux and macOS .NET takes the application-data folder from XDG_CONFIG_HOME, so
        // UserCfg.opt is looked for under this temporary root; the variable stays set for later
        // tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        var packages = Path.Combine(root, "Packages");
        Directory.CreateDirectory(Path.Combine(root, simFolder));
        // The packages folder named here is not created; WriteLocPak and InstallLVarModule create
        // folders under it.
        File.WriteAllText(Path.Combine(root, simFolder, "UserCfg.opt"), $"Version 58\nInstalledPackagesPath \"{packages}\"\n");
        return packages;
    }

    public static void InstallLVarModule(string packages, string version)
    {
        // The module check reads package_version from this manifest.
        var module = Directory.CreateDirectory(Path.Combine(packages, "Community", "fsuipc-lvar-module")).FullName;
        File.WriteAllText(Path.Combine(module, "manifest.json"), $"{{\"package_version\": \"{version}\"}}");
    }
}
