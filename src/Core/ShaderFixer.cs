/*
 * Re-binds a bundle's materials to the game's shaders. A bundle built outside the game carries
 * shaders the game does not have, so each material moves onto the game's toon shader (the skin
 * shader when its manifest entry asks for the skin tint), keeping its colour, main texture and
 * emissive colour. Before the toon template is captured, a material keeps a game shader of the
 * same name when Shader.Find has one. Particle materials are only re-bound by name, and only when
 * Materials/FixParticleShaders is on. Each material's default emission is recorded under its base
 * name for the model renderer variation patch. Running twice changes nothing more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBGCosmetics.API;
using UnityEngine;

namespace SBGCosmetics.Core
{
    public static class ShaderFixer
    {
        /// <summary>Each material's default emissive colour, keyed by its base name.</summary>
        public static readonly Dictionary<string, Color> BaseEmissive = new Dictionary<string, Color>();
        /// <summary>The emission multiplier per material base name; 1 means unchanged.</summary>
        public static readonly Dictionary<string, float> EmissionStrength = new Dictionary<string, float>();

        static string BaseName(string name)
        {
            while (name.EndsWith(" (Instance)")) name = name.Substring(0, name.Length - " (Instance)".Length);
            return name;
        }

        /// <summary>Fixes the materials of every renderer under root.</summary>
        public static void FixRenderers(GameObject root, List<MaterialManifest> materials)
        {
            if (root == null) return;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                if (!(r is ParticleSystemRenderer)) FixMaterials(mats, materials);
                else if (Plugin.CfgFixParticleShaders.Value) foreach (var m in mats) if (m != null) Rebind(m);
                r.sharedMaterials = mats;
            }
        }

        public static void FixMaterials(Material[] mats, List<MaterialManifest> materials)
        {
            if (mats == null) return;
            foreach (var m in mats)
            {
                if (m == null) continue;
                string name = BaseName(m.name);
                var entry = materials?.FirstOrDefault(e => e?.Material != null && string.Equals(BaseName(e.Material), name, StringComparison.OrdinalIgnoreCase));
                var template = entry != null && entry.SkinTint && GameRigCache.SkinTemplate != null ? GameRigCache.SkinTemplate : GameRigCache.ToonTemplate;
                if (template == null) Rebind(m);
                else if (m.shader != template.shader)
                {
                    var color = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.HasProperty("_Color") ? m.color : Color.white;
                    var texture = m.GetTexture("_BaseMap") ?? m.mainTexture;
                    var emissive = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : m.GetColor("_EmissiveColor");
                    m.shader = template.shader;
                    m.color = color;
                    if (texture != null) m.mainTexture = texture;
                    m.SetColor("_EmissiveColor", emissive);
                    SetEmission(m, emissive.maxColorComponent >= 0.01f);
                }
                BaseEmissive[name] = m.GetColor("_EmissiveColor");
                EmissionStrength[name] = entry?.EmissionStrength ?? 1f;
            }
        }

        /// <summary>Swaps a material's shader for the game's shader of the same name, when the game has one.</summary>
        static void Rebind(Material m)
        {
            var found = m.shader != null ? Shader.Find(m.shader.name) : null;
            if (found != null) m.shader = found;
        }

        /// <summary>Turns the material's emission on or off.</summary>
        public static void SetEmission(Material m, bool on)
        {
            if (on) m.EnableKeyword("_EMISSION");
            else m.DisableKeyword("_EMISSION");
        }
    }
}
