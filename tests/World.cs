// The host for the tests: one plug-in folder of small bundles made here, the Plugin loaded the
// way the loader does, and a local golfer built the way the game does. Plugin.Awake runs once.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;
using SBGCosmetics;
using SBGCosmetics.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All shared test state lives here as statics, which is why the assembly attribute above runs
/// tests one at a time.
/// </summary>
static class World
{
    public static string Folder;
    public static PlayerCosmetics Player;
    public static PlayerCosmeticsSwitcher Golfer;
    public static Shader Toon, Skin;
    /// <summary>
    /// Every ManualLogSource event since startup, the plug-in's load messages included; never
    /// cleared, so checks match anything logged earlier.
    /// </summary>
    public static readonly List<LogEventArgs> Log = new List<LogEventArgs>();
    static bool _ready;

    public static CustomCosmetic Get(string id) => CosmeticRegistry.ById[id];
    /// <summary>
    /// variationIndex is an sbyte, so the cast wraps values above 127.
    /// </summary>
    public static PlayerCosmeticsSwitcher.CosmeticKey KeyOf(string id, int variation = 0) =>
        new PlayerCosmeticsSwitcher.CosmeticKey { metadataKey = Get(id).PersistentGuid, variationIndex = (sbyte)variation };
    /// <summary>
    /// Substring match over all events; events with null Data never match.
    /// </summary>
    public static bool Logged(string text) => Log.Any(e => e.Data?.ToString().Contains(text) == true);

    static byte[] Png(int w, int h)
    {
        // A 33-byte buffer: a fixed 16-byte start, width and height most significant byte first
        // (reversing BitConverter's output on a little-endian machine), bytes 24 and 25 set, the
        // rest zero.
        var b = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(b, 0);
        BitConverter.GetBytes(w).Reverse().ToArray().CopyTo(b, 16);
        BitConverter.GetBytes(h).Reverse().ToArray().CopyTo(b, 20);
        b[24] = 8; b[25] = 6;
        return b;
    }

    static void Bundle(string name, params (string path, object data)[] files)
    {
        // Each bundle is a zip named name.sbgcos in Folder, which must be set first.
        using var zip = ZipFile.Open(Path.Combine(Folder, name + ".sbgcos"), ZipArchiveMode.Create);
        foreach (var (path, data) in files)
            using (var s = zip.CreateEntry(path).Open())
            {
                // Byte arrays are written as they are and strings as UTF-8, so broken JSON passes
                // unchanged; any other object is serialized to JSON.
                var bytes = data as byte[] ?? System.Text.Encoding.UTF8.GetBytes(data as string ?? JsonConvert.SerializeObject(data));
                s.Write(bytes, 0, bytes.Length);
            }
    }

    /// <summary>
    /// A clothing prefab: Root at height 1 with every later name as its direct child at 0.2, 0.4
    /// and so on above it, and three vertices weighted to bones 0, 1, 2. The first name is skipped
    /// since Root is fixed: ("Root", "Spine1", "Tool1") binds Root, Root/Spine1, Root/Tool1.
    /// </summary>
    static object Skinned(params string[] bones) => new
    {
        name = "Clothes",
        children = new object[]
        {
            new { name = "Root", position = new[] { 0, 1f, 0 }, children = bones.Skip(1).Select((b, i) => new { name = b, position = new[] { 0, 0.2f * (i + 1), 0 } }) },
            new { name = "Mesh", skinnedMeshRenderer = new { mesh = new { vertices = new[] { 0, 0, 0, 0.1f, 0, 0, 0, 0.2f, 0 }, triangles = new[] { 0, 1, 2 },
                boneWeights = new[] { new[] { 0f, 1 }, new[] { 1f, 1 }, new[] { 2f, 1 } } }, materials = new[] { "cloth.mat" },
                bones = new[] { "Root" }.Concat(bones.Skip(1).Select(b => "Root/" + b)) } },
        },
    };

