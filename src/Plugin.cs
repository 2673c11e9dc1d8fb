/*
 * Runs once when the plugin loads. It binds every setting, scans the plugin folder (plus an
 * optional extra folder) for cosmetic bundles, applies all Harmony patches in this assembly, and
 * then installs the bridging subsystems. The static Log, Instance and Cfg* fields are shared with
 * the patch classes, which read each entry's Value when they run. Settings are bound before the
 * scan and the patches so that both can read them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using SBGCosmetics.Patches;

namespace SBGCosmetics
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("Super Battle Golf.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id below, so all of this plugin's patches are registered under
        /// this one id.
        /// </summary>
        public const string Guid = "com.modauthor.sbgcosmetics";
        public const string Name = "SBGCosmetics";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both are assigned in Awake; anything that reads them before Awake runs gets null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // ---------------- config ----------------

        internal static ConfigEntry<bool> CfgUseCredits;
        internal static ConfigEntry<bool> CfgTooltips;
        /// <summary>
        /// The default holds a literal backslash followed by n, not a newline character; the
        /// description names that two-character pair as the line break marker.
        /// </summary>
        internal static ConfigEntry<string> CfgTooltipFormat;
        internal static ConfigEntry<bool> CfgFixParticleShaders;

        // Costumes.
        internal static ConfigEntry<bool> CfgCostumesEnabled;
        internal static ConfigEntry<bool> CfgCostumeTab;
        internal static ConfigEntry<float> CfgCostumeScale;
        internal static ConfigEntry<bool> CfgHeldItemsFollowHands;
        internal static ConfigEntry<string> CfgScaleModeOverride;

        // Developer.
        internal static ConfigEntry<bool> CfgCostumeDebug;
        internal static ConfigEntry<bool> CfgDumpGameData;
        internal static ConfigEntry<string> CfgExtraFolder;

        private void Awake()
        {
            // Set first so that both fields are already filled when the later steps in Awake run.
            Instance = this;
            Log = Logger;

            // Bind returns the value already stored in the config file when the entry exists, and
            // otherwise writes and returns the default given here.
            CfgUseCredits = Config.Bind("Shop", "UseCredits", false,
                "false: custom cosmetics are free and always owned. true: they cost their 'cost' in the game's credits and are bought in the menu like base cosmetics.");
            CfgTooltips = Config.Bind("UI", "Tooltips", true,
                "Show name / description / author tooltips on custom cosmetic buttons.");
            CfgTooltipFormat = Config.Bind("UI", "TooltipFormat", "{description}\\n<size=80%>by {author}</size>",
                "Second tooltip line. Tokens: {description} {author} {version} {category}. \\n = new line.");
            CfgFixParticleShaders = Config.Bind("Materials", "FixParticleShaders", true,
                "Re-bind particle materials to the game's shaders when a shader of the same name exists.");

            CfgCostumesEnabled = Config.Bind("Costume", "Enabled", true,
                "Spawn full-body costumes. When off, players wearing one look like they wear no clothing.");
            CfgCostumeTab = Config.Bind("Costume", "MenuTab", true,
                "Add a Costume tab next to the Outfit tabs (otherwise costumes appear in the Clothing tab).");
            CfgCostumeScale = Config.Bind("Costume", "ScaleMultiplier", 1f,
                "Extra size multiplier for every costume (local only).");
            CfgHeldItemsFollowHands = Config.Bind("Costume", "HeldItemsFollowHands", true,
                "Move the club and held items onto the costume's hands.");
            CfgScaleModeOverride = Config.Bind("Costume", "ScaleModeOverride", "",
                "Force a scale mode for every costume: Height, Hips, Head or None. Empty = use each costume's own setting.");

            CfgCostumeDebug = Config.Bind("Developer", "CostumeDebug", false,
                "Log costume renderer state every few seconds (visibility troubleshooting).");
            CfgDumpGameData = Config.Bind("Developer", "DumpGameData", false,
                "Write player_rig.json / game_cosmetics.json / shaders.txt to BepInEx/SBGCosmetics_Dump for the SDK.");

            CfgExtraFolder = Config.Bind("Developer", "ExtraCosmeticFolder", "",
                "Extra folder scanned for .sbgcos bundles (e.g. your SDK Builds folder).");

            // The plugin path is always scanned. The extra folder is added only when it is not
            // blank, with whitespace trimmed first and then surrounding quotes, so `  "Builds"  `
            // becomes `"Builds"` and then `Builds`.
            var folders = new List<string> { Paths.PluginPath };
            if (!string.IsNullOrWhiteSpace(CfgExtraFolder.Value))
                folders.Add(CfgExtraFolder.Value.Trim().Trim('"'));
            CosmeticRegistry.ScanFolders(folders);

            // A patching failure is logged rather than thrown, so the three installs below still
            // run.
            try
            {
                var harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
            }
            catch (Exception e) { Log.LogError("Harmony patching failed: " + e); }

            AddressablesBridge.Install();
            CostumeSystem.Install();
            RandomLoadouts.Install();

            // This only reports the folder; the dump itself is written from the switcher Awake
            // patch.
            if (CfgDumpGameData.Value)
                Log.LogInfo("DumpGameData is on: dumping to " + GameDataDumper.Folder);
        }
    }
}
