/*
 * After the switcher updates visibility and render features, or sets a single rendering feature,
 * the same active features are applied to the spawned costume object. This way the costume gets
 * the features the switcher has active for its own cosmetics.
 */
using HarmonyLib;
using SBGCosmetics.Costume;
using UnityEngine;

namespace SBGCosmetics.Patches
{
    [HarmonyPatch(typeof(PlayerCosmeticsSwitcher), "UpdateVisibilityAndActiveRenderFeatures")]
    static class RenderFeaturesPatch
    {
        static void Postfix(PlayerCosmeticsSwitcher __instance)
        {
            CostumeController costume = __instance.GetComponent<CostumeController>();
            // Nothing is done when there is no controller or it has no spawned costume yet.
            if (costume != null && costume.Instance != null)
                __instance.ApplyActiveRenderFeaturesToChildren(costume.Instance);
        }
    }

    [HarmonyPatch(typeof(PlayerCosmeticsSwitcher), "SetRenderingFeature")]
    static class SetRenderingFeaturePatch
    {
        static void Postfix(PlayerCosmeticsSwitcher __instance)
        {
            CostumeController costume = __instance.GetComponent<CostumeController>();
            // Same body as the visibility patch, so that a single feature change also reaches the
            // costume.
            if (costume != null && costume.Instance != null)
                __instance.ApplyActiveRenderFeaturesToChildren(costume.Instance);
        }
    }
}