    static readonly object Lit = new { shader = "URP/Lit", colors = new { _BaseColor = new[] { 0.8f, 0.2f, 0.2f, 1 }, _EmissionColor = new[] { 0.5f, 0.1f, 0, 1 } } };
    static readonly object Quad = new { vertices = new[] { -0.1f, 0, 0, 0.1f, 0, 0, 0, 0.2f, 0 }, triangles = new[] { 0, 1, 2 } };

    static object Humanoid()
    {
        // Each bone is the only child of the one before, with local positions; the null for the
        // empty tail is filtered out, so the last bone has no children.
        object Chain(params (string name, float x, float y)[] bones) =>
            bones.Length == 0 ? null : new { name = bones[0].name, position = new[] { bones[0].x, bones[0].y, 0 }, children = new[] { Chain(bones.Skip(1).ToArray()) }.Where(c => c != null) };
        var chest = new { name = "Chest", position = new[] { 0, 0.15f, 0 }, children = new[] {
            Chain(("Neck", 0, 0.2f), ("Head", 0, 0.1f)), Chain(("LeftUpperArm", -0.2f, 0.1f), ("LeftLowerArm", -0.2f, 0), ("LeftHand", -0.2f, 0)),
            Chain(("RightUpperArm", 0.2f, 0.1f), ("RightLowerArm", 0.2f, 0), ("RightHand", 0.2f, 0)) } };
        // Hips stands 0.9 up, like the golfer's Root; Tail and TailTip hang off Hips without
        // human-bone entries.
        var hips = new { name = "Hips", position = new[] { 0, 0.9f, 0 }, children = new[] {
            new { name = "Spine", position = new[] { 0, 0.15f, 0 }, children = new object[] { chest } },
            Chain(("LeftUpperLeg", -0.1f, -0.05f), ("LeftLowerLeg", 0, -0.4f), ("LeftFoot", 0, -0.4f)),
            Chain(("RightUpperLeg", 0.1f, -0.05f), ("RightLowerLeg", 0, -0.4f), ("RightFoot", 0, -0.4f)), Chain(("Tail", 0, -0.1f), ("TailTip", 0, -0.1f)) } };
        // Paths below the Robot root; each extends its parent's, so they must match the Chain
        // nesting.
        var human = new Dictionary<string, string> { ["Hips"] = "Armature/Hips", ["Spine"] = "Armature/Hips/Spine", ["Chest"] = "Armature/Hips/Spine/Chest",
            ["Neck"] = "Armature/Hips/Spine/Chest/Neck", ["Head"] = "Armature/Hips/Spine/Chest/Neck/Head" };
        foreach (var s in new[] { "Left", "Right" })
        {
            human[s + "UpperArm"] = $"Armature/Hips/Spine/Chest/{s}UpperArm"; human[s + "LowerArm"] = human[s + "UpperArm"] + $"/{s}LowerArm"; human[s + "Hand"] = human[s + "LowerArm"] + $"/{s}Hand";
            human[s + "UpperLeg"] = $"Armature/Hips/{s}UpperLeg"; human[s + "LowerLeg"] = human[s + "UpperLeg"] + $"/{s}LowerLeg"; human[s + "Foot"] = human[s + "LowerLeg"] + $"/{s}Foot";
        }
        // The 0.5 body scale puts the top vertex at 2.4 only 1.2 above the Body origin.
        return new { name = "Robot", humanBones = human, children = new object[] { new { name = "Armature", children = new[] { hips } },
            new { name = "Body", scale = new[] { 0.5f, 0.5f, 0.5f }, skinnedMeshRenderer = new { mesh = new { vertices = new[] { 0, 2.4f, 0, -0.1f, 0, 0, 0.1f, 0, 0 }, triangles = new[] { 0, 1, 2 } }, materials = new[] { "robot.mat" }, bones = new[] { "Armature/Hips" } } } } };
    }

