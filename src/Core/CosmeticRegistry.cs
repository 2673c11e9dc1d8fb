/*
 * Finds bundle files in folders, reads the JSON manifests stored inside them, and turns each
 * manifest into a game cosmetics metadata object with its icon, price, team limits, slot rules and
 * colour variants. Each accepted cosmetic is published in static lookup tables: by id, by
 * persistent guid, by model key, and by each variant texture key. Resolve answers later lookups
 * against those tables: metadata by guid, the model by model key, and textures by their own keys.
 * The model itself is built only on its first request. Register must therefore run before Resolve.
 * Whether materials can be fixed at build time depends on GameRigCache.HasToonTemplate; if they
 * cannot, Resolve fixes them on a later request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using SBGCosmetics.API;
using SBGCosmetics.Patches;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SBGCosmetics.Core
{
    /// <summary>Turns manifests found in bundle files into the metadata objects the game stands on.</summary>
    public static class CosmeticRegistry
    {
        /// <summary>
        /// Used both for files on disk and for the names of manifest TextAssets inside a bundle, so
        /// a manifest asset must end in this suffix to be read.
        /// </summary>
        public const string BundleExtension = ".sbgcos";

        /// <summary>
        /// Raised after a cosmetic is in every table; an exception from a handler is logged and
        /// does not undo the registration.
        /// </summary>
        public static event Action<CustomCosmetic> Registered;

        /// <summary>
        /// All keeps registration order. ById ignores case, so "Cap" and "cap" count as the same id
        /// and the second is rejected. The guid and model-key tables compare ordinally.
        /// </summary>
        public static readonly List<CustomCosmetic> All = new List<CustomCosmetic>();
        public static readonly Dictionary<string, CustomCosmetic> ById = new Dictionary<string, CustomCosmetic>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, CustomCosmetic> ByGuid = new Dictionary<string, CustomCosmetic>();
        public static readonly Dictionary<string, CustomCosmetic> ByModelKey = new Dictionary<string, CustomCosmetic>();
        /// <summary>
        /// Maps each variant texture key to the cosmetic whose Keyed dictionary holds the texture,
        /// so Resolve finds the owner with one lookup.
        /// </summary>
        public static readonly Dictionary<string, CustomCosmetic> KeyedOwner = new Dictionary<string, CustomCosmetic>();

        /// <summary>
        /// The metadata instances created by Register; IsCustom tests membership here instead of
        /// reading the guid.
        /// </summary>
        private static readonly HashSet<PlayerCosmeticsMetadata> _metadata = new HashSet<PlayerCosmeticsMetadata>();
        /// <summary>
        /// Every bundle opened successfully is kept here, including bundles that yielded no
        /// cosmetics.
        /// </summary>
        private static readonly List<AssetBundle> _bundles = new List<AssetBundle>();
        /// <summary>
        /// Harmony field refs that read and write private fields of game types; Register writes the
        /// guid and face flags, TryGetByMetadata reads the guid back.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCosmeticsMetadata, string> PersistentGuidRef = AccessTools.FieldRefAccess<PlayerCosmeticsMetadata, string>("persistentGuid");
        private static readonly AccessTools.FieldRef<PlayerCosmeticFaceFeature, PlayerCosmeticFaceFeature.Flags> FaceFlagsRef = AccessTools.FieldRefAccess<PlayerCosmeticFaceFeature, PlayerCosmeticFaceFeature.Flags>("features");
        private static Transform _templateHolder;

        public static bool IsCustom(PlayerCosmeticsMetadata m) => m != null && _metadata.Contains(m);
        public static bool IsCustomKey(string metadataKey) => metadataKey != null && ByGuid.ContainsKey(metadataKey);

        /// <summary>
        /// Looks up by the guid stored in the object, then requires the registered metadata to be
        /// this same instance. If the guid matches but the instance differs, it returns false while
        /// c still holds the found cosmetic, so callers must test the return value.
        /// </summary>
        public static bool TryGetByMetadata(PlayerCosmeticsMetadata m, out CustomCosmetic c)
        {
            c = null;
            if (m == null) return false;
            string key = PersistentGuidRef(m);
            return key != null && ByGuid.TryGetValue(key, out c) && c.Metadata == m;
        }

        public static Transform TemplateHolder
        {
            get
            {
                // Unity's overloaded null test also treats a destroyed holder as null, so a
                // destroyed holder is created again.
                if (_templateHolder == null)
                {
                    var go = new GameObject("SBGCosmetics_Templates");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    // An inactive parent keeps every template under it inactive in the hierarchy,
                    // so templates neither render nor run behaviours. DontDestroyOnLoad keeps them
                    // across scene loads.
                    go.SetActive(false);
                    _templateHolder = go.transform;
                }
                return _templateHolder;
            }
        }

        /// <summary>Loads everything found in the given folders (each .sbgcos is an AssetBundle holding a manifest and the content behind it).</summary>
        public static void ScanFolders(IEnumerable<string> folders)
        {
            // Blank paths, missing folders and exact duplicates are dropped; the search includes
            // subfolders.
            var files = new List<string>();
            foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f)).Distinct())
                files.AddRange(Directory.EnumerateFiles(folder, "*" + BundleExtension, SearchOption.AllDirectories));

            // File paths are deduplicated ignoring case and sorted, so load order, and with it
            // which duplicate id wins, stays the same from run to run.
            foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                LoadBundle(file);

            Plugin.Log.LogInfo($"Loaded {All.Count} custom cosmetic(s) from {files.Count} bundle(s).");
        }

        /// <summary>Loads a .sbgcos bundle and registers every manifest inside. Returns how many where registered.</summary>
        public static int LoadBundle(string path)
        {
            AssetBundle bundle;
            // A throw or a null result rejects the file with 0; the bundle is recorded only once
            // it has opened.
            try { bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception e) { Plugin.Log.LogError($"{Path.GetFileName(path)}: {e.Message}"); return 0; }
            if (bundle == null) { Plugin.Log.LogError($"{Path.GetFileName(path)}: not an AssetBundle, built for another Unity version, or already loaded."); return 0; }
            _bundles.Add(bundle);

            int count = 0;
            // Only TextAssets whose names end in the bundle extension are manifests. A manifest
            // that fails to deserialize or register is logged and skipped, and the loop continues
            // with the rest.
            foreach (var asset in bundle.LoadAllAssets<TextAsset>())
            {
                if (asset == null || !asset.name.EndsWith(BundleExtension, StringComparison.OrdinalIgnoreCase)) continue;
                CosmeticManifest m;
                try { m = JsonConvert.DeserializeObject<CosmeticManifest>(asset.text); }
                catch (Exception e) { Plugin.Log.LogError($"{Path.GetFileName(path)}/{asset.name}: bad manifest ({e.Message})"); continue; }
                try { if (Register(m, bundle, path) != null) count++; }
                catch (Exception e) { Plugin.Log.LogError($"{Path.GetFileName(path)}/{m?.Id}: {e}"); }
            }
            if (count == 0) Plugin.Log.LogWarning($"{Path.GetFileName(path)} contains no cosmetic manifests.");
            return count;
        }

        /// <summary>
        /// Rejections return null before any table is touched: a missing id, a duplicate id, an
        /// unknown category, or a missing prefab or face texture. A format above 1 only warns and
        /// continues. The cosmetic is added to the tables only at the end, after every asset has
        /// been resolved.
        /// </summary>
        public static CustomCosmetic Register(CosmeticManifest m, AssetBundle bundle, string source)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.Id)) { Plugin.Log.LogError($"{source}: manifest without id."); return null; }
            if (m.Format > 1)
                Plugin.Log.LogWarning($"{m.Id}: manifest format {m.Format} is newer than this plugin understands (1). Update SBGCosmetics.");
            if (ById.ContainsKey(m.Id)) { Plugin.Log.LogWarning($"{m.Id}: duplicate id, skipped ({source})."); return null; }
            if (!CustomCosmetic.TryParseCategory(m.Category, out var cat)) { Plugin.Log.LogError($"{m.Id}: unknown category '{m.Category}'."); return null; }

            // Both keys come from CustomCosmetic.Key with different prefixes and the same id,
            // which keeps a cosmetic's guid and model key apart.
            var c = new CustomCosmetic
            {
                Manifest = m, Bundle = bundle, SourceFile = source, Category = cat,
                PersistentGuid = CustomCosmetic.Key("sbgcos", m.Id),
                ModelKey = CustomCosmetic.Key("sbgcos-model", m.Id),
            };
            c.Icon = LoadSprite(bundle, m.Icon);
            // A missing icon is only a warning; only costumes get a generated fallback, and other
            // categories keep a null icon.
            if (c.Icon == null)
            {
                Plugin.Log.LogWarning($"{m.Id}: no icon in the bundle (use 'Render Icon' in the SDK).");
                if (cat == CosmeticCategory.Costume)
                    c.Icon = GeneratedIcons.Costume;
            }

            // Non-face categories need a prefab, which BuildModel copies later. A face feature is
            // created here and becomes ModelAsset at once, so Resolve never sends it to
            // BuildModel.
            if (!CustomCosmetic.IsFaceFeature(cat))
            {
                c.Prefab = Load<GameObject>(bundle, m.Prefab);
                if (c.Prefab == null) { Plugin.Log.LogError($"{m.Id}: prefab '{m.Prefab}' not found in bundle."); return null; }
            }
            else
            {
                var tex = Load<Texture2D>(bundle, m.Texture);
                if (tex == null) { Plugin.Log.LogError($"{m.Id}: face texture '{m.Texture}' not found."); return null; }
                var f = ScriptableObject.CreateInstance<PlayerCosmeticFaceFeature>();
                f.name = "SBG_" + m.Id;
                // Keeps this object created at run time from being freed by
                // Resources.UnloadUnusedAssets while nothing in a scene refers to it.
                f.hideFlags = HideFlags.DontUnloadUnusedAsset;
                f.texture = tex;
                f.mask = Load<Texture2D>(bundle, m.Mask);
                FaceFlagsRef(f) = (PlayerCosmeticFaceFeature.Flags)m.FaceFlags;
                c.ModelAsset = f;
            }

            var md = ScriptableObject.CreateInstance<PlayerCosmeticsMetadata>();
            md.name = m.DisplayName ?? m.Id;
            md.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The game's model reference carries ModelKey, and that key is what Resolve uses to
            // build and return the model.
            md.model = new AssetReference(c.ModelKey);
            md.category = CustomCosmetic.ToGame(cat);
            md.icon = c.Icon;
            // Negative prices become 0, e.g. -50 gives 0; with credits turned off in config every
            // price is 0.
            md.cost = Plugin.CfgUseCredits.Value ? Math.Max(0, m.Cost) : 0;
            md.allowedTeams = ParseTeams(m.Teams);
            md.allowedInFreeForAll = m.AllowedInFreeForAll;
            // Uses Credit if it is set. Otherwise, with tooltips enabled, it falls back to Author,
            // then DisplayName, then Id; with tooltips disabled it is an empty string.
            md.externalIpCredit = !string.IsNullOrWhiteSpace(m.Credit) ? m.Credit : (Plugin.CfgTooltips.Value ? (!string.IsNullOrWhiteSpace(m.Author) ? m.Author : (m.DisplayName ?? m.Id)) : "");
            md.unlockedByAchievment = false;
            // An empty or missing list allows the five listed slots; a non-empty list replaces
            // them.
            md.allowedCosmetics = ParseSlots(m.AllowedCosmetics, PlayerCosmeticObject.ModelSlot.Head | PlayerCosmeticObject.ModelSlot.EyeWear | PlayerCosmeticObject.ModelSlot.FaceWear | PlayerCosmeticObject.ModelSlot.HatWear | PlayerCosmeticObject.ModelSlot.BodyWear);
            // Written so TryGetByMetadata can map the object back to its cosmetic.
            PersistentGuidRef(md) = c.PersistentGuid;

            var variations = new List<PlayerCosmeticsMetadata.Variation>();
            var variationList = m.Variations ?? new List<VariationManifest>();
            for (int i = 0; i < variationList.Count; i++)
            {
                var v = variationList[i];
                var vr = new PlayerCosmeticsMetadata.Variation
                {
                    materialIndex = v.MaterialIndex,
                    tintColor = v.Tint != null && v.Tint.All(x => x == 0f) ? Color.white : Col(v.Tint, Color.white),
                    emissiveColor = Col(v.Emissive, Color.black),
                    menuColor = Col(v.MenuColor, Color.white),
                    allowedTeams = ParseTeams(v.Teams),
                    allowedInFreeForAll = v.AllowedInFreeForAll,
                    overrideParticleSystemColor = false,
                    textureOverride = new AssetReferenceTexture2D(KeyTexture(c, bundle, v.Texture, "v" + i)),
                    emissiveOverride = new AssetReferenceTexture2D(KeyTexture(c, bundle, v.EmissiveTexture, "v" + i + "e")),
                };
                variations.Add(vr);

                // One list is added per variant even when it is empty, so VariationExtras[i]
                // always belongs to variant i.
                var extras = new List<KeyValuePair<string, Texture2D>>();
                foreach (var ot in v.OtherMaterials ?? new List<VariationTextureManifest>())
                {
                    // Entries lacking a material name or a texture path, or whose texture is
                    // missing, are skipped; the rest of the variant still stands.
                    if (ot == null || string.IsNullOrWhiteSpace(ot.Material) || string.IsNullOrWhiteSpace(ot.Texture)) continue;
                    var tex = Load<Texture2D>(bundle, ot.Texture);
                    if (tex == null) { Plugin.Log.LogWarning($"{c.Id}: variation {i} texture '{ot.Texture}' not found."); continue; }
                    extras.Add(new KeyValuePair<string, Texture2D>(ot.Material, tex));
                }
                c.VariationExtras.Add(extras);
            }
            md.variations = variations.ToArray();
            c.Metadata = md;

            All.Add(c);
            ById[m.Id] = c; ByGuid[c.PersistentGuid] = c; ByModelKey[c.ModelKey] = c;
            // Every texture key that KeyTexture stored during this call now leads back to this
            // cosmetic.
            foreach (var k in c.Keyed.Keys) KeyedOwner[k] = c;
            _metadata.Add(md);

            Plugin.Log.LogInfo($"Registered {cat} '{c.DisplayName}' ({m.Id}) key {c.PersistentGuid}");
            try { Registered?.Invoke(c); } catch (Exception e) { Plugin.Log.LogError(e); }
            return c;
        }

        /// <summary>
        /// Returns an empty key when the path is blank or the texture is missing. Otherwise it
        /// stores the texture in c.Keyed under a key built from "sbgcos-" plus the salt and the id,
        /// e.g. salt "v2e" for variant 2's emissive texture.
        /// </summary>
        private static string KeyTexture(CustomCosmetic c, AssetBundle b, string path, string salt)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var tex = Load<Texture2D>(b, path);
            if (tex == null) { Plugin.Log.LogWarning($"{c.Id}: texture '{path}' not found."); return ""; }
            var key = CustomCosmetic.Key("sbgcos-" + salt, c.Id);
            c.Keyed[key] = tex;
            return key;
        }

        /// <summary>Addressables resource provider: serves what we registered, builds the model the first time it is needed.</summary>
        public static object Resolve(string key, Type requested)
        {
            // Lookup order is guid, then model key, then texture key; an unknown key gives null.
            if (ByGuid.TryGetValue(key, out var c)) return c.Metadata;
            if (ByModelKey.TryGetValue(key, out c))
            {
                // The model is built on first request. If it was built before the toon template
                // existed, it is fixed once now, and costumes also fix their prefab. A face
                // feature is not a GameObject, so it is returned unchanged.
                if (c.ModelAsset == null) BuildModel(c);
                else if (!c.MaterialsFixed && GameRigCache.HasToonTemplate && c.ModelAsset is GameObject prefab)
                {
                    ShaderFixer.FixRenderers(prefab, c.Manifest.Materials);
                    if (c.IsCostume) ShaderFixer.FixRenderers(c.Prefab, c.Manifest.Materials);
                    c.MaterialsFixed = true;
                }
                return c.ModelAsset;
            }
            if (KeyedOwner.TryGetValue(key, out c) && c.Keyed.TryGetValue(key, out var o)) return o;
            return null;
        }

        /// <summary>
        /// Body and shoes get a fresh skinned renderer, and costumes get an empty body-slot
        /// placeholder. Every other category copies the prefab and bakes, tags, places, scales and
        /// slot-configures it before fixing shaders. MaterialsFixed records whether the toon
        /// template was available, so Resolve can finish the job later.
        /// </summary>
        private static void BuildModel(CustomCosmetic c)
        {
            GameObject template;
            switch (c.Category)
            {
                case CosmeticCategory.Body:
                case CosmeticCategory.Shoes: template = SkinnedTemplate(c); break;
                case CosmeticCategory.Costume: template = CostumeTemplate(c); break;
                default:
                    // The copy is parented under the inactive holder with local coordinates kept,
                    // so it never becomes active.
                    template = UnityEngine.Object.Instantiate(c.Prefab, TemplateHolder, false); template.name = c.Prefab.name;
                    BakeSkinnedRenderers(template, c.Id);
                    template.AddComponent<SBGCustomModel>().CosmeticId = c.Id;
                    // Placement runs before scale, so offsets are scaled too, e.g. an offset of
                    // 0.1 with scale 2 ends at 0.2.
                    ApplyModelPlacement(template, c.Manifest.ModelCenter, c.Manifest.ModelRotation, c.Manifest.ModelOffset);
                    ApplyModelScale(template, c.Manifest.ModelScale);
                    if (CustomCosmetic.IsHeadSlot(c.Category)) SetupHeadSlot(c, template);
                    ShaderFixer.FixRenderers(template, c.Manifest.Materials);
                    break;
            }
            c.ModelAsset = template;
            c.MaterialsFixed = GameRigCache.HasToonTemplate;
        }

        /// <summary>
        /// Converts SkinnedMeshRenderers to static MeshRenderers by baking, because the game needs a
        /// MeshRenderer. A static mesh also has to leave the space a skin weighted it to and reach the
        /// space of the template root.
        /// </summary>
        private static void BakeSkinnedRenderers(GameObject template, string id)
        {
            var templateRoot = template.transform;
            foreach (var smr in template.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A skinned renderer without a mesh is removed, since it cannot be baked.
                if (smr.sharedMesh == null) { UnityEngine.Object.DestroyImmediate(smr); continue; }

                var baked = new Mesh { name = smr.sharedMesh.name + "_baked" };
                // Baking with scale applied gives vertices in the renderer's local frame. Adding
                // the renderer's world rotation and position, then inverting the root transform,
                // expresses them in root space.
                smr.BakeMesh(baked, true);
                var tr = smr.transform;
                var verts = baked.vertices;
                var normals = baked.normals;
                var tangents = baked.tangents;
                for (int i = 0; i < verts.Length; i++) verts[i] = templateRoot.InverseTransformPoint(tr.position + tr.rotation * verts[i]);
                // Normals and tangents are only rotated, then renormalized; the tangent's w, its
                // handedness, is kept.
                for (int i = 0; i < normals.Length; i++) normals[i] = templateRoot.InverseTransformDirection(tr.rotation * normals[i]).normalized;
                for (int i = 0; i < tangents.Length; i++)
                {
                    Vector3 d = templateRoot.InverseTransformDirection(tr.rotation * new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                    tangents[i] = new Vector4(d.x, d.y, d.z, tangents[i].w);
                }
                baked.vertices = verts;
                // These are assigned only when the counts match the vertices, which skips a mesh
                // that had no normals or tangents.
                if (normals.Length == verts.Length) baked.normals = normals;
                if (tangents.Length == verts.Length) baked.tangents = tangents;
                baked.RecalculateBounds();

                // The static copy goes directly under the root, because the vertices are already
                // in root space. It copies the layer, active state, materials and shadow settings.
                // The original object remains, with its renderer destroyed.
                var host = new GameObject(smr.gameObject.name);
                host.layer = smr.gameObject.layer;
                host.SetActive(smr.gameObject.activeSelf);
                host.transform.SetParent(templateRoot, false);
                host.AddComponent<MeshFilter>().sharedMesh = baked;
                var mr = host.AddComponent<MeshRenderer>();
                mr.sharedMaterials = smr.sharedMaterials;
                mr.shadowCastingMode = smr.shadowCastingMode;
                mr.receiveShadows = smr.receiveShadows;
                UnityEngine.Object.DestroyImmediate(smr);
                Plugin.Log.LogInfo($"{id}: converted skinned mesh '{host.name}' to a static mesh (the game needs a MeshRenderer).");
            }
        }

        /// <summary>
        /// Shifts and spins the children and the root mesh about a point, then moves them by an offset.
        /// </summary>
        private static void ApplyModelPlacement(GameObject template, float[] center, float[] rotation, float[] offset)
        {
            // Rotation is read as x, y, z, w. A short or missing array gives a zero or identity
            // value, and when all three are near zero or identity nothing is changed.
            var pivot = center != null && center.Length >= 3 ? new Vector3(center[0], center[1], center[2]) : Vector3.zero;
            var spin = rotation != null && rotation.Length >= 4 ? new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]) : Quaternion.identity;
            var move = offset != null && offset.Length >= 3 ? new Vector3(offset[0], offset[1], offset[2]) : Vector3.zero;
            if (pivot.sqrMagnitude < 1E-10f && move.sqrMagnitude < 1E-10f && Quaternion.Angle(spin, Quaternion.identity) < 0.01f) return;
            spin = Quaternion.Normalize(spin);

            var templateRoot = template.transform;
            for (int i = 0; i < templateRoot.childCount; i++)
            {
                var child = templateRoot.GetChild(i);
                // Each child's position becomes R(p - pivot) + offset. E.g. pivot (0,1,0) with 90°
                // about Y moves a child at (1,1,0) to (0,0,-1), so the pivot ends at the origin.
                child.localPosition = spin * (child.localPosition - pivot) + move;
                child.localRotation = spin * child.localRotation;
            }

            var filter = template.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                // A mesh on the root itself is copied before editing, so the bundle's shared mesh
                // stays as it was. Its vertices get the same pivot, rotation and offset as the
                // children.
                var moved = UnityEngine.Object.Instantiate(filter.sharedMesh);
                moved.name = filter.sharedMesh.name;
                var verts = moved.vertices;
                for (int i = 0; i < verts.Length; i++) verts[i] = spin * (verts[i] - pivot) + move;
                moved.vertices = verts;
                var normals = moved.normals; for (int i = 0; i < normals.Length; i++) normals[i] = spin * normals[i];
                if (normals.Length == verts.Length) moved.normals = normals;
                var tangents = moved.tangents;
                for (int i = 0; i < tangents.Length; i++) { Vector3 d = spin * new Vector3(tangents[i].x, tangents[i].y, tangents[i].z); tangents[i] = new Vector4(d.x, d.y, d.z, tangents[i].w); }
                if (tangents.Length == verts.Length) moved.tangents = tangents;
                moved.RecalculateBounds();
                filter.sharedMesh = moved;
            }
        }

        /// <summary>
        /// Grows or shrinks the model: the root itself when it renders or has no children, otherwise
        /// each child's position and size.
        /// </summary>
        private static void ApplyModelScale(GameObject template, float scale)
        {
            // Zero, negative and near-1 scales are ignored.
            if (scale <= 0f || Mathf.Approximately(scale, 1f)) return;
            var templateRoot = template.transform;
            // A rendering root or a root without children is scaled directly. Otherwise each
            // child's position and size are multiplied, e.g. scale 2 moves a child at (0,0.5,0) to
            // (0,1,0) and doubles it, while the root's scale stays 1.
            if (templateRoot.GetComponent<Renderer>() != null || templateRoot.childCount == 0)
            {
                templateRoot.localScale *= scale;
                return;
            }
            for (int i = 0; i < templateRoot.childCount; i++)
            {
                var child = templateRoot.GetChild(i);
                child.localPosition *= scale;
                child.localScale *= scale;
            }
        }

        private static void SetupHeadSlot(CustomCosmetic c, GameObject template)
        {
            // Reuses a PlayerCosmeticObject that the prefab already has, else adds one. Disabled
            // slots default to none and allowed cosmetics default to every bit; a null
            // texture-override array becomes empty.
            if (!template.TryGetComponent<PlayerCosmeticObject>(out var pco)) pco = template.AddComponent<PlayerCosmeticObject>();
            pco.modelDisable = ParseSlots(c.Manifest.ModelDisable, PlayerCosmeticObject.ModelSlot.None);
            pco.allowedCosmetics = ParseSlots(c.Manifest.AllowedCosmetics, (PlayerCosmeticObject.ModelSlot)(~0)); // all
            pco.baseTextureOverrides = pco.baseTextureOverrides ?? new PlayerCosmeticObject.TextureOverride[0];
            pco.requireSkinColorTint = c.Manifest.RequireSkinColorTint;
            pco.skinColorTintMaterialIndex = c.Manifest.SkinColorTintMaterialIndex;
        }

        /// <summary>Copies the mesh and materials of a body-wearable prefab onto a new skinned renderer.</summary>
        private static GameObject SkinnedTemplate(CustomCosmetic c)
        {
            SkinnedMeshRenderer source = null;
            // The manifest may name a renderer by its path under the prefab root. If that fails,
            // the first skinned renderer is used, including inactive ones.
            if (!string.IsNullOrEmpty(c.Manifest.Renderer))
            {
                var t = c.Prefab.transform.Find(c.Manifest.Renderer);
                if (t != null) source = t.GetComponent<SkinnedMeshRenderer>();
            }
            if (source == null) source = c.Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);

            var go = new GameObject(c.Prefab.name);
            go.transform.SetParent(TemplateHolder, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            // Without a source it logs and returns the object with an empty renderer, so
            // registration still yields a model.
            if (source == null) { Plugin.Log.LogError($"{c.Id}: no SkinnedMeshRenderer in the prefab."); return go; }

            // Shoes pass true as the remapper's shoes argument; body passes false.
            bool shoes = c.Category == CosmeticCategory.Shoes;
            smr.sharedMesh = BodyMeshRemapper.ForGame(c, source.sharedMesh, shoes);
            // Materials are copied so shader fixing leaves the bundle's materials alone; null
            // slots stay null.
            var mats = source.sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name }).ToArray();
            smr.sharedMaterials = mats;
            ShaderFixer.FixMaterials(mats, c.Manifest.Materials);
            return go;
        }

        private static GameObject CostumeTemplate(CustomCosmetic c)
        {
            // The body slot receives an empty mesh that carries the game's bind poses when they
            // are known, plus one material. The costume's visible parts are the prefab itself,
            // whose renderers are fixed in place.
            var body = new GameObject(c.Prefab.name + "_BodySlot");
            body.transform.SetParent(TemplateHolder, false);
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            var empty = new Mesh { name = "SBG_CostumeEmpty" };
            if (GameRigCache.BodyBindposes != null) empty.bindposes = GameRigCache.BodyBindposes;
            smr.sharedMesh = empty;
            smr.sharedMaterials = new[] { GameRigCache.ToonTemplate != null ? new Material(GameRigCache.ToonTemplate) : new Material(Shader.Find("Universal Render Pipeline/Lit")) };

            ShaderFixer.FixRenderers(c.Prefab, c.Manifest.Materials);
            return body;
        }

        // ---- helpers ---------------------------------------------------------------------------

        public static T Load<T>(AssetBundle b, string path) where T : UnityEngine.Object
        {
            // Tries the path as given, then lower-cased, then the bare file name, e.g.
            // "Assets/Hats/Cap.prefab", then "assets/hats/cap.prefab", then "Cap". A blank path, a
            // null bundle or any exception yields null.
            if (b == null || string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var asset = b.LoadAsset<T>(path);
                if (asset == null) asset = b.LoadAsset<T>(path.ToLowerInvariant());
                if (asset == null) asset = b.LoadAsset<T>(Path.GetFileNameWithoutExtension(path));
                return asset;
            }
            catch { return null; }
        }

        private static Sprite LoadSprite(AssetBundle b, string path)
        {
            // A Sprite asset is preferred; otherwise the texture is wrapped with a centred pivot.
            var s = Load<Sprite>(b, path);
            if (s != null) return s;
            var t = Load<Texture2D>(b, path);
            if (t == null) return null;
            // Pixels per unit of width/1.44 makes every icon 1.44 units wide, e.g. 256 px gives
            // about 177.8 ppu. The Max with 1 avoids zero for an empty texture.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), Mathf.Max(t.width, 1) / 1.44f);
        }

        private static Color Col(float[] v, Color def)
        {
            // Fewer than three values gives the default; with exactly three, alpha is 1, e.g.
            // [1,0,0] is opaque red.
            if (v == null || v.Length < 3) return def;
            return new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f);
        }

        public static PlayerCosmeticsMetadata.TeamFlags ParseTeams(string s)
        {
            // Missing means "both". Matching ignores case and surrounding spaces, and any unknown
            // word sets every team bit.
            var value = (s ?? "both").Trim().ToLowerInvariant();
            switch (value)
            {
                case "red": return PlayerCosmeticsMetadata.TeamFlags.Red;
                case "blue": return PlayerCosmeticsMetadata.TeamFlags.Blue;
                case "neither":
                case "none": return PlayerCosmeticsMetadata.TeamFlags.None;
                default: return (PlayerCosmeticsMetadata.TeamFlags)(~0);
            }
        }

        public static PlayerCosmeticObject.ModelSlot ParseSlots(List<string> names, PlayerCosmeticObject.ModelSlot def)
        {
            // A null or empty list gives the default, and unknown names are skipped. A list in
            // which no name is recognized gives None, not the default.
            if (names == null || names.Count == 0) return def;
            var result = PlayerCosmeticObject.ModelSlot.None;
            foreach (var n in names)
                if (Enum.TryParse(n?.Trim(), true, out PlayerCosmeticObject.ModelSlot slot)) result |= slot;
            return result;
        }
    }
}
