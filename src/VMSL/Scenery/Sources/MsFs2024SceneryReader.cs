/*
 * Concrete reader that adds nothing; SimType alone picks the folder used.
 */
using Acars.Models.SimClient.Enums;

namespace VMSL.Scenery.Sources;

public class MsFs2024SceneryReader(SimType simType) : MsFsSceneryReader(simType);
