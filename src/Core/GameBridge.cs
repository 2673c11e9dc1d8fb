/*
 * Holds the data for each custom cosmetic, maps mod category names onto the game's cosmetic slots
 * and keeps fixed bone layouts for the body and shoe rigs. It also caches the live player's bone
 * names, bindposes and materials, and writes rig, shader and cosmetic metadata to JSON and text
 * files. GameRigCache.Capture fills static fields once, and GameDataDumper.DumpRig prefers the
 * captured body bindposes over the renderer's own. DumpCosmetics loads metadata asynchronously
 * through Addressables and writes its file when the last load finishes. Static flags and null
 * checks turn repeated calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Newtonsoft.Json.Linq;

namespace SBGCosmetics.Core
{
    /// <summary>
    /// A custom cosmetic loaded from a mod file.
    /// </summary>
    public sealed class CustomCosmetic
    {
        public API.CosmeticManifest Manifest;
        public string SourceFile;
        public AssetBundle Bundle;
        public CosmeticCategory Category;
        public string PersistentGuid;
        public string ModelKey;
        public PlayerCosmeticsMetadata Metadata;
        public Sprite Icon;
        public GameObject Prefab;
        public UnityEngine.Object ModelAsset;
        public bool MaterialsFixed;
        public bool Disabled;
        public readonly Dictionary<string, UnityEngine.Object> Keyed = new Dictionary<string, UnityEngine.Object>();
        /// <summary>Each inner entry is (texture role, Texture2D).</summary>
        public readonly List<List<KeyValuePair<string, Texture2D>>> VariationExtras = new List<List<KeyValuePair<string, Texture2D>>>();

        /// <summary>
        /// Id, DisplayName and both localized lookups read Manifest, so Manifest must be set before
        /// any of them is used.
        /// </summary>
        public string Id => Manifest.Id;
        public bool IsCostume => Category == CosmeticCategory.Costume;
        /// <summary>
        /// A null, empty or whitespace display name falls back to the manifest Id.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Manifest.DisplayName) ? Manifest.Id : Manifest.DisplayName;

        /// <summary>Name for a locale: exact tag ("ko"), then its language part ("pt" from "pt-BR").</summary>
        public string LocalizedName(string locale)
        {
            // A null or empty locale, or a manifest with no name map, goes straight to
            // DisplayName.
            if (!string.IsNullOrEmpty(locale) && Manifest.LocalizedNames != null)
            {
                // An entry that is present but blank counts as missing, so the lookup falls
                // through to the language part and then to DisplayName.
                if (Manifest.LocalizedNames.TryGetValue(locale, out var exact) && !string.IsNullOrWhiteSpace(exact)) return exact;
                // Only the first dash splits the tag, so "zh-Hant-TW" falls back to "zh". A locale
                // with no dash, or one that starts with a dash (dash 0), skips this fallback.
                int dash = locale.IndexOf('-');
                if (dash > 0 && Manifest.LocalizedNames.TryGetValue(locale.Substring(0, dash), out var lang)
                    && !string.IsNullOrWhiteSpace(lang)) return lang;
            }
            return DisplayName;
        }

        /// <summary>
        /// Uses the same exact-then-language lookup as LocalizedName, but the last fallback is
        /// Manifest.Description, or "" when that is null. A blank description is returned as is.
        /// </summary>
        public string LocalizedDescription(string locale)
        {
            if (!string.IsNullOrEmpty(locale) && Manifest.LocalizedDescriptions != null)
            {
                if (Manifest.LocalizedDescriptions.TryGetValue(locale, out var exact) && !string.IsNullOrWhiteSpace(exact)) return exact;
                int dash = locale.IndexOf('-');
                if (dash > 0 && Manifest.LocalizedDescriptions.TryGetValue(locale.Substring(0, dash), out var lang)
                    && !string.IsNullOrWhiteSpace(lang)) return lang;
            }
            return Manifest.Description ?? "";
        }

        /// <summary>
        /// Builds a deterministic key: the MD5 of the UTF-8 text salt + ":" + id, as 32 lowercase
        /// hex characters. The separator keeps salt "a" with id "bc" ("a:bc") apart from salt "ab"
        /// with id "c" ("ab:c"). The same pair gives the same key on every run.
        /// </summary>
        public static string Key(string salt, string id)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(salt + ":" + id));
                var sb = new System.Text.StringBuilder(32);
                // MD5 gives 16 bytes, and each byte becomes two hex digits, so the result fills
                // the 32-character capacity exactly.
                foreach (var b in hash) sb.Append(b.ToString("x2"));      // lowercase hex
                return sb.ToString();
            }
        }

        public static bool TryParseCategory(string s, out CosmeticCategory c)
        {
            // Preset so the out value is Hat when the input is null or whitespace. A failed
            // Enum.TryParse leaves c at the enum's default value instead.
            c = CosmeticCategory.Hat;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Aliases are matched on the trimmed, lower-cased text, so " Full Body " maps to
            // Costume. Anything else must match an enum name ignoring case, or be a numeric
            // string, which Enum.TryParse also accepts.
            switch (s.Trim().ToLowerInvariant())
            {
                case "body": case "outfit": c = CosmeticCategory.Clothing; return true;
                case "golfball": case "ball": c = CosmeticCategory.Golfball; return true;
                case "fullbody": case "full body": case "costume": c = CosmeticCategory.Costume; return true;
            }
            return Enum.TryParse<CosmeticCategory>(s.Trim(), ignoreCase: true, out c);
        }

        public static PlayerCosmeticsMetadata.Category ToGame(CosmeticCategory c)
        {
            switch (c)
            {
                case CosmeticCategory.Head:      return PlayerCosmeticsMetadata.Category.HeadPaint;
                case CosmeticCategory.Hat:       return PlayerCosmeticsMetadata.Category.Hat;
                case CosmeticCategory.Face:      return PlayerCosmeticsMetadata.Category.UpperFace;
                case CosmeticCategory.FaceLower: return PlayerCosmeticsMetadata.Category.LowerFace;
                case CosmeticCategory.Hair:      return PlayerCosmeticsMetadata.Category.Hair;
                case CosmeticCategory.Clothing:  return PlayerCosmeticsMetadata.Category.Clothing;
                // A costume uses the clothing slot: one outfit or one costume, never both.
                case CosmeticCategory.Costume:   return PlayerCosmeticsMetadata.Category.Clothing;
                case CosmeticCategory.Shoes:     return PlayerCosmeticsMetadata.Category.Shoes;
                case CosmeticCategory.Club:      return PlayerCosmeticsMetadata.Category.Club;
                case CosmeticCategory.Golfball:  return PlayerCosmeticsMetadata.Category.Golfball;
                case CosmeticCategory.Eyes:      return PlayerCosmeticsMetadata.Category.Eyes;
                case CosmeticCategory.Mouth:     return PlayerCosmeticsMetadata.Category.Mouth;
                case CosmeticCategory.Brows:     return PlayerCosmeticsMetadata.Category.Eyebrows;
                case CosmeticCategory.Cheeks:    return PlayerCosmeticsMetadata.Category.Cheeks;
            }
            // Any category value not listed in the switch falls back to the Hat slot.
            return PlayerCosmeticsMetadata.Category.Hat;
        }

        /// <summary>Head slots.</summary>
        public static bool IsHeadSlot(CosmeticCategory c)
            => c == CosmeticCategory.Head || c == CosmeticCategory.Hat
            || c == CosmeticCategory.Face || c == CosmeticCategory.FaceLower || c == CosmeticCategory.Hair;

        /// <summary>Face features.</summary>
        public static bool IsFaceFeature(CosmeticCategory c)
            => c == CosmeticCategory.Eyes || c == CosmeticCategory.Mouth
            || c == CosmeticCategory.Brows || c == CosmeticCategory.Cheeks;

        /// <summary>
        /// Only Clothing and Shoes count as skinned. Costume is not included, even though ToGame
        /// puts it in the clothing slot.
        /// </summary>
        public static bool IsSkinned(CosmeticCategory c) => c == CosmeticCategory.Clothing || c == CosmeticCategory.Shoes;
    }

    /// <summary>
    /// The game's bone layouts for the body and shoe rigs, and each bone's parent.
    /// </summary>
    public static class GameBoneOrder
    {
        /// <summary>
        /// Lists 64 body bone names. In both arrays every bone comes after its parent in Parent, so
        /// one forward pass can attach each bone to an already created parent.
        /// </summary>
        public static readonly string[] Body = {
            "Root","Spine1","Spine2","Chest","Neck","Head",
            "L_Clav","L_Shoulder","L_Forearm","L_Wrist",
            "L_Thumb1","L_Thumb2","L_Thumb3","L_Thumb4","L_Index1","L_Index2","L_Index3","L_Index4",
            "L_Middle1","L_Middle2","L_Middle3","L_Middle4","L_Ring1","L_Ring2","L_Ring3","L_Ring4","L_Pinky1","L_Pinky2","L_Pinky3","L_Pinky4",
            "R_Clav","R_Shoulder","R_Forearm","R_Wrist",
            "R_Thumb1","R_Thumb2","R_Thumb3","R_Thumb4","R_Index1","R_Index2","R_Index3","R_Index4",
            "R_Middle1","R_Middle2","R_Middle3","R_Middle4","R_Ring1","R_Ring2","R_Ring3","R_Ring4","R_Pinky1","R_Pinky2","R_Pinky3","R_Pinky4",
            "L_Thigh","L_Knee","L_Ankle","L_Toe","L_Toe_End","R_Thigh","R_Knee","R_Ankle","R_Toe","R_Toe_End" };
        // The shoe rig: the body bones plus "ExpressionTexturePlacement" under Head and Tool1/Tool2 at the end.
        public static readonly string[] Shoes = {
            "Root","Spine1","Spine2","Chest","Neck","Head","ExpressionTexturePlacement",
            "L_Clav","L_Shoulder","L_Forearm","L_Wrist",
            "L_Thumb1","L_Thumb2","L_Thumb3","L_Thumb4","L_Index1","L_Index2","L_Index3","L_Index4",
            "L_Middle1","L_Middle2","L_Middle3","L_Middle4","L_Ring1","L_Ring2","L_Ring3","L_Ring4","L_Pinky1","L_Pinky2","L_Pinky3","L_Pinky4",
            "R_Clav","R_Shoulder","R_Forearm","R_Wrist",
            "R_Thumb1","R_Thumb2","R_Thumb3","R_Thumb4","R_Index1","R_Index2","R_Index3","R_Index4",
            "R_Middle1","R_Middle2","R_Middle3","R_Middle4","R_Ring1","R_Ring2","R_Ring3","R_Ring4","R_Pinky1","R_Pinky2","R_Pinky3","R_Pinky4",
            "L_Thigh","L_Knee","L_Ankle","L_Toe","L_Toe_End","R_Thigh","R_Knee","R_Ankle","R_Toe","R_Toe_End","Tool1","Tool2" };
        /// <summary>
        /// One parent map serves both layouts. Root's parent "Bones" appears in neither array; it
        /// is the name of the container transform that DumpRig looks for under the rig root.
        /// </summary>
        public static readonly Dictionary<string, string> Parent = new Dictionary<string, string> {
            {"Root","Bones"},{"Spine1","Root"},{"Spine2","Spine1"},{"Chest","Spine2"},{"Neck","Chest"},{"Head","Neck"}, {"ExpressionTexturePlacement","Head"},
            {"L_Clav","Chest"},{"L_Shoulder","L_Clav"},{"L_Forearm","L_Shoulder"},{"L_Wrist","L_Forearm"},
            {"L_Thumb1","L_Wrist"},{"L_Thumb2","L_Thumb1"},{"L_Thumb3","L_Thumb2"},{"L_Thumb4","L_Thumb3"},
            {"L_Index1","L_Wrist"},{"L_Index2","L_Index1"},{"L_Index3","L_Index2"},{"L_Index4","L_Index3"},
            {"L_Middle1","L_Wrist"},{"L_Middle2","L_Middle1"},{"L_Middle3","L_Middle2"},{"L_Middle4","L_Middle3"},
            {"L_Ring1","L_Wrist"},{"L_Ring2","L_Ring1"},{"L_Ring3","L_Ring2"},{"L_Ring4","L_Ring3"},
            {"L_Pinky1","L_Wrist"},{"L_Pinky2","L_Pinky1"},{"L_Pinky3","L_Pinky2"},{"L_Pinky4","L_Pinky3"},
            {"R_Clav","Chest"},{"R_Shoulder","R_Clav"},{"R_Forearm","R_Shoulder"},{"R_Wrist","R_Forearm"},
            {"R_Thumb1","R_Wrist"},{"R_Thumb2","R_Thumb1"},{"R_Thumb3","R_Thumb2"},{"R_Thumb4","R_Thumb3"},
            {"R_Index1","R_Wrist"},{"R_Index2","R_Index1"},{"R_Index3","R_Index2"},{"R_Index4","R_Index3"},
            {"R_Middle1","R_Wrist"},{"R_Middle2","R_Middle1"},{"R_Middle3","R_Middle2"},{"R_Middle4","R_Middle3"},
            {"R_Ring1","R_Wrist"},{"R_Ring2","R_Ring1"},{"R_Ring3","R_Ring2"},{"R_Ring4","R_Ring3"},
            {"R_Pinky1","R_Wrist"},{"R_Pinky2","R_Pinky1"},{"R_Pinky3","R_Pinky2"},{"R_Pinky4","R_Pinky3"},
            {"L_Thigh","Root"},{"L_Knee","L_Thigh"},{"L_Ankle","L_Knee"},{"L_Toe","L_Ankle"},{"L_Toe_End","L_Toe"},
            {"R_Thigh","Root"},{"R_Knee","R_Thigh"},{"R_Ankle","R_Knee"},{"R_Toe","R_Ankle"},{"R_Toe_End","R_Toe"},
            {"Tool1","R_Wrist"},{"Tool2","L_Wrist"},
        };
    }

    /// <summary>
    /// The live player's rig (bone names and bindposes) and the game's toon and skin materials,
    /// captured once from a player.
    /// </summary>
    public static class GameRigCache
    {
        /// <summary>Live body joints (Bones)</summary>
        public static string[] BodyBoneNames;
        /// <summary>Bindposes of the body mesh.</summary>
        public static Matrix4x4[] BodyBindposes;
        /// <summary>Live shoes joints (Shoe_Bones)</summary>
        public static string[] ShoeBoneNames;
        /// <summary>
        /// Bindposes of the shoes mesh, paired by index with ShoeBoneNames.
        /// </summary>
        public static Matrix4x4[] ShoeBindposes;

        /// <summary>A clone of the game's toon material from the body renderer.</summary>
        public static Material ToonTemplate;

        /// <summary>A clone of the game's skin material from the head renderer.</summary>
        public static Material SkinTemplate;

        /// <summary>
        /// Stays false until Capture sees a body material whose shader is named
        /// "Custom/ToonShader".
        /// </summary>
        public static bool HasToonTemplate => ToonTemplate != null;

        /// <summary>Capture the live player's rig and materials once (idempotent).</summary>
        public static void Capture(PlayerCosmeticsSwitcher sw)
        {
            // Each of the four captures has its own null guard, so a later call fills in whatever
            // an earlier call could not, such as shoes when the shoes renderer was missing at
            // first.
            if (sw == null) return;
            var body = sw.bodyRenderer;
            if (BodyBoneNames == null && body != null && body.sharedMesh != null && body.bones != null && body.bones.Length > 0)
            {
                // A null bone slot becomes "" rather than being dropped, so names stay
                // index-aligned with the bindposes captured beside them.
                BodyBoneNames = body.bones.Select(b => b != null ? b.name : "").ToArray();
                BodyBindposes = body.sharedMesh.bindposes;
            }
            var sr = sw.shoesRenderer;
            if (ShoeBoneNames == null && sr != null && sr.sharedMesh != null && sr.bones != null && sr.bones.Length > 0)
            {
                ShoeBoneNames = sr.bones.Select(b => b != null ? b.name : "").ToArray();
                ShoeBindposes = sr.sharedMesh.bindposes;
            }
            // The shader name must match exactly. Otherwise the template stays null, and the next
            // Capture call tries again.
            if (ToonTemplate == null && body != null && body.sharedMaterial != null
                && body.sharedMaterial.shader != null && body.sharedMaterial.shader.name == "Custom/ToonShader")
            {
                // Cloned so that later edits to the template and to the player's own material do
                // not affect each other.
                var t = new Material(body.sharedMaterial);
                // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from freeing the clone
                // while no scene object references it.
                t.name = "SBG_ToonTemplate"; t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                ToonTemplate = t;
                Plugin.Log.LogInfo("Captured the game's toon material for custom cosmetics.");
            }
            // The skin template has no shader check; any material on the head renderer is cloned.
            if (SkinTemplate == null && sw.headRenderer != null && sw.headRenderer.sharedMaterial != null)
            {
                var s = new Material(sw.headRenderer.sharedMaterial);
                s.name = "SBG_SkinTemplate"; s.hideFlags = HideFlags.DontUnloadUnusedAsset;
                SkinTemplate = s;
            }
        }
    }

    /// <summary>
    /// Dumps the game's own cosmetic asset data: the live player rig (bones + local rests + bindposes),
    /// the game's shader list, and every cosmetic's metadata once the catalog has loaded.
    /// </summary>
    public static class GameDataDumper
    {
        /// <summary>
        /// Dump files go in a folder under the BepInEx root, created on demand before each write.
        /// </summary>
        public static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "SBGCosmetics_Dump");

        /// <summary>
        /// These flags live for the whole process and are never reset, so each dump runs at most
        /// once per session.
        /// </summary>
        static bool _rigDone, _cosmeticsStarted;

        /// <summary>One-shot: dump the live player's rig.</summary>
        public static void DumpRig(PlayerCosmeticsSwitcher sw)
        {
            if (_rigDone || sw == null || sw.bodyRenderer == null) return;
            // Character previews are skipped without setting the flag, so a later real player can
            // still trigger the dump.
            if (sw.isCharacterPreview) return;
            // Set before the try, so a dump that throws is logged and not retried.
            _rigDone = true;
            try
            {
                Directory.CreateDirectory(Folder);
                // If the root or the renderer's mesh is missing, the resulting exception is caught
                // below and only logged.
                var root = Costume.CostumeSystem.RigRootOf(sw);
                var bones = root.Find("Bones");
                // The player's live rig, every bone with local rest + parent
                var skeleton = new JArray();
                // Walk records the "Bones" container itself with a null parent, then every
                // descendant depth-first.
                if (bones != null) Walk(bones, null, "", skeleton);
                // Each body bone's rest relative to the rig root, from the bindposes.
                var restInRoot = new JArray();
                var smr = sw.bodyRenderer;
                // Prefers the bindposes captured by GameRigCache, so both describe the same mesh.
                var bp = GameRigCache.BodyBindposes ?? smr.sharedMesh.bindposes;
                // Maps the renderer's local space into the rig root's local space.
                var toRoot = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                // Bounded by both lengths, so a count mismatch truncates the list instead of
                // throwing.
                for (int i = 0; i < smr.bones.Length && i < bp.Length; i++)
                {
                    // An inverse bindpose is the bone's bind transform in mesh space; composing it
                    // with toRoot puts it in root space. For example, with the renderer at the
                    // root and a bindpose translating by (0,-1,0), the bone rests at (0,1,0).
                    var m = toRoot * bp[i].inverse;
                    // Column 3 of the matrix holds the translation.
                    var p = (Vector3)m.GetColumn(3);
                    var q = m.rotation;
                    restInRoot.Add(new JObject {
                        ["name"] = smr.bones[i].name,
                        ["pos"] = new JArray { p.x, p.y, p.z },
                        ["rot"] = new JArray { q.x, q.y, q.z, q.w } });
                }
                var dump = new JObject {
                    ["game"] = Application.productName,
                    ["version"] = Application.version,
                    ["unity"] = Application.unityVersion,
                    ["skeleton"] = skeleton,
                    ["bodyBones"] = new JArray(smr.bones.Select(b => b.name).ToArray()),
                    ["shoeBones"] = sw.shoesRenderer != null ? new JArray(sw.shoesRenderer.bones.Select(b => b.name).ToArray()) : new JArray(),
                    ["restInRoot"] = restInRoot,
                    ["headCosmeticsRoot"] = sw.headRoot != null ? Costume.CostumeSystem.PathFrom(root, sw.headRoot) : null
                };
                // headCosmeticsRoot is written as JSON null when the switcher has no headRoot.
                File.WriteAllText(Path.Combine(Folder, "player_rig.json"), dump.ToString());
                // Every shader the game ships
                var shaders = UnityEngine.Resources.FindObjectsOfTypeAll<Shader>()
                    .Select(s => s.name).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n);
                // Only shaders loaded when this runs are found; names are de-duplicated and sorted
                // so the list is stable.
                File.WriteAllLines(Path.Combine(Folder, "shaders.txt"), shaders);
                Plugin.Log.LogInfo($"Dumped player rig to {Folder}");
            }
            catch (Exception e) { Plugin.Log.LogError($"Rig dump failed: {e}"); }
        }

        /// <summary>One-shot: after the catalog loads, write every cosmetic's metadata.</summary>
        public static void DumpCosmetics()
        {
            if (_cosmeticsStarted) return;
            // Set before the asynchronous load starts, so a second call made while loading does
            // not start another dump.
            _cosmeticsStarted = true;
            var locs = Addressables.LoadResourceLocationsAsync(AddressablesBridge.MetadataLabel, typeof(PlayerCosmeticsMetadata));
            locs.Completed += h => {
                try
                {
                    var arr = new JArray();
                    // Counts the outstanding loads. With no locations the handler returns at once
                    // and no file is written.
                    int pending = h.Result?.Count ?? 0;
                    if (pending == 0) { Addressables.Release(h); return; }
                    foreach (var loc in h.Result)
                    {
                        // Each location's primary key is passed back to Addressables to load that
                        // metadata asset.
                        var key = loc.PrimaryKey;
                        var o = Addressables.LoadAssetAsync<PlayerCosmeticsMetadata>(key);
                        // Each load decrements the shared counter, including one whose result is
                        // null, so the file is written once the last load finishes. Entries appear
                        // in completion order, not location order.
                        o.Completed += m => {
                            var md = m.Result;
                            // A null result is left out of the file. "model" is "" when the
                            // metadata has no model reference.
                            if (md != null)
                                arr.Add(new JObject {
                                    ["name"] = md.name,
                                    ["category"] = md.category.ToString(),
                                    ["guid"] = md.PersistentGuid,
                                    ["model"] = md.model != null ? md.model.AssetGUID : "",
                                    ["cost"] = md.cost,
                                    ["variations"] = md.variations?.Length ?? 0,
                                    ["custom"] = CosmeticRegistry.IsCustom(md)
                                });
                            Addressables.Release(m);
                            if (--pending == 0) {
                                Directory.CreateDirectory(Folder);
                                File.WriteAllText(Path.Combine(Folder, "game_cosmetics.json"), arr.ToString());
                                Plugin.Log.LogInfo($"Dumped {arr.Count} cosmetic metadata entries.");
                            }
                        };
                    }
                    Addressables.Release(h);
                }
                catch (Exception e) { Plugin.Log.LogError($"Cosmetics dump failed: {e}"); }
            };
        }

        /// <summary>
        /// Writes one JSON entry per transform with local position, rotation and scale. "parent"
        /// holds only the parent's name, while "path" joins names with "/" from the starting node,
        /// e.g. "Bones/Root/Spine1".
        /// </summary>
        static void Walk(Transform t, string parent, string path, JArray a)
        {
            var p = string.IsNullOrEmpty(path) ? t.name : path + "/" + t.name;
            a.Add(new JObject {
                ["name"] = t.name, ["parent"] = parent, ["path"] = p,
                ["pos"] = new JArray { t.localPosition.x, t.localPosition.y, t.localPosition.z },
                ["rot"] = new JArray { t.localRotation.x, t.localRotation.y, t.localRotation.z, t.localRotation.w },
                ["scale"] = new JArray { t.localScale.x, t.localScale.y, t.localScale.z }
            });
            // Pre-order recursion, so each parent entry precedes its children in the array.
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), t.name, p, a);
        }
    }
}
