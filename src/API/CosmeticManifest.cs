/*
 * The JSON manifest inside a .sbgcos bundle, one per custom cosmetic, as Newtonsoft.Json reads it:
 * keys bind to these names ignoring case, and a missing key keeps the initializer's default.
 */
using System.Collections.Generic;

namespace SBGCosmetics.API
{
    /// <summary>The whole manifest of one custom cosmetic.</summary>
    public class CosmeticManifest
    {
        public string Id;
        public int Format = 1;
        public string Category;
        public string DisplayName;
        public string Description;
        public Dictionary<string, string> LocalizedNames;
        public Dictionary<string, string> LocalizedDescriptions;
        public string Author;
        public string Version;
        public string Credit;

        // Bundle asset paths.
        public string Icon;
        public string Prefab;
        public string Texture;
        public string Mask;

        public int Cost;
        public string Teams;
        public bool AllowedInFreeForAll = true;

        public int FaceFlags;
        public List<string> AllowedCosmetics;
        public List<string> ModelDisable;
        public bool RequireSkinColorTint;
        public int SkinColorTintMaterialIndex;
        public string Renderer;
        public List<string> BoneNames;
        public List<MaterialManifest> Materials;
        public List<VariationManifest> Variations;

        public float[] ModelCenter;
        public float[] ModelRotation;
        public float[] ModelOffset;
        public float ModelScale = 1f;

        public CostumeManifest Costume;
    }

    /// <summary>One colour variant; list index i is the game's variation i.</summary>
    public class VariationManifest
    {
        public int MaterialIndex;
        public float[] Tint;
        public float[] Emissive;
        public float[] MenuColor;
        public string Teams;
        public bool AllowedInFreeForAll = true;
        public string Texture;
        public string EmissiveTexture;
        public List<VariationTextureManifest> OtherMaterials;
    }

    /// <summary>An extra texture for another material in a variant.</summary>
    public class VariationTextureManifest
    {
        public string Material;
        public string Texture;
    }

    /// <summary>Per-material settings, matched by material name.</summary>
    public class MaterialManifest
    {
        public string Material;
        /// <summary>Tint this material with the golfer's skin colour.</summary>
        public bool SkinTint;
        /// <summary>Multiplier on the variant emissive colour; 1 leaves it as it is.</summary>
        public float EmissionStrength = 1f;
    }

    /// <summary>Full-body costume settings.</summary>
    public class CostumeManifest
    {
        public string Mode;
        public string ScaleMode;
        public float Scale = 1f;
        public float[] Offset;
        public bool AutoTPose;

        public bool ShowClub = true;
        public bool HeldItemsFollowHands = true;
        public string HeldItemRotation;
        public float[] RightHandRotation;
        public float[] LeftHandRotation;
        public float[] RightHandOffset;
        public float[] LeftHandOffset;

        public List<JiggleBoneManifest> JiggleBones;

        public List<SkinColorVariantManifest> SkinColors;
        public int DefaultSwatch;
        public float[] DefaultButtonColor;
        public bool HideUnusedSkinColors;
    }

    /// <summary>One jiggle bone, copied into SpringBoneSettings.</summary>
    public class JiggleBoneManifest
    {
        public string Bone;
        public float Stiffness;
        public float Damping;
        public float Gravity;
        public float MaxAngle;
        public float Inertia;
        public bool IncludeChildren;
    }

    /// <summary>What a costume does for one skin palette index.</summary>
    public class SkinColorVariantManifest
    {
        public int Index;
        public float[] ButtonColor;
        public List<MaterialSwapManifest> Swaps;
    }

    /// <summary>A material replaced, retextured or recoloured for one skin swatch.</summary>
    public class MaterialSwapManifest
    {
        public string Material;
        public string Replacement;
        public string Texture;
        public float[] Color;
    }
}