    public static void Start()
    {
        // Every test class constructor calls this; only the first call builds anything.
        if (_ready) return;
        _ready = true;
        // A fresh temp folder per run, so nothing from an earlier run reaches the scan.
        Folder = Path.Combine(Path.GetTempPath(), "sbgcos-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // The cap: a de name, offset 0.1, scale 1.5, emission strength 2 on the cap material, and
        // two variations, the first without emissive, each swapping in its own texture.
        Bundle("hat", ("cap.sbgcos.json", new { id = "t.cap", category = "hat", displayName = "Cap", localizedNames = new Dictionary<string, string> { ["de"] = "Mütze" },
            prefab = "cap.prefab", modelScale = 1.5f, modelOffset = new[] { 0, 0.1f, 0 }, materials = new[] { new { material = "cap", emissionStrength = 2f } },
            variations = new[] { new { tint = new[] { 1f, 1, 1, 1 }, emissive = (float[])null, otherMaterials = new[] { new { material = "cap", texture = "v0.png" } } },
                new { tint = new[] { 0.2f, 0.4f, 1 }, emissive = new[] { 1f, 0.5f, 0 }, otherMaterials = new[] { new { material = "cap", texture = "v1.png" } } } } }),
            ("cap.mat", Lit), ("v0.png", Png(4, 4)), ("v1.png", Png(4, 4)), ("cap.prefab", new { name = "Cap", children = new[] { new { name = "Brim", meshRenderer = new { mesh = Quad, materials = new[] { "cap.mat" } } } } }));
        Bundle("glasses", ("glasses.sbgcos.json", new { id = "t.glasses", category = "face", prefab = "glasses.prefab" }), ("lens.mat", Lit),
            ("glasses.prefab", new { name = "Glasses", children = new[] { new { name = "Lens", meshRenderer = new { mesh = Quad, materials = new[] { "lens.mat" } } } } }));
        Bundle("eyes", ("eyes.sbgcos.json", new { id = "t.eyes", category = "eyes", texture = "eyes.png", mask = "mask.png", faceFlags = 1, icon = "eyes.png" }),
            ("eyes.png", Png(8, 8)), ("mask.png", Png(8, 8)));
        Bundle("shirt", ("shirt.sbgcos.json", new { id = "t.shirt", category = "outfit", cost = 250, prefab = "shirt.prefab", renderer = "Mesh", boneNames = new[] { "Root", "Spine1", "Tool1" } }),
            ("cloth.mat", Lit), ("shirt.prefab", Skinned("Root", "Spine1", "Tool1")));
        Bundle("shoes", ("shoes.sbgcos.json", new { id = "t.shoes", category = "shoes", prefab = "shoes.prefab", renderer = "Mesh", boneNames = new[] { "Root", "L_Ankle", "Cape" } }),
            ("cloth.mat", Lit), ("shoes.prefab", Skinned("Root", "L_Ankle", "Cape")));
        Bundle("costume", ("robot.sbgcos.json", new { id = "t.robot", category = "full body", prefab = "robot.prefab",
            costume = new { scaleMode = "Hips", jiggleBones = new[] { new { bone = "Tail", stiffness = 0.3f, includeChildren = true } } } }),
            ("robot.mat", Lit), ("robot.prefab", Humanoid()));
        Bundle("broken", ("broken.sbgcos.json", "{ not json"));
        // Four manifests with one fault each: t.cap's id in other case, no id, an unknown
        // category, a prefab not in the bundle.
        Bundle("refused", ("dup.sbgcos.json", new { id = "T.CAP", category = "hat", prefab = "cap.prefab" }), ("noid.sbgcos.json", new { category = "hat" }),
            ("badcat.sbgcos.json", new { id = "t.badcat", category = "spaceship" }), ("noprefab.sbgcos.json", new { id = "t.noprefab", category = "hat", prefab = "missing.prefab" }));
        // Written before the plug-in is created, with credits, data dumping and costume debugging
        // on.
        File.WriteAllText(Path.Combine(Folder, "com.modauthor.sbgcosmetics.cfg"), "[Shop]\nUseCredits = true\n[Developer]\nDumpGameData = true\nCostumeDebug = true\n");

        // Root, plug-in and config paths all point at Folder, so the scan, config and
        // random-loadout file share it.
        Paths.BepInExRootPath = Paths.PluginPath = Paths.ConfigPath = Folder;
        ManualLogSource.WriteToConsole = false;
        // Subscribed before the plug-in exists, so its startup messages are captured.
        ManualLogSource.AnyLog += e => Log.Add(e);
        Toon = Shader.Create("Custom/ToonShader", true, "_Color", "_MainTex", "_EmissiveColor");
        Skin = Shader.Create("Custom/SkinShader", true, "_Color", "_MainTex");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Player = MakePlayer("Golfer", false);
        Golfer = Player.GetComponent<PlayerCosmeticsSwitcher>();
    }

    static PlayerCustomizationMenu _menu;
    public static PlayerCustomizationMenu Menu()
    {
        // Built once, so all menu tests share one menu and the tab state they leave.
        if (_menu != null) return _menu;
        _menu = new GameObject("Customization Menu", typeof(RectTransform)).AddComponent<PlayerCustomizationMenu>();
        _menu.player = Player;
        _menu.preview = MakePlayer("Preview", true).GetComponent<PlayerCosmeticsSwitcher>();
        _menu.Initialize();
        return _menu;
    }

    public static PlayerCosmetics MakePlayer(string name, bool preview)
    {
        var go = new GameObject(name, typeof(PlayerInfo), typeof(SphereCollider));
        // Kept inactive while assembled: Unity runs Awake of components added to an inactive
        // object only on activation, so they see the finished rig.
        go.SetActive(false);
        var bones = new Dictionary<string, Transform> { ["Bones"] = new GameObject("Bones").transform };
        bones["Bones"].SetParent(go.transform, false);
        // Walks GameBoneOrder.Shoes, so each parent must come before its child there, and every
        // bone looked up below (the Body order, Head, Tool1, Tool2) must be in it.
        foreach (var b in GameBoneOrder.Shoes)
        {
            (bones[b] = new GameObject(b).transform).SetParent(bones[GameBoneOrder.Parent[b]], false);
            // Facing +Z: the R_ side on +X, the L_ side on -X, the legs pointing down.
            bool leg = new[] { "Thigh", "Knee", "Ankle", "Toe" }.Any(b.Contains);
            // Only thighs and non-leg bones get a side offset: an R_ thigh sits at (0.1, -0.15,
            // 0), an R_ knee at (0, -0.15, 0), another R_ bone at (0.1, 0.1, 0), Root at (0, 0.9,
            // 0).
            float side = leg && !b.EndsWith("Thigh") ? 0 : b.StartsWith("R_") ? 0.1f : b.StartsWith("L_") ? -0.1f : 0;
            bones[b].localPosition = new Vector3(side, b == "Root" ? 0.9f : leg ? -0.15f : 0.1f, 0);
        }
        foreach (var (part, order) in new[] { ("Body", GameBoneOrder.Body), ("Shoes", GameBoneOrder.Shoes) })
        {
            var smr = new GameObject(part).AddComponent<SkinnedMeshRenderer>();
            smr.transform.SetParent(go.transform, false);
            smr.bones = order.Select(b => bones[b]).ToArray();
            // Bind poses are each bone's world-to-local matrix as posed here.
            smr.sharedMesh = new Mesh { name = part, bindposes = smr.bones.Select(b => b.worldToLocalMatrix).ToArray() };
            smr.sharedMaterial = new Material(Toon) { name = part };
        }
        foreach (var part in new[] { "Head", "Mouth" })
        {
            var r = new GameObject(part).AddComponent<MeshRenderer>();
            r.transform.SetParent(bones["Head"], false);
            r.sharedMaterial = new Material(Skin) { name = part };
        }
        new GameObject("HeadCosmetics").transform.SetParent(bones["Head"], false);
        go.AddComponent<PlayerCosmetics>().isLocalPlayer = !preview;
        var sw = go.AddComponent<PlayerCosmeticsSwitcher>();
        sw.isCharacterPreview = preview;
        sw.rightHand = bones["Tool1"]; sw.leftHand = bones["Tool2"];
        // Activating last wakes every component on the finished object.
        go.SetActive(true);
        return go.GetComponent<PlayerCosmetics>();
    }
}
