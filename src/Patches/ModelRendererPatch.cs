/*
 * Marks custom cosmetic models and hooks the cosmetics switcher's variation method. After a color
 * variant is applied, the postfix reaches the model through reflection (modelOverride field, then
 * asset property, then GameObject) and acts only if the model carries an SBGCustomModel marker. It
 * then restores emission, moves the cosmetic's parts onto the applied material, and puts extra
 * per-variant textures on material copies. Those copies are cached on the marker and destroyed
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SBGCosmetics.Core;

namespace SBGCosmetics.Patches
{
    // marker on a cosmetic's model; owns the material copies made for it
    public class SBGCustomModel : MonoBehaviour
    {
        public string CosmeticId;
        /// <summary>
        /// Keyed by base material name; ApplyExtras fills it lazily, one copy per base name.
        /// </summary>
        [NonSerialized] public Dictionary<string, Material> Copies;

        /// <summary>
        /// The marker owns the copies made with new Material, so it destroys each one here when the
        /// model goes away.
        /// </summary>
        void OnDestroy()
        {
            if (Copies == null) return;
            foreach (var m in Copies.Values) if (m != null) Destroy(m);
            Copies = null;
        }
    }

    // after a variation is applied to a marked cosmetic: restore the variant's emission,
    // move the cosmetic's parts onto the applied material and apply per-variant extra textures
    [HarmonyPatch]
    public static class VariationSpreadPatch
    {
        /// <summary>
        /// Takes the first declared method whose name contains ApplyVariation, so if several match,
        /// the order that GetDeclaredMethods returns decides.
        /// </summary>
        static MethodBase TargetMethod()
            => AccessTools.GetDeclaredMethods(typeof(PlayerCosmeticsObjectSwitcher))
                .FirstOrDefault(m => m.Name.Contains("ApplyVariation"));

        /// <summary>
        /// If either lookup fails, returning false makes Harmony skip the patch instead of failing.
        /// </summary>
        static bool Prepare() => TargetMethod() != null && ModelOverrideField != null;

        static readonly FieldInfo ModelOverrideField =
            typeof(PlayerCosmeticsObjectSwitcher).GetField("modelOverride", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// __0 is the target's first argument, the applied material; __args is the whole argument
        /// list, whose second entry VariationOf reads.
        /// </summary>
        static void Postfix(PlayerCosmeticsObjectSwitcher __instance, Material __0, object[] __args)
        {
            try
            {
                if (__0 == null) return;
                // marker component off the switcher's model override
                object entry = ModelOverrideField?.GetValue(__instance);
                if (entry == null) return;
                // The property is resolved from the first entry's runtime type and then cached for
                // every later call.
                if (_assetProp == null) _assetProp = entry.GetType().GetProperty("asset", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var go = _assetProp?.GetValue(entry) as GameObject;
                var marker = go != null ? go.GetComponent<SBGCustomModel>() : null;
                if (marker == null) return;

                var v = VariationOf(__args);

                // restore emission for this variant
                if (v != null && __0.HasProperty("_EmissiveColor"))
                {
                    string baseName = BaseName(__0.name);
                    // A variant color of (0,0,0) has a max component of 0, below 0.01, so it falls
                    // back to the stored base color; if no base is stored, or the base is also
                    // near black, emission is switched off.
                    if (v.emissiveColor.maxColorComponent < 0.01f)
                    {
                        // variant omits its own tint - fall back to the material's default emissive color
                        bool hasBase = ShaderFixer.BaseEmissive.TryGetValue(baseName, out var baseC) && baseC.maxColorComponent >= 0.01f;
                        if (hasBase) __0.SetColor("_EmissiveColor", baseC);
                        ShaderFixer.SetEmission(__0, hasBase);
                    }
                    else
                    {
                        // With a strength of 2, a variant color of (0.5, 0.25, 0) becomes (1, 0.5,
                        // 0, 1), and alpha is always set to 1; a strength of 1 leaves the color
                        // the switcher applied.
                        if (ShaderFixer.EmissionStrength.TryGetValue(baseName, out float emStr) && !Mathf.Approximately(emStr, 1f))
                        {
                            var c = v.emissiveColor;
                            __0.SetColor("_EmissiveColor", new Color(c.r * emStr, c.g * emStr, c.b * emStr, 1f));
                        }
                        ShaderFixer.SetEmission(__0, true);
                    }
                }

                // put the applied material on every part that still carries another instance
                // of the same base material; particle renderers are left alone
                string baseFull = BaseName(__0.name);
                foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend is ParticleSystemRenderer) continue;
                    var mats = rend.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var cur = mats[i];
                        // Empty slots are kept, and slots already holding __0 need no write.
                        if (cur == null || cur == __0) continue;
                        // match by base name so earlier instances are still recognised
                        if (BaseName(cur.name) != baseFull) continue;
                        mats[i] = __0; changed = true;
                    }
                    // The sharedMaterials getter returns a copy of the array, so edits only take
                    // effect once the array is assigned back.
                    if (changed) rend.sharedMaterials = mats;
                }

                ApplyExtras(go, marker, __args);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Variation spread failed: " + e.Message); }
        }

        // swap in the active variant's composite copies, cached per base; wearers without
        // a cosmetic id, or cosmetics without extras, are skipped
        static void ApplyExtras(GameObject go, SBGCustomModel marker, object[] args)
        {
            if (string.IsNullOrEmpty(marker.CosmeticId) ||
                !CosmeticRegistry.ById.TryGetValue(marker.CosmeticId, out var cos)) return;
            // Returns early if no variant has any extra textures.
            if (cos.VariationExtras.Count == 0 ||
                cos.VariationExtras.All(l => l.Count == 0)) return;

            var current = VariationOf(args);
            // The variant's position in the metadata array must line up with VariationExtras; a
            // variant at index 2 uses VariationExtras[2], and a variant not found gives -1 and
            // returns.
            int idx = current != null && cos.Metadata?.variations != null
                ? System.Array.IndexOf(cos.Metadata.variations, current) : -1;
            if (idx < 0 || idx >= cos.VariationExtras.Count) return;
            var extras = cos.VariationExtras[idx];
            if (extras.Count == 0) return;

            if (marker.Copies == null) marker.Copies = new Dictionary<string, Material>();
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rend is ParticleSystemRenderer) continue;
                var mats = rend.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    string baseName = BaseName(m.name);
                    foreach (var ex in extras)
                    {
                        if (ex.Key != baseName) continue;
                        if (!marker.Copies.TryGetValue(baseName, out var comp))
                        {
                            // The copy is named base + " (Instance)", so BaseName maps it back to
                            // the same key; on the next switch the slot's material still matches,
                            // and the cached copy is reused, refreshed from the newly applied
                            // material before its texture is overwritten.
                            comp = new Material(m) { name = baseName + " (Instance)" };
                            marker.Copies[baseName] = comp;
                        }
                        else if (comp != m) comp.CopyPropertiesFromMaterial(m);
                        // Both the _MainTex and _BaseMap names are set, so the texture lands
                        // whichever of them the shader exposes.
                        if (comp.HasProperty("_MainTex")) comp.SetTexture("_MainTex", ex.Value);
                        if (comp.HasProperty("_BaseMap")) comp.SetTexture("_BaseMap", ex.Value);
                        if (mats[i] != comp) { mats[i] = comp; changed = true; }
                    }
                }
                if (changed) rend.sharedMaterials = mats;
            }
        }

        static PlayerCosmeticsMetadata.Variation VariationOf(object[] args)
        {
            // Needs at least two arguments, the second being an object with a "variation" field;
            // anything else gives null.
            if (args == null || args.Length < 2 || args[1] == null) return null;
            var t = args[1].GetType();
            // The cached field is looked up again only when the second argument's type differs
            // from the cached field's declaring type.
            if (_variationField == null || _variationField.DeclaringType != t)
                _variationField = t.GetField("variation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return _variationField?.GetValue(args[1]) as PlayerCosmeticsMetadata.Variation;
        }

        static string BaseName(string n)
        {
            // Strips every trailing " (Instance)", so "Hat (Instance) (Instance)" gives "Hat";
            // null or empty input gives "".
            if (string.IsNullOrEmpty(n)) return "";
            while (n.EndsWith(" (Instance)")) n = n.Substring(0, n.Length - " (Instance)".Length);
            return n;
        }

        static PropertyInfo _assetProp;
        static FieldInfo _variationField;
    }
}
