// Stand-in for the game's cosmetics data and services (global namespace, as the game has them):
// teams, match state, the cosmetic metadata asset and its face-feature and head-object parts,
// the object switcher that colours a shown model, ownership, the course and layer settings.
// Plain data and plain work, enough for the plug-in's patches to act on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public enum Team { None, Red, Blue }

public enum MatchState { None, PlaceScene, Starting, Playing, Ended }

public class PlayerInfo : MonoBehaviour { }

public class PlayerCosmeticsMetadata : ScriptableObject
{
    // The menu pages clubs and balls as Putters and GolfBalls; they are the same slots.
    public enum Category { HeadPaint, Hat, UpperFace, LowerFace, Hair, Clothing, Shoes, Club, Golfball, Eyes, Mouth, Eyebrows, Cheeks, Headgear, Putters = Club, GolfBalls = Golfball }

    [Flags] public enum TeamFlags { None = 0, Red = 1, Blue = 2 }

    public class Variation
    {
        public int materialIndex;
        public Color tintColor = Color.white, emissiveColor = Color.black, menuColor = Color.white;
        public TeamFlags allowedTeams = (TeamFlags)~0;
        public bool allowedInFreeForAll = true;
        public bool overrideParticleSystemColor;
        public AssetReferenceTexture2D textureOverride, emissiveOverride;
    }

    public AssetReference model;
    public Category category;
    public Sprite icon;
    public int cost;
    public TeamFlags allowedTeams = (TeamFlags)~0;
    public bool allowedInFreeForAll = true;
    public string externalIpCredit;
    public bool unlockedByAchievment;
    public bool hidden;
    public PlayerCosmeticObject.ModelSlot allowedCosmetics;
    public Variation[] variations = new Variation[0];
    private string persistentGuid;

    public string PersistentGuid => persistentGuid;
    public bool IsHidden() => hidden;
    /// <summary>Host side: the game's own cosmetics are assets with a guid baked in.</summary>
    public static PlayerCosmeticsMetadata Create(string guid, Category category)
    {
        var m = CreateInstance<PlayerCosmeticsMetadata>();
        m.persistentGuid = guid; m.name = guid; m.category = category;
        return m;
    }
}

public class PlayerCosmeticFaceFeature : ScriptableObject
{
    [Flags] public enum Flags { None = 0, HideEyes = 1, HideMouth = 2, HideBrows = 4 }
    public Texture2D texture, mask;
    private Flags features;
    public Flags Features => features;
}

public class PlayerCosmeticObject : MonoBehaviour
{
    [Flags] public enum ModelSlot { None = 0, Head = 1, EyeWear = 2, FaceWear = 4, HatWear = 8, BodyWear = 16 }
    public class TextureOverride { public int materialIndex; public Texture2D texture; }
    public ModelSlot modelDisable, allowedCosmetics = (ModelSlot)~0;
    public TextureOverride[] baseTextureOverrides = new TextureOverride[0];
    public bool requireSkinColorTint;
    public int skinColorTintMaterialIndex;
}

/// <summary>Sits on a shown cosmetic model and colours its materials for the chosen variation.</summary>
public class PlayerCosmeticsObjectSwitcher : MonoBehaviour
{
    public class ModelEntry { public ModelEntry(GameObject asset) { this.asset = asset; } GameObject asset { get; } }
    public class VariationContext { public PlayerCosmeticsMetadata.Variation variation; public Texture2D texture, emissive; }

    private ModelEntry modelOverride;

    /// <summary>Shows the model asset (a copy of it under this object) in the given variation.</summary>
    public void Show(GameObject asset, PlayerCosmeticsMetadata.Variation variation)
    {
        modelOverride = new ModelEntry(asset);
        var copy = Instantiate(asset, transform, false);
        copy.name = asset.name;
        copy.SetActive(true);
        if (variation == null) return;
        var ctx = new VariationContext
        {
            variation = variation,
            texture = Load(variation.textureOverride),
            emissive = Load(variation.emissiveOverride),
        };
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            if (variation.materialIndex < 0 || variation.materialIndex >= mats.Length || mats[variation.materialIndex] == null) continue;
            var m = new Material(mats[variation.materialIndex]) { name = mats[variation.materialIndex].name + " (Instance)" };
            mats[variation.materialIndex] = m;
            r.sharedMaterials = mats;
            ApplyVariation(m, ctx);
        }
    }

    static Texture2D Load(AssetReferenceTexture2D r) =>
        r != null && r.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<Texture2D>(r.RuntimeKey).WaitForCompletion() : null;

    void ApplyVariation(Material material, VariationContext context)
    {
        var v = context.variation;
        material.color = v.tintColor;
        material.SetColor("_EmissiveColor", v.emissiveColor);
        if (context.texture != null) material.mainTexture = context.texture;
        if (context.emissive != null) material.SetTexture("_EmissiveMap", context.emissive);
    }
}

public class PlayerCosmeticsSettings : ScriptableObject
{
    public Color[] skinColors = new Color[0];
}

public class CosmeticsUnlocksManager
{
    /// <summary>What the player owns, by persistent guid (host side: filled from the save).</summary>
    public static readonly HashSet<string> Owned = new HashSet<string>();

    public static bool OwnsCosmetic(PlayerCosmeticsMetadata metadata) =>
        metadata != null && (metadata.cost <= 0 && !metadata.unlockedByAchievment || IsOwnedInternal(metadata.PersistentGuid));

    static bool IsOwnedInternal(string guid) => guid != null && Owned.Contains(guid);
}

public class CourseManager
{
    public static event Action CurrentHoleGlobalIndexChanged;
    public static event Action<MatchState, MatchState> MatchStateChanged;
    public static int CurrentHoleGlobalIndex { get; private set; }
    public static MatchState State { get; private set; }

    public static void SetHole(int index) { CurrentHoleGlobalIndex = index; CurrentHoleGlobalIndexChanged?.Invoke(); }
    public static void SetMatchState(MatchState state) { var prev = State; State = state; MatchStateChanged?.Invoke(prev, state); }
}

public class GameManager
{
    public static class LayerSettings
    {
        public static int FreezeBombHittablesMask = ~0;
    }
}
