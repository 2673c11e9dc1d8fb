/*
 * Three Harmony postfixes on PlayerCustomizationMenu pass the menu instance to RandomMenu after
 * the menu's own method has finished: one after the skin-color dots are updated, and one each
 * after the category or the loadout is set, which refresh the tiles. Only the skin-dot hook logs a
 * failure; the other two swallow any exception silently.
 */
using HarmonyLib;

namespace SBGCosmetics.Patches
{
    // after the menu draws the skin-color dots, add one for Random
    [HarmonyPatch(typeof(PlayerCustomizationMenu), "UpdateSkinColorButtonVisibility")]
    static class RandomMenuSkinDotsPatch
    {
        static void Postfix(PlayerCustomizationMenu __instance)
        {
            try { RandomMenu.AfterSkinDots(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError("Random skin dots: " + e); }
        }
    }

    /// <summary>
    /// The parameter types pick the SetCategory(int, bool) overload.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCustomizationMenu), "SetCategory", new System.Type[] { typeof(int), typeof(bool) })]
    static class RandomMenuCategoryPatch
    {
        static void Postfix(PlayerCustomizationMenu __instance)
        {
            try { RandomMenu.RefreshTiles(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizationMenu), "SetLoadout")]
    static class RandomMenuLoadoutPatch
    {
        static void Postfix(PlayerCustomizationMenu __instance)
        {
            try { RandomMenu.RefreshTiles(__instance); }
            catch { }
        }
    }
}
