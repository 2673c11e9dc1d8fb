// The example host: it plays the BepInEx loader and the game around the plug-in, on the
// stand-ins in stubs/, so that every job runs through the plug-in's own code. It takes a plug-in
// folder (the .sbgcos files and the config file; example/make_sample.py writes one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using SBGCosmetics;
using SBGCosmetics.Core;
using SBGCosmetics.Costume;
using SBGCosmetics.Patches;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using UnityEngine.LowLevel;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Runs one step and prints its exception instead of rethrowing, so a failing job never stops
    /// the later ones. Later jobs still run on whatever state a failed job left behind, such as a
    /// player or golfer that is still null.
    /// </summary>
    static void Job(string name, Action run)
    {
        Console.WriteLine($"\n== {name}");
        try { run(); }
        catch (Exception e) { Console.WriteLine($"   job failed: {e}"); }
    }

    static void Say(string text) => Console.WriteLine("   " + text);

    static int Main(string[] args)
    {
        // The folder defaults to sample-plugins under the working directory. GetFullPath makes
        // both the error message and the loader paths absolute. Main returns 1 only for a missing
        // folder and 0 otherwise, even when jobs fail, because Job swallows their exceptions.
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "sample-plugins");
        if (!Directory.Exists(folder)) { Console.WriteLine($"no plug-in folder at {folder}; run example/make_sample.py first"); return 1; }
        // The loader's paths point at the plug-in folder; the plug-in's log goes to the console.
        Paths.BepInExRootPath = Paths.PluginPath = Paths.ConfigPath = folder;
        // WriteToConsole is cleared and the AnyLog handler prints each event itself. It also keeps
        // every event in log, which the load job later filters for error-level entries.
        ManualLogSource.WriteToConsole = false;
        var log = new List<LogEventArgs>();
        ManualLogSource.AnyLog += e => { log.Add(e); Console.WriteLine("   log " + e); };

        // The game's shaders, loaded before any plug-in runs.
        var toon = Shader.Create("Custom/ToonShader", true, "_Color", "_MainTex", "_EmissiveColor", "_EmissiveMap");
        // Both shaders are created before the plug-in is added. Only the toon shader declares the
        // emissive properties that the variation job reads back.
        var skin = Shader.Create("Custom/SkinShader", true, "_Color", "_MainTex");

        Job("load: Plugin.Awake scans the folder and registers bundles", () =>
        {
            // The component goes on a new GameObject named like the loader's manager.
            // Registrations are read from CosmeticRegistry.All right after AddComponent, so the
            // listing shows only what exists by then.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            foreach (var c in CosmeticRegistry.All) Say($"registered {c.Id} ({c.Category}) guid {c.PersistentGuid}");
            foreach (var e in log.Where(e => e.Level == LogLevel.Error)) Say("refused: " + e.Data);
        });

        // Both are declared outside the jobs so that later jobs share the local player. If this
        // job fails, they stay null and every later use throws inside its own Job.
        PlayerCosmetics player = null;
        PlayerCosmeticsSwitcher golfer = null;
        Job("game: a local player and the unlocks manager", () =>
        {
            // A false preview flag makes this the local player rather than a character preview.
            // The rig cache is read only after the player is built.
            player = MakePlayer("Golfer", toon, skin, false);
            golfer = player.GetComponent<PlayerCosmeticsSwitcher>();
            Say($"captured rig: {GameRigCache.BodyBoneNames?.Length} body bones, toon template {GameRigCache.HasToonTemplate}, costume controller {golfer.GetComponent<CostumeController>() != null}");
        });

        Job("addressables: metadata and model by key", () =>
        {
            foreach (var c in CosmeticRegistry.All)
            {
                // WaitForCompletion blocks on each load. Metadata is looked up by the cosmetic's
                // PersistentGuid and the model by its ModelKey.
                var md = Addressables.LoadAssetAsync<PlayerCosmeticsMetadata>(c.PersistentGuid).WaitForCompletion();
                var model = Addressables.LoadAssetAsync<UnityEngine.Object>(c.ModelKey).WaitForCompletion();
                Say($"{c.Id}: metadata {md?.category} with {md?.variations.Length} variations, model {model?.name} ({model?.GetType().Name})");
                // Only variants whose texture override has a valid runtime key are loaded, so
                // variants without an override print no texture line.
                foreach (var v in md.variations.Where(v => v.textureOverride != null && v.textureOverride.RuntimeKeyIsValid()))
                    Say($"   variant texture {Addressables.LoadAssetAsync<Texture2D>(v.textureOverride.RuntimeKey).WaitForCompletion()?.name}");
            }
        });

        Job("ownership: OwnsCosmetic with Shop/UseCredits off and on", () =>
        {
            // Takes the first cosmetic with a positive manifest cost; First throws if there is
            // none, and Job reports it. The credits setting is saved and put back afterwards so
            // later jobs see the configured value.
            var md = CosmeticRegistry.All.First(c => c.Manifest.Cost > 0).Metadata;
            bool saved = Plugin.CfgUseCredits.Value;
            foreach (var credits in new[] { false, true })
            {
                Plugin.CfgUseCredits.Value = credits;
                Say($"credits {credits}: owns {md.name}: {CosmeticsUnlocksManager.OwnsCosmetic(md)}, cost {md.cost}");
            }
            Plugin.CfgUseCredits.Value = saved;
        });

        Job("equip each cosmetic on the local player", () =>
        {
            // Costumes are left out here. The costume job equips them separately and runs frames
            // before inspecting the result.
            foreach (var c in CosmeticRegistry.All.Where(c => !c.IsCostume))
            {
                var slot = CustomCosmetic.ToGame(c.Category);
                golfer.SetCosmetic(slot, new PlayerCosmeticsSwitcher.CosmeticKey { metadataKey = c.PersistentGuid });
                Say($"{c.Id} in {slot}: {Describe(golfer, slot)}");
            }
        });

        Job("model renderer variation patch", () =>
        {
            var hat = CosmeticRegistry.All.First(c => c.Category == CosmeticCategory.Hat);
            // variationIndex 1 selects the hat's second variant. Every material under headRoot is
            // then printed with its colour, _EmissiveColor and _EMISSION keyword state.
            golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Hat, new PlayerCosmeticsSwitcher.CosmeticKey { metadataKey = hat.PersistentGuid, variationIndex = 1 });
            foreach (var m in golfer.headRoot.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials))
                Say($"{m.name}: color {m.color}, emissive {m.GetColor("_EmissiveColor")}, emission {m.IsKeywordEnabled("_EMISSION")}");
        });

        Job("game-data dump (Developer/DumpGameData)", () =>
        {
            // Only lists files already present in GameDataDumper.Folder; nothing here triggers a
            // dump. A missing folder gives an empty listing rather than an exception.
            foreach (var f in Directory.Exists(GameDataDumper.Folder) ? Directory.GetFiles(GameDataDumper.Folder) : new string[0])
                Say($"{Path.GetFileName(f)}: {new FileInfo(f).Length} bytes");
        });

        Job("generated icons and localised names", () =>
        {
            foreach (var c in CosmeticRegistry.All) Say($"{c.Id}: icon {c.Icon?.name} {c.Icon?.rect.width}x{c.Icon?.rect.height}");
            // A plain code and a region-qualified code are tried in turn. The locale is set first
            // and then read back through LocaleHelper, so each name lookup uses the helper's code,
            // not the raw string.
            foreach (var locale in new[] { "en", "de-AT" })
            {
                LocalizationSettings.SelectedLocale = UnityEngine.Localization.Locale.CreateLocale(locale);
                var code = LocaleHelper.CurrentLocaleCode();
                Say($"{locale}: " + string.Join(", ", CosmeticRegistry.All.Select(c => c.LocalizedName(code))));
            }
        });

        // The menu is kept outside the job because the random-loadout job reopens it through
        // CostumeTab.Open.
        PlayerCustomizationMenu menu = null;
        Job("costume: spawn, drive, despawn", () =>
        {
            var costume = CosmeticRegistry.All.First(c => c.IsCostume);
            golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, new PlayerCosmeticsSwitcher.CosmeticKey { metadataKey = costume.PersistentGuid, variationIndex = 0 });
            // Five frames let per-frame player-loop code run before the controller is queried for
            // the spawned costume.
            PlayerLoop.RunFrames(5);
            var ctl = golfer.GetComponent<CostumeController>();
            Say($"{costume.Id} spawned: {ctl.HasCostume}, instance {ctl.Instance?.name}, held items moved {ctl.HeldItemsMoved}");
            if (ctl.HasCostume)
            {
                var anim = ctl.Instance.GetComponentInChildren<Animator>(true);
                // Pairs each humanoid bone of the costume's animator with the golfer transform of
                // the game's name: Hips with Root, Head with Head, RightHand with R_Wrist.
                // Positions print side by side so their alignment can be compared.
                foreach (var (bone, game) in new[] { (HumanBodyBones.Hips, "Root"), (HumanBodyBones.Head, "Head"), (HumanBodyBones.RightHand, "R_Wrist") })
                {
                    var t = anim?.GetBoneTransform(bone);
                    var g = golfer.GetComponentsInChildren<Transform>(true).First(x => x.name == game);
                    Say($"{bone}: costume {t?.position} golfer {g.position}");
                }
                // Compares the costume's TailTip with rightHand, which MakePlayer set to the Tool1
                // bone.
                var tail = ctl.Instance.GetComponentsInChildren<Transform>(true).First(x => x.name == "TailTip");
                Say($"spring bone tip: {tail.position}, club {golfer.rightHand.position}");
                Say("costume materials: " + string.Join(", ", ctl.Instance.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => $"{m.name} {m.color}")));
            }
            golfer.SetSkinColorIndex(1);
            PlayerLoop.RunFrames(2);
            // When there is no costume instance, the null-conditional chain falls back to an empty
            // array, so the line still prints.
            Say($"skin colour 1: " + string.Join(", ", ctl.Instance?.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => $"{m.name} {m.color}") ?? new string[0]));
            // A null key clears the Clothing slot. Two frames run before HasCostume is read again.
            golfer.SetCosmetic(PlayerCosmeticsMetadata.Category.Clothing, null);
            PlayerLoop.RunFrames(2);
            Say($"after unequip: spawned {ctl.HasCostume}");
        });

        Job("customization menu: Costume tab, categories, clothing filter, tooltips, swatches", () =>
        {
            // A second golfer built with the preview flag: it is not the local player and it is
            // marked as the character preview.
            var preview = MakePlayer("Preview", toon, skin, true).GetComponent<PlayerCosmeticsSwitcher>();
            var go = new GameObject("Customization Menu", typeof(RectTransform));
            menu = go.AddComponent<PlayerCustomizationMenu>();
            menu.player = player; menu.preview = preview;
            // With the patches applied, CostumeTab.Create runs in the Initialize postfix, so
            // CostumeTab.Tab can be read right after this call.
            menu.Initialize();
            var tab = CostumeTab.Tab;
            Say(tab == null ? "costume tab: none (Costume/MenuTab off)" : $"costume tab: {tab.name}, outfit row: {string.Join(", ", tab.transform.parent.Cast<Transform>().Select(t => t.name))}");
            menu.SetCategory((int)PlayerCosmeticsMetadata.Category.Clothing, false);
            Say("clothing page: " + GridItems(menu));
            if (tab != null)
            {
                tab.button.onClick.Invoke();
                Say("costume page: " + GridItems(menu) + $", tab selected {tab.selected.activeSelf}");
                var clothingTab = menu.tabs[(int)PlayerCosmeticsMetadata.Category.Clothing];
                clothingTab.button.onClick.Invoke();
                Say("Clothing tab clicked: " + GridItems(menu) + $", Clothing tab selected {clothingTab.selected.activeSelf}, costume tab selected {tab.selected.activeSelf}");
                // Clicks the costume tab again so that the tooltip and swatch steps below run on
                // the costume page.
                tab.button.onClick.Invoke();
            }
            // Skip(1) drops the first active button, as GridItems does. Tooltips are looked up by
            // the select image's rect, the same rect MenuTooltipPatch registers on when an image
            // exists.
            foreach (var b in menu.cosmeticsButtons.Where(b => b.gameObject.activeSelf).Skip(1))
                if (menu.tooltip.entries.TryGetValue(b.select.image.rectTransform, out var tip)) Say($"tooltip: {tip.title} / {tip.text}");
            // Index 1 is taken from the full button list, whether or not that button is active.
            // The two frames give SkinSwatchFilter's LateUpdate a chance to hide and recolour
            // swatches before the list is printed.
            menu.cosmeticsButtons[1].select.onClick.Invoke();
            PlayerLoop.RunFrames(2);
            // Prints each swatch's index if it is active and a dash if it is hidden.
            Say("skin swatches shown: " + string.Join(", ", menu.skinColorButtons.Select((b, i) => b.gameObject.activeSelf ? i.ToString() : "-")));
        });

        Job("random loadouts: modes, a new hole, the save file", () =>
        {
            var team = golfer.team;
            // Loadout index 0 of the golfer's team gets a random skin.
            RandomLoadouts.SetMode(team, 0, RandomSlot.Skin, RandomMode.Random);
            CostumeTab.Open(menu);
            // The random tile is found by its GameObject name, "SBG Random".
            Say($"random tile on the costume page: {menu.cosmeticsGrid.Cast<Transform>().Any(t => t.name == "SBG Random" && t.gameObject.activeSelf)}");
            menu.SetCategory((int)PlayerCosmeticsMetadata.Category.Golfball, false);
            var tile = menu.cosmeticsGrid.Cast<Transform>().FirstOrDefault(t => t.name == "SBG Random");
            Say($"random tile on the ball page: {tile != null}");
            // Clicks the tile when one exists; the golfball mode read next shows what the click
            // changed.
            tile?.GetComponentInChildren<Button>(true).onClick.Invoke();
            Say($"golfball mode after the tile: {RandomLoadouts.GetMode(team, 0, RandomSlot.Golfball)}");
            // A fresh three-entry loadout array for the team is set before loadout 0 is equipped.
            player.loadouts[team] = new PlayerCosmetics.Loadout[3];
            player.EquipLoadout(team, 0);
            CourseManager.SetMatchState(MatchState.Playing);
            CourseManager.SetHole(2);
            // Sixty frames after the state and hole change leave time for per-frame code to roll
            // the loadout before the results are read.
            PlayerLoop.RunFrames(60);
            Say($"rolled: skin {golfer.CurrentSkinColorIndex}, ball {golfer.Equipped(PlayerCosmeticsMetadata.Category.Golfball)}");
            // Each JSON file in the config folder is printed on one line, with its newlines
            // replaced by spaces.
            foreach (var f in Directory.GetFiles(Paths.ConfigPath, "*.json")) Say($"{Path.GetFileName(f)}: {File.ReadAllText(f).Replace("\n", " ")}");
        });

        Job("freeze bomb debug log", () =>
        {
            var wall = new GameObject("Wall", typeof(BoxCollider));
            // The wall stands 5 units along +Z from the bomb's start point at (0, 1, 0).
            wall.transform.position = new Vector3(0, 1, 5);
            var bomb = new GameObject("Freeze Bomb").AddComponent<FreezeBomb>();
            bomb.ServerInitialize(player.GetComponent<PlayerInfo>(), new Vector3(0, 1, 0), new Vector3(0, 2, 20));
            // Steps the bomb by hand at most 50 times and stops early once it reports Exploded.
            for (int i = 0; i < 50 && !bomb.Exploded; i++) bomb.OnFixedBUpdate();
            Say($"exploded {bomb.Exploded} at {bomb.explodedAt}, froze {bomb.frozen.Count}");
        });
        return 0;
    }

    /// <summary>What a slot shows on the golfer now.</summary>
    static string Describe(PlayerCosmeticsSwitcher sw, PlayerCosmeticsMetadata.Category slot)
    {
        // Clothing and Shoes share the skinned-mesh branch, which reads the shoes renderer for
        // Shoes and the body renderer otherwise. Face slots build property names from the enum
        // name: Eyes reads _EyesTex and _EyesMask. Every other slot lists each renderer under
        // headRoot with its world position and lossy scale.
        switch (slot)
        {
            case PlayerCosmeticsMetadata.Category.Clothing:
            case PlayerCosmeticsMetadata.Category.Shoes:
                var r = slot == PlayerCosmeticsMetadata.Category.Shoes ? sw.shoesRenderer : sw.bodyRenderer;
                return $"mesh {r.sharedMesh?.name} ({r.sharedMesh?.vertexCount} vertices, {r.sharedMesh?.bindposes.Length} bind poses on {r.bones.Length} game bones), material {r.sharedMaterial?.name} shader {r.sharedMaterial?.shader?.name}";
            case PlayerCosmeticsMetadata.Category.Eyes:
            case PlayerCosmeticsMetadata.Category.Mouth:
            case PlayerCosmeticsMetadata.Category.Eyebrows:
            case PlayerCosmeticsMetadata.Category.Cheeks:
                var m = sw.headRenderer.sharedMaterial;
                return $"head material texture {m.GetTexture("_" + slot + "Tex")?.name}, mask {m.GetTexture("_" + slot + "Mask")?.name}";
            default:
                return string.Join("; ", sw.headRoot.GetComponentsInChildren<Renderer>(true).Select(x =>
                    $"{x.name} at {x.transform.position} scale {x.transform.lossyScale}, shader {x.sharedMaterial?.shader?.name}"));
        }
    }

    /// <summary>
    /// Lists the tooltip title of each active grid button after the first, or "?" for a button with
    /// no registered tooltip.
    /// </summary>
    static string GridItems(PlayerCustomizationMenu menu) =>
        string.Join(", ", menu.cosmeticsButtons.Where(b => b.gameObject.activeSelf).Skip(1)
            .Select(b => menu.tooltip.entries.TryGetValue(b.select.image.rectTransform, out var tip) ? tip.title : "?"));

    /// <summary>A golfer as the game builds one: the rig with the game's bone names, body, shoes, head and mouth.</summary>
    static PlayerCosmetics MakePlayer(string name, Shader toon, Shader skin, bool preview)
    {
        var go = new GameObject(name, typeof(PlayerInfo), typeof(SphereCollider));
        go.SetActive(false);
        // The dictionary is seeded with the Bones root so that the first parent lookup succeeds.
        var bones = new Dictionary<string, Transform> { ["Bones"] = new GameObject("Bones").transform };
        bones["Bones"].SetParent(go.transform, false);
        // Each bone's parent is looked up in the dictionary, so GameBoneOrder.Shoes must list
        // every parent before its children; otherwise the lookup throws.
        foreach (var b in GameBoneOrder.Shoes)
        {
            var t = new GameObject(b).transform;
            t.SetParent(bones[GameBoneOrder.Parent[b]], false);
            // Unity's convention: facing +Z, the R_ side on +X, the L_ side on -X, the legs pointing down.
            float side = b.StartsWith("R_") ? 0.1f : b.StartsWith("L_") ? -0.1f : 0;
            bool leg = new[] { "Thigh", "Knee", "Ankle", "Toe" }.Any(b.Contains);
            // Root sits at (0, 0.9, 0). R_Thigh gets (0.1, -0.17, 0), while lower leg bones such
            // as R_Knee get (0, -0.17, 0). A non-leg L_ bone gets (-0.1, 0.05, 0), and any other
            // bone gets (0, 0.15, 0).
            t.localPosition = b == "Root" ? new Vector3(0, 0.9f, 0) : leg ? new Vector3(b.EndsWith("Thigh") ? side : 0, -0.17f, 0) : side != 0 ? new Vector3(side, 0.05f, 0) : new Vector3(0, 0.15f, 0);
            bones[b] = t;
        }
        SkinnedMeshRenderer Skinned(string part, string[] order, Shader shader)
        {
            var smr = new GameObject(part).AddComponent<SkinnedMeshRenderer>();
            smr.transform.SetParent(go.transform, false);
            smr.bones = order.Select(b => bones[b]).ToArray();
            // Bind poses are each bone's worldToLocalMatrix at build time, so the rest pose is the
            // rig as just placed. The mesh has no vertices set.
            smr.sharedMesh = new Mesh { name = part + "Default", bindposes = smr.bones.Select(b => b.worldToLocalMatrix).ToArray() };
            smr.sharedMaterial = new Material(shader) { name = part + "Material" };
            return smr;
        }
        Skinned("Body", GameBoneOrder.Body, toon);
        Skinned("Shoes", GameBoneOrder.Shoes, toon);
        // Head and Mouth are plain mesh renderers parented to the Head bone and given the skin
        // shader.
        foreach (var part in new[] { "Head", "Mouth" })
        {
            var r = new GameObject(part).AddComponent<MeshRenderer>();
            r.transform.SetParent(bones["Head"], false);
            r.sharedMaterial = new Material(skin) { name = part + "Skin" };
        }
        new GameObject("HeadCosmetics").transform.SetParent(bones["Head"], false);
        var pc = go.AddComponent<PlayerCosmetics>();
        pc.isLocalPlayer = !preview;
        var sw = go.AddComponent<PlayerCosmeticsSwitcher>();
        sw.isCharacterPreview = preview;
        // The hands are the Tool1 and Tool2 bones, which therefore must be among the created
        // bones.
        sw.rightHand = bones["Tool1"]; sw.leftHand = bones["Tool2"];
        go.SetActive(true);
        return pc;
    }
}
