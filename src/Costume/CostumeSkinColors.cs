/*
 * Recolours a costume's renderers for the golfer's current palette index. The constructor
 * snapshots the shared materials of each renderer that isn't a particle renderer. Update compares
 * the switcher's palette index with the last one applied and, on a change or when forced, rebuilds
 * every material array from that snapshot. ForSwatch either keeps a material or hands out a copy
 * cached per material and index, carrying the variant's replacement, texture and colour and/or the
 * game's tint. Dispose destroys only the copies made here; replacement materials loaded from the
 * bundle stay in a static cache keyed by costume and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SBGCosmetics.API;
using SBGCosmetics.Core;
using UnityEngine;

namespace SBGCosmetics.Costume
{
    /// <summary>
    /// Applies the game's skin colour palette to a costume's renderers.
    ///
    /// For each palette index, a material named in the costume's colour variant is replaced by a copy
    /// with the variant's replacement material, texture and colour, and a material marked <c>SkinTint</c>
    /// in the manifest is recoloured with the game's own <c>ApplyCurrentSkinColorToMaterial</c>.
    /// </summary>
    internal sealed class CostumeSkinColors
    {
        private readonly PlayerCosmeticsSwitcher _sw;
        private readonly CustomCosmetic _costume;
        /// <summary>
        /// Names of SkinTint materials, matched case-insensitively against material names with the
        /// instance suffix removed.
        /// </summary>
        private readonly HashSet<string> _tintNames;
        /// <summary>
        /// Original materials taken at construction; every Update starts from these, so swaps never
        /// stack.
        /// </summary>
        private readonly List<(Renderer r, Material[] baked)> _renderers = new();
        /// <summary>
        /// Keyed by original material and palette index, so going back to a swatch reuses its copy.
        /// </summary>
        private readonly Dictionary<(Material src, int idx), Material> _variantCache = new();
        private readonly List<Material> _created = new();
        /// <summary>
        /// Starting at int.MinValue makes the first Update run even without force.
        /// </summary>
        private int _applied = int.MinValue;
        /// <summary>
        /// Found by reflection; when the method is missing, Tint does nothing.
        /// </summary>
        private static readonly MethodInfo ApplyTint = AccessTools.Method(typeof(PlayerCosmeticsSwitcher), "ApplyCurrentSkinColorToMaterial");
        public CostumeSkinColors(PlayerCosmeticsSwitcher sw, CustomCosmetic costume, GameObject instance)
        {
            _sw = sw;
            _costume = costume;
            _tintNames = new HashSet<string>(
                (costume.Manifest.Materials ?? new List<MaterialManifest>()).Where(m => m != null && m.SkinTint && !string.IsNullOrEmpty(m.Material)).Select(m => m.Material),
                StringComparer.OrdinalIgnoreCase);
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Particles are left alone.
                if (r is ParticleSystemRenderer) continue;
                _renderers.Add((r, r.sharedMaterials));
            }
        }

        /// <summary>True if this costume has swatch work to do (colour variants, or a SkinTint material).</summary>
        public bool HasWork => _tintNames.Count > 0 || (_costume.Manifest.Costume?.SkinColors?.Count ?? 0) > 0;

        /// <param name="force">Re-apply even if the palette colour is unchanged.</param>
        public void Update(bool force = false)
        {
            // If the index can't be read, the materials are left as they are.
            int idx; try { idx = _sw.CurrentSkinColorIndex; } catch { return; }
            if (!force && idx == _applied) return;
            _applied = idx;
            // First variant whose Index matches; with none, only SkinTint materials change.
            var variant = _costume.Manifest.Costume?.SkinColors?.FirstOrDefault(v => v != null && v.Index == idx);
            foreach (var (r, baked) in _renderers)
            {
                if (r == null) continue;
                var mats = new Material[baked.Length];
                for (int i = 0; i < baked.Length; i++)
                    mats[i] = ForSwatch(baked[i], variant, idx);
                // A whole new array is assigned, as Unity requires to change renderer materials.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// The material a slot shows for one position of the colour palette: the original if nothing
        /// applies, otherwise a cached per-swatch copy with the variant's swap and/or the game's tint.
        /// </summary>
        private Material ForSwatch(Material original, SkinColorVariantManifest variant, int idx)
        {
            if (original == null) return null;
            string name = Clean(original.name); // bundle assets get an "(Instance)" suffix
            // Swaps are matched by cleaned name, case-insensitively.
            var swap = variant?.Swaps?.FirstOrDefault(s => s != null && string.Equals(s.Material, name, StringComparison.OrdinalIgnoreCase));
            bool tint = _tintNames.Contains(name);
            if (swap == null && !tint) return original;
            if (_variantCache.TryGetValue((original, idx), out var m) && m != null)
            {
                // Reused copies are tinted again so they carry the game's current colour.
                if (tint) Tint(m);
                return m;
            }
            var src = original;
            if (swap != null && !string.IsNullOrEmpty(swap.Replacement))
            {
                var repl = Replacement(swap.Replacement);
                // A replacement that can't be loaded leaves the copy based on the original.
                if (repl != null) src = repl;
            }
            // For example, material "Skin" at palette index 3 becomes "Skin_swatch3".
            var copy = new Material(src) { name = name + "_swatch" + idx };
            _created.Add(copy);
            if (swap != null)
            {
                if (!string.IsNullOrEmpty(swap.Texture))
                {
                    var tex = CosmeticRegistry.Load<Texture2D>(_costume.Bundle, swap.Texture);
                    if (tex != null)
                    {
                        // Both texture slots are tried, and whichever the shader declares is set.
                        if (copy.HasProperty("_MainTex")) copy.SetTexture("_MainTex", tex);
                        if (copy.HasProperty("_BaseMap")) copy.SetTexture("_BaseMap", tex);
                    }
                    else Plugin.Log.LogWarning($"{_costume.Id}: swatch texture '{swap.Texture}' not found.");
                }
                if (swap.Color is { Length: >= 3 })
                {
                    // Alpha defaults to 1, so [1, 0.5, 0] gives (1, 0.5, 0, 1).
                    var c = new Color(swap.Color[0], swap.Color[1], swap.Color[2], swap.Color.Length > 3 ? swap.Color[3] : 1f);
                    if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", c);
                    // On tinted materials _Color is left for the game's tint, while _BaseColor is
                    // still set.
                    if (!tint && copy.HasProperty("_Color")) copy.SetColor("_Color", c);
                }
            }
            // The tint comes after the swap, so the game's colour is applied last.
            if (tint) Tint(copy);
            _variantCache[(original, idx)] = copy;
            return copy;
        }

        /// <summary>
        /// Recolours the material with the game's own current skin colour.
        /// </summary>
        private void Tint(Material m)
        {
            if (ApplyTint == null) return;
            try { ApplyTint.Invoke(_sw, new object[] { m }); }
            catch (Exception e) { Plugin.Log.LogDebug($"skin tint: {e.Message}"); }
        }

        /// <summary>
        /// Static, so every costume instance shares loaded replacements.
        /// </summary>
        private static readonly Dictionary<string, Material> _replacementCache = new();
        /// <summary>Loads a swatch replacement material from the costume's bundle, with its shaders fixed, and caches it.</summary>
        private Material Replacement(string path)
        {
            // Keyed as "Id|path" so two costumes can use the same path in their own bundles.
            var key = _costume.Id + "|" + path;
            if (_replacementCache.TryGetValue(key, out var m) && m != null) return m;
            m = CosmeticRegistry.Load<Material>(_costume.Bundle, path);
            if (m == null) { Plugin.Log.LogWarning($"{_costume.Id}: swatch material '{path}' not found."); return null; }
            // Shaders are fixed once, before the material enters the cache.
            ShaderFixer.FixMaterials(new[] { m }, _costume.Manifest.Materials);
            _replacementCache[key] = m;
            return m;
        }

        /// <summary>
        /// Strips " (Instance)" anywhere in the name.
        /// </summary>
        private static string Clean(string n) => n.Replace(" (Instance)", "");

        public void Dispose()
        {
            foreach (var m in _created) if (m != null) UnityEngine.Object.Destroy(m);
            _created.Clear();
            // The cache is cleared too, so no destroyed copy is handed out again.
            _variantCache.Clear();
        }
    }
}
