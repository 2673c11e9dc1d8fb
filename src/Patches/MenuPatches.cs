/*
 * Harmony patches for the cosmetics switcher and for ownership checks. After each switcher wakes,
 * its rig is captured, one costume controller is attached, and game data is dumped if that setting
 * is on. Both ownership checks answer true for custom cosmetics while credits are off and skip the
 * game's own check; otherwise the game decides.
 */
using HarmonyLib;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using UnityEngine;
using UnityEngine.UI;

namespace SBGCosmetics.Patches
{
    // ---------------- switcher ----------------

    [HarmonyPatch(typeof(PlayerCosmeticsSwitcher), "Awake")]
    static class SwitcherAwakePatch
    {
        static void Postfix(PlayerCosmeticsSwitcher __instance)
        {
            GameRigCache.Capture(__instance);
            // Only adds a controller when none is present, so each switcher object keeps exactly
            // one.
            if (__instance.GetComponent<CostumeController>() == null)
                __instance.gameObject.AddComponent<CostumeController>().Init(__instance);
            // Runs on every switcher Awake, so with several players the dump is written again for
            // each one.
            if (Plugin.CfgDumpGameData.Value)
            {
                GameDataDumper.DumpRig(__instance);
                GameDataDumper.DumpCosmetics();
            }
        }
    }

    // ---------------- shop / equip ----------------

    [HarmonyPatch(typeof(CosmeticsUnlocksManager), nameof(CosmeticsUnlocksManager.OwnsCosmetic),
        new[] { typeof(PlayerCosmeticsMetadata) })]
    static class OwnsCosmeticPatch
    {
        static bool Prefix(PlayerCosmeticsMetadata metadata, ref bool __result)
        {
            // Returning true lets the original method run, which covers base cosmetics and custom
            // ones when credits are on.
            if (Plugin.CfgUseCredits.Value || !CosmeticRegistry.IsCustom(metadata)) return true;
            // Free: always owned.
            __result = true;
            // Returning false skips the original method, so the true set above is what the caller
            // gets.
            return false;
        }
    }

    [HarmonyPatch(typeof(CosmeticsUnlocksManager), "IsOwnedInternal")]
    static class IsOwnedInternalPatch
    {
        /// <summary>
        /// Same rule as the metadata overload, but keyed by the guid string.
        /// </summary>
        static bool Prefix(string guid, ref bool __result)
        {
            if (Plugin.CfgUseCredits.Value || !CosmeticRegistry.IsCustomKey(guid)) return true;
            __result = true;
            return false;
        }
    }
}
