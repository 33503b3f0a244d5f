/*
 * Gathers the en-US texts of every en-US.locPak file found anywhere below the packages folder into
 * one key-to-text table wrapped in LocalizedStrings, skipping files that lie under an excluded
 * folder.
 */
using System.Text.Json;
using Acars.Models.SimClient.Enums;
using VMSL.Scenery.Scenery;
using VMSL.Scenery.Scenery.BglReader;

namespace VMSL.Scenery.Sources;

public class MsFs2020SceneryReader(SimType simType) : MsFsSceneryReader(simType)
{
    /// <summary>Folders (absolute, or within the packages folder) whose packages are not read.</summary>
    public string[] ExcludedPaths { get; set; } = [];

    public MsFsScanMode ScanMode { get; set; }

    /// <summary>The en-US texts of the packages' en-US.locPak files.</summary>
    public LocalizedStrings LoadLocalizedStrings()
    {
        var packages = PackagesPath.ToString();
        // Each excluded path is resolved against the packages folder and given exactly one
        // trailing separator. Excluding Community therefore skips Community\x but not
        // CommunityExtra\x.
        var excluded = ExcludedPaths.Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p, packages)) + Path.DirectorySeparatorChar).ToList();
        var strings = new Dictionary<string, string>();

        foreach (var file in Directory.EnumerateFiles(packages, "en-US.locPak", SearchOption.AllDirectories))
        {
            if (excluded.Any(p => file.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;

            using var json = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var text in json.RootElement.GetProperty("LocalisationPackage").GetProperty("Strings").EnumerateObject())
            {
                // A key found in several files keeps the text of the last file enumerated, and a
                // null text becomes empty.
                strings[text.Name] = text.Value.GetString() ?? "";
            }
        }

        return new LocalizedStrings(strings);
    }
}
