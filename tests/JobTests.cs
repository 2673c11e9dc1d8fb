// One short test per job, through the plug-in as Plugin.Awake joins it, on the stand-ins.
using System.IO;
using System.Linq;
using SBGCosmetics;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using SBGCosmetics.Patches;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.LowLevel;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, but World.Start returns at once after its first
    /// run. So all tests share one golfer, one registry and one log, and a test that changes shared
    /// settings must put them back.
    /// </summary>
    public JobTests() => World.Start();

    static PlayerCosmeticsSwitcher Golfer => World.Golfer;

    [Fact]
    public void LoadScansTheFolderAndRefusesBadBundles()
    {
        // Only the six single-item bundles count: broken fails to parse, and all four manifests in
        // refused are turned away, T.CAP as a duplicate of t.cap despite the case.
        Assert.Equal(new[] { "t.cap", "t.eyes", "t.glasses", "t.robot", "t.shirt", "t.shoes" }, CosmeticRegistry.All.Select(c => c.Id).OrderBy(i => i));
        Assert.True(World.Logged("broken.sbgcos: bad manifest"));
        Assert.True(World.Logged("duplicate id"));
        Assert.Equal(CosmeticCategory.Costume, World.Get("t.robot").Category);
    }

    [Fact]
    public void AddressablesServeMetadataAndModel()
    {
        var cap = World.Get("t.cap");
        // Metadata is served under the cosmetic's PersistentGuid and must be the very object the
        // registry holds.
        var md = Addressables.LoadAssetAsync<PlayerCosmeticsMetadata>(cap.PersistentGuid).WaitForCompletion();
        Assert.Same(cap.Metadata, md);
        Assert.Equal(PlayerCosmeticsMetadata.Category.Hat, md.category);
        Assert.Equal(2, md.variations.Length);
        // The model has its own ModelKey and resolves to the prefab root, named Cap in the hat
        // bundle.
        var model = Addressables.LoadAssetAsync<Object>(cap.ModelKey).WaitForCompletion();
        Assert.Equal("Cap", model.name);
    }

    [Fact]
    public void OwnershipIsFreeUnlessCreditsAreOn()
    {
        var md = World.Get("t.shirt").Metadata;
        Assert.Equal(250, md.cost);
        // The shirt manifest sets cost 250 and the test config turns UseCredits on, so the shirt
        // starts unowned until its guid is in Owned.
        Assert.False(CosmeticsUnlocksManager.OwnsCosmetic(md));
        CosmeticsUnlocksManager.Owned.Add(md.PersistentGuid);
        Assert.True(CosmeticsUnlocksManager.OwnsCosmetic(md));
        CosmeticsUnlocksManager.Owned.Remove(md.PersistentGuid);
        // With credits off the unowned shirt counts as owned; the finally block restores the flag
        // because every test shares the config.
        Plugin.CfgUseCredits.Value = false;
        try { Assert.True(CosmeticsUnlocksManager.OwnsCosmetic(md)); }
        finally { Plugin.CfgUseCredits.Value = true; }
    }

    [Fact]
    public void FaceFeatureGoesOnTheHeadMaterial()
    {
        // Eyes have no prefab: the manifest's texture and mask land on the head material under
        // _EyesTex and _EyesMask, named after their files without extension.
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Eyes, World.KeyOf("t.eyes"));
        var m = Golfer.headRenderer.sharedMaterial;
        Assert.Equal("eyes", m.GetTexture("_EyesTex")?.name);
        Assert.Equal("mask", m.GetTexture("_EyesMask")?.name);
    }

    [Fact]
    public void BodyAndShoesAreRemappedOntoTheGameRig()
    {
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, World.KeyOf("t.shirt"));
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Shoes, World.KeyOf("t.shoes"));
        var body = Golfer.bodyRenderer.sharedMesh;
        Assert.Equal(GameRigCache.BodyBoneNames.Length, body.bindposes.Length);
        // In Skinned, vertex i is weighted fully to bone i, so vertex 1 shows where the shirt's
        // Spine1 lands in the body list, and below where L_Ankle lands in the shoe list.
        Assert.Equal(System.Array.IndexOf(GameRigCache.BodyBoneNames, "Spine1"), body.boneWeights[1].boneIndex0);
        var shoes = Golfer.shoesRenderer.sharedMesh;
        Assert.Equal(GameRigCache.ShoeBoneNames.Length, shoes.bindposes.Length);
        Assert.Equal(System.Array.IndexOf(GameRigCache.ShoeBoneNames, "L_Ankle"), shoes.boneWeights[1].boneIndex0);
    }

    [Fact]
    public void HatAndFaceModelsSitOnTheHead()
    {
        // The glasses manifest says "face", which reaches the UpperFace slot.
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.UpperFace, World.KeyOf("t.glasses"));
        Assert.Contains(Golfer.headRoot.GetComponentsInChildren<Renderer>(true), r => r.name == "Lens");
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Hat, World.KeyOf("t.cap"));
        var brim = Golfer.headRoot.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Brim");
        var head = Golfer.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
        // The expected 0.15 is the hat manifest's 0.1 modelOffset times its 1.5 modelScale, since
        // the brim sits at the Cap origin; its world scale is that same 1.5.
        Assert.Equal(head.position.y + 0.15f, brim.transform.position.y, 3);
        Assert.Equal(1.5f, brim.transform.lossyScale.x, 3);
    }

    [Fact]
    public void LitMaterialsMoveToTheToonShaderKeepingColours()
    {
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, World.KeyOf("t.shirt"));
        var m = Golfer.bodyRenderer.sharedMaterial;
        // The shirt's cloth.mat asks for URP/Lit but ends on the toon shader, with _BaseColor
        // carried to the main colour and _EmissionColor to _EmissiveColor, emission on.
        Assert.Same(World.Toon, m.shader);
        Assert.Equal(new Color(0.8f, 0.2f, 0.2f, 1), m.color);
        Assert.Equal(new Color(0.5f, 0.1f, 0, 1), m.GetColor("_EmissiveColor"));
        Assert.True(m.IsKeywordEnabled("_EMISSION"));
    }

    [Fact]
    public void VariationTintsAndScalesTheEmission()
    {
        // the marked model keeps each variant's extra texture on a copy that follows that variant
        var model = (GameObject)Addressables.LoadAssetAsync<Object>(World.Get("t.cap").ModelKey).WaitForCompletion();
        // Finds the material of the one renderer named Brim under a root; Single throws if there
        // are none or several.
        Material Brim(Component root) => root.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Brim").sharedMaterial;
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Hat, World.KeyOf("t.cap", 1));
        var m = Brim(Golfer.headRoot);
        // Variation 1's tint (0.2, 0.4, 1) comes out with alpha 1; its emissive (1, 0.5, 0) times
        // emissionStrength 2 gives (2, 1, 0).
        Assert.Equal(new Color(0.2f, 0.4f, 1, 1), m.color);
        Assert.Equal(new Color(2, 1, 0, 1), m.GetColor("_EmissiveColor"));
        Assert.True(m.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(("v1", new Color(0.2f, 0.4f, 1, 1)), (Brim(model.transform).mainTexture?.name, Brim(model.transform).color));
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Hat, World.KeyOf("t.cap", 0));
        // Variation 0 has no emissive, so the brim returns to the lit material's own (0.5, 0.1,
        // 0), not scaled by 2, and the model goes back to v0 with a white tint.
        Assert.Equal(new Color(0.5f, 0.1f, 0, 1), Brim(Golfer.headRoot).GetColor("_EmissiveColor"));
        Assert.Equal(("v0", Color.white), (Brim(model.transform).mainTexture?.name, Brim(model.transform).color));
    }

    [Fact]
    public void CostumeSpawnsDrivesTheRigAndDespawns()
    {
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, World.KeyOf("t.robot"));
        PlayerLoop.RunFrames(5);
        var ctl = Golfer.GetComponent<CostumeController>();
        Assert.True(ctl.HasCostume);
        Assert.True(ctl.HeldItemsMoved);
        var costume = ctl.Instance.GetComponentInChildren<Animator>(true);
        Transform Bone(string name) => Golfer.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        // The golfer's Root and the robot's Hips both stand 0.9 up as World builds them, so a
        // fitted costume puts its hips at Root height.
        Assert.Equal(Bone("Root").position.y, costume.GetBoneTransform(HumanBodyBones.Hips).position.y, 3);
        // The golfer's right arm turned down and forward: the costume's right arm follows on the golfer's side.
        var shoulder = Bone("R_Shoulder");
        // Rotating from the current shoulder-to-wrist direction onto (0, -1, 1), applied in world
        // space before the old rotation, swings the whole arm there.
        shoulder.rotation = Quaternion.FromToRotation(Bone("R_Wrist").position - shoulder.position, new Vector3(0, -1, 1)) * shoulder.rotation;
        PlayerLoop.RunFrames(2);
        var arm = costume.GetBoneTransform(HumanBodyBones.RightHand).position - costume.GetBoneTransform(HumanBodyBones.RightUpperArm).position;
        // A dot above 0.95 keeps the costume arm within about 18 degrees of the golfer's; the
        // vector is printed on failure.
        Assert.True(Vector3.Dot(arm.normalized, new Vector3(0, -1, 1).normalized) > 0.95f, arm.ToString());
        // The golfer's R_ bones sit on +X, so the costume's right hand must stay on that side.
        Assert.True(costume.GetBoneTransform(HumanBodyBones.RightHand).position.x > 0.1f);
        // The jiggle entry names Tail with includeChildren, and Tail has one child, TailTip, hence
        // 2 bones.
        Assert.True(World.Logged("Costume jiggle: 2 bones"));
        Golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, null);
        PlayerLoop.RunFrames(2);
        Assert.False(ctl.HasCostume);
    }

    /// <summary>
    /// Titles of the visible grid buttons after the first, read from the tooltip entry keyed by
    /// each button image's RectTransform, or "?" when missing.
    /// </summary>
    static string[] Shown(PlayerCustomizationMenu menu) =>
        menu.cosmeticsButtons.Where(b => b.gameObject.activeSelf).Skip(1)
            .Select(b => menu.tooltip.entries.TryGetValue(b.select.image.rectTransform, out var tip) ? tip.title : "?").ToArray();

    [Fact]
    public void CostumeTabHoldsCostumesAndClothingHoldsTheRest()
    {
        var menu = World.Menu();
        Assert.Contains(CostumeTab.Tab, menu.GetComponentsInChildren<PlayerCustomizationMenuTab>(true));
        menu.SetCategory((int)PlayerCosmeticsMetadata.Category.Clothing, false);
        // Shirt and robot have no displayName, so titles are their ids; the robot stands on
        // Clothing too, yet the plain Clothing page leaves it out.
        Assert.Equal(new[] { "t.shirt" }, Shown(menu));
        CostumeTab.Tab.button.onClick.Invoke();
        Assert.Equal(new[] { "t.robot" }, Shown(menu));
        Assert.True(CostumeTab.Tab.selected.activeSelf);
        // A click on the Clothing tab leaves the costume page, which stands on the same category.
        var clothing = menu.tabs[(int)PlayerCosmeticsMetadata.Category.Clothing];
        clothing.button.onClick.Invoke();
        Assert.Equal(new[] { "t.shirt" }, Shown(menu));
        Assert.True(clothing.selected.activeSelf);
        Assert.False(CostumeTab.Tab.selected.activeSelf);
    }

    [Fact]
    public void RandomTileSetsTheModeAndANewHoleRolls()
    {
        var menu = World.Menu();
        var team = Golfer.team;
        CostumeTab.Open(menu);
        Assert.Contains(menu.cosmeticsGrid.Cast<Transform>(), t => t.name == "SBG Random" && t.gameObject.activeSelf);
        menu.SetCategory((int)PlayerCosmeticsMetadata.Category.Golfball, false);
        // The mode is forced Off first so the click alone must make it Random for the open
        // category's slot, Golfball here.
        RandomLoadouts.SetMode(team, 0, RandomSlot.Golfball, RandomMode.Off);
        menu.cosmeticsGrid.Cast<Transform>().First(t => t.name == "SBG Random").GetComponentInChildren<Button>(true).onClick.Invoke();
        Assert.Equal(RandomMode.Random, RandomLoadouts.GetMode(team, 0, RandomSlot.Golfball));

        // Random skin on loadout 0, three empty loadouts with the first equipped, play started and
        // the next hole set; within 60 frames the new-hole roll is logged.
        RandomLoadouts.SetMode(team, 0, RandomSlot.Skin, RandomMode.Random);
        World.Player.loadouts[team] = new PlayerCosmetics.Loadout[3];
        World.Player.EquipLoadout(team, 0);
        CourseManager.SetMatchState(MatchState.Playing);
        CourseManager.SetHole(CourseManager.CurrentHoleGlobalIndex + 1);
        PlayerLoop.RunFrames(60);
        Assert.True(World.Logged("Random cosmetics (new hole): rolled SkinColor"));
    }

    [Fact]
    public void FreezeBombIsLoggedFromSpawnToExplosion()
    {
        new GameObject("Wall", typeof(BoxCollider)).transform.position = new Vector3(0, 1, 5);
        var bomb = new GameObject("Freeze Bomb").AddComponent<FreezeBomb>();
        bomb.ServerInitialize(World.Player.GetComponent<PlayerInfo>(), new Vector3(0, 1, 0), new Vector3(0, 2, 20));
        // Steps the bomb by hand, at most 50 times, until it explodes against the wall at z 5.
        for (int i = 0; i < 50 && !bomb.Exploded; i++) bomb.OnFixedBUpdate();
        Assert.True(bomb.Exploded);
        Assert.True(World.Logged("[FreezeBomb] SPAWN"));
        Assert.True(World.Logged("[FreezeBomb] HIT"));
        Assert.True(World.Logged("'Wall' (BoxCollider"));
        Assert.True(World.Logged("[FreezeBomb] EXPLODE"));
    }

    [Fact]
    public void GameDataIsDumped()
    {
        // The test config sets DumpGameData and no test calls the dumper, so these files come from
        // startup.
        Assert.True(File.Exists(Path.Combine(GameDataDumper.Folder, "player_rig.json")));
        Assert.Contains(World.Get("t.cap").PersistentGuid, File.ReadAllText(Path.Combine(GameDataDumper.Folder, "game_cosmetics.json")));
    }

    [Fact]
    public void CostumeWithoutIconGetsTheGeneratedOne()
    {
        // The robot manifest gives no icon; the eyes manifest names eyes.png, whose texture loses
        // the extension.
        Assert.Same(GeneratedIcons.Costume, World.Get("t.robot").Icon);
        Assert.Equal("eyes", World.Get("t.eyes").Icon.texture.name);
    }

    [Fact]
    public void NamesFollowTheLocaleWithItsLanguageAsFallback()
    {
        // de-AT has no entry and falls back to de; fr has none and gets displayName; the eyes have
        // neither and return their id.
        Assert.Equal("Mütze", World.Get("t.cap").LocalizedName("de-AT"));
        Assert.Equal("Cap", World.Get("t.cap").LocalizedName("fr"));
        Assert.Equal("t.eyes", World.Get("t.eyes").LocalizedName("de"));
    }
}
