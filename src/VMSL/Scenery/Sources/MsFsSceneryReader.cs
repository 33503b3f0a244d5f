/*
 * Finds MSFS folders from the sim's UserCfg.opt; LVarModulePath lies under Community in the
 * packages folder.
 */
using Acars.Models.SimClient.Enums;
using Nuke.Common.IO;

namespace VMSL.Scenery.Sources;

/// <summary>Reads an MSFS installation: its packages folder comes from the sim's UserCfg.opt.</summary>
public abstract class MsFsSceneryReader(SimType simType)
{
    public AbsolutePath LVarModulePath => PackagesPath / "Community" / "fsuipc-lvar-module";

    protected AbsolutePath PackagesPath
    {
        get
        {
            // Only MSFS2024 uses the 2024 folder; every other SimType reads the 2020 one.
            var simFolder = simType == SimType.MSFS2024 ? "Microsoft Flight Simulator 2024" : "Microsoft Flight Simulator";
            var userCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), simFolder, "UserCfg.opt");
            // The file is read on every access. This throws if the file is missing or no line
            // starts with InstalledPackagesPath, and the path is the text between the first two
            // double quotes.
            var line = File.ReadLines(userCfg).First(l => l.TrimStart().StartsWith("InstalledPackagesPath"));
            return AbsolutePath.Create(line.Split('"')[1]);
        }
    }
}
