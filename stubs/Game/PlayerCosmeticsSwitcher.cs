// Stand-in for the game's PlayerCosmeticsSwitcher (global namespace): the component on a golfer
// that equips cosmetics by key. It loads the metadata and the model through Addressables and
// puts them on the golfer: clothing and shoes meshes on the skinned renderers, face features on
// the head material, head objects (hats, hair, face models) under headRoot, a club in the right
// hand. Plain work only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class PlayerCosmeticsSwitcher : MonoBehaviour
{
    public class CosmeticKey
    {
        public string metadataKey;
        public sbyte variationIndex;
        public override string ToString() => $"{metadataKey}#{variationIndex}";
    }

    public SkinnedMeshRenderer bodyRenderer, shoesRenderer;
    public Renderer headRenderer, mouthRenderer;
    public Transform headRoot, rightHand, leftHand;
    public bool isCharacterPreview;
    public Team team;
    /// <summary>The palette the skin colour index reads; host side.</summary>
    public static Color[] SkinPalette = { new Color(1f, 0.86f, 0.72f), new Color(0.95f, 0.76f, 0.6f), new Color(0.8f, 0.6f, 0.45f), new Color(0.6f, 0.42f, 0.3f), new Color(0.45f, 0.3f, 0.2f), new Color(0.3f, 0.2f, 0.14f), new Color(0.55f, 0.8f, 0.5f), new Color(0.5f, 0.6f, 0.95f) };

    private Mesh bodyDefaultMesh;
    private Material bodyDefaultMaterial;
    private Mesh shoesDefaultMesh;
    private readonly Dictionary<PlayerCosmeticsMetadata.Category, CosmeticKey> equipped = new Dictionary<PlayerCosmeticsMetadata.Category, CosmeticKey>();
    private readonly Dictionary<PlayerCosmeticsMetadata.Category, GameObject> shown = new Dictionary<PlayerCosmeticsMetadata.Category, GameObject>();
    private readonly HashSet<string> activeFeatures = new HashSet<string>();

    public CosmeticKey CurrentBodyRuntimeKey => Equipped(PlayerCosmeticsMetadata.Category.Clothing);
    public CosmeticKey CurrentClubRuntimeKey => Equipped(PlayerCosmeticsMetadata.Category.Club);
    public int CurrentSkinColorIndex { get; private set; }

    public CosmeticKey Equipped(PlayerCosmeticsMetadata.Category c) => equipped.TryGetValue(c, out var k) ? k : null;

    void Awake()
    {
        // The golfer prefab names its parts; the fields are taken from it where not set.
        bodyRenderer ??= Part<SkinnedMeshRenderer>("Body");
        shoesRenderer ??= Part<SkinnedMeshRenderer>("Shoes");
        headRenderer ??= Part<Renderer>("Head");
        mouthRenderer ??= Part<Renderer>("Mouth");
        headRoot ??= transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "HeadCosmetics");
        if (bodyRenderer != null) { bodyDefaultMesh = bodyRenderer.sharedMesh; bodyDefaultMaterial = bodyRenderer.sharedMaterial; }
        if (shoesRenderer != null) shoesDefaultMesh = shoesRenderer.sharedMesh;
        UpdateVisibilityAndActiveRenderFeatures();
    }

    T Part<T>(string name) where T : Component =>
        transform.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

    /// <summary>Equips a key in a slot (null takes the slot off) and shows it on the golfer.</summary>
    public void SetCosmetic(PlayerCosmeticsMetadata.Category category, CosmeticKey key)
    {
        if (shown.TryGetValue(category, out var old)) { Destroy(old); shown.Remove(category); }
        equipped.Remove(category);
        var md = key == null ? null : Addressables.LoadAssetAsync<PlayerCosmeticsMetadata>(key.metadataKey).WaitForCompletion();
        var model = md?.model != null && md.model.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<UnityEngine.Object>(md.model.RuntimeKey).WaitForCompletion() : null;
        if (md != null) equipped[category] = key;
        var variation = md != null && md.variations.Length > 0 ? md.variations[GetValidVariationIndex(md, key.variationIndex, GetEffectiveTeam())] : null;
        switch (category)
        {
            case PlayerCosmeticsMetadata.Category.Clothing:
                var body = (model as GameObject)?.GetComponentInChildren<SkinnedMeshRenderer>(true);
                bodyRenderer.sharedMesh = body?.sharedMesh ?? bodyDefaultMesh;
                bodyRenderer.sharedMaterials = body != null && body.sharedMaterials.Length > 0 ? body.sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name }).ToArray() : new[] { bodyDefaultMaterial };
                foreach (var m in bodyRenderer.sharedMaterials) if (m != null) ApplyCurrentSkinColorToMaterial(m);
                break;
            case PlayerCosmeticsMetadata.Category.Shoes:
                var shoes = (model as GameObject)?.GetComponentInChildren<SkinnedMeshRenderer>(true);
                shoesRenderer.sharedMesh = shoes?.sharedMesh ?? shoesDefaultMesh;
                if (shoes != null) shoesRenderer.sharedMaterials = shoes.sharedMaterials;
                break;
            case PlayerCosmeticsMetadata.Category.Eyes: case PlayerCosmeticsMetadata.Category.Mouth:
            case PlayerCosmeticsMetadata.Category.Eyebrows: case PlayerCosmeticsMetadata.Category.Cheeks:
                var face = model as PlayerCosmeticFaceFeature;
                headRenderer.sharedMaterial.SetTexture("_" + category + "Tex", face?.texture);
                headRenderer.sharedMaterial.SetTexture("_" + category + "Mask", face?.mask);
                break;
            case PlayerCosmeticsMetadata.Category.Golfball:
                break;
            default:
                if (!(model is GameObject prefab)) break;
                var anchor = category == PlayerCosmeticsMetadata.Category.Club ? rightHand : headRoot;
                var holder = new GameObject(category + " " + md.name);
                holder.transform.SetParent(anchor, false);
                holder.AddComponent<PlayerCosmeticsObjectSwitcher>().Show(prefab, variation);
                ApplyActiveRenderFeaturesToChildren(holder);
                shown[category] = holder;
                break;
        }
        UpdateVisibilityAndActiveRenderFeatures();
    }

    public void SetSkinColorIndex(int index)
    {
        CurrentSkinColorIndex = index;
        if (headRenderer?.sharedMaterial != null) ApplyCurrentSkinColorToMaterial(headRenderer.sharedMaterial);
        foreach (var m in bodyRenderer?.sharedMaterials ?? new Material[0]) if (m != null) ApplyCurrentSkinColorToMaterial(m);
    }

    void ApplyCurrentSkinColorToMaterial(Material material) =>
        material.SetColor("_SkinColor", SkinPalette[Mathf.Clamp(CurrentSkinColorIndex, 0, SkinPalette.Length - 1)]);

    /// <summary>Shows the golfer's own renderers and applies the active features to the whole player.</summary>
    public void UpdateVisibilityAndActiveRenderFeatures()
    {
        foreach (var r in new[] { bodyRenderer, shoesRenderer, headRenderer, mouthRenderer })
            if (r != null) r.enabled = true;
        ApplyActiveRenderFeaturesToChildren(gameObject);
    }

    /// <summary>Switches one feature (e.g. "Outline") and applies it to the cosmetics.</summary>
    public void SetRenderingFeature(string feature, bool on)
    {
        if (on) activeFeatures.Add(feature); else activeFeatures.Remove(feature);
        ApplyActiveRenderFeaturesToChildren(gameObject);
    }

    /// <summary>Each active feature is one rendering-layer bit above the default one.</summary>
    public void ApplyActiveRenderFeaturesToChildren(GameObject go)
    {
        uint mask = 1;
        foreach (var f in activeFeatures) mask |= 1u << (1 + (Math.Abs(f.GetHashCode()) % 30));
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.renderingLayerMask = mask;
    }

    public Team GetEffectiveTeam() => team;

    public static int GetValidVariationIndex(PlayerCosmeticsMetadata metadata, int index, Team team)
    {
        var v = metadata.variations;
        if (v.Length == 0) return 0;
        index = Mathf.Clamp(index, 0, v.Length - 1);
        if (AllowedForTeam(team, v[index].allowedTeams, v[index].allowedInFreeForAll)) return index;
        for (int i = 0; i < v.Length; i++) if (AllowedForTeam(team, v[i].allowedTeams, v[i].allowedInFreeForAll)) return i;
        return 0;
    }

    /// <summary>The last two palette colours are kept for the teams' own players.</summary>
    public static int ValidateSkinColorForTeam(int index, Team team)
    {
        if (index < 0 || index >= SkinPalette.Length) return 0;
        if (team == Team.None && index >= SkinPalette.Length - 2) return 0;
        return index;
    }

    public static bool AllowedForTeam(Team team, PlayerCosmeticsMetadata.TeamFlags allowed, bool allowedInFreeForAll) => team switch
    {
        Team.Red => (allowed & PlayerCosmeticsMetadata.TeamFlags.Red) != 0,
        Team.Blue => (allowed & PlayerCosmeticsMetadata.TeamFlags.Blue) != 0,
        _ => allowedInFreeForAll,
    };
}
