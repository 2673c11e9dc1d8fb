// Stand-in for the Unity engine's AssetBundle. A bundle here is a zip file (format in README.md):
// .json/.txt entries are TextAssets, .png entries Texture2Ds (size from the PNG header), .mat
// entries Materials and .prefab entries GameObject hierarchies, both described in JSON.
// LoadFromFile on a file that isn't a zip returns null, as Unity does for a file it can't read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var b = new AssetBundle { name = Path.GetFileName(path) };
                // A missing path makes OpenRead throw FileNotFoundException, which is not caught.
                // Unity's LoadFromFile logs an error and returns null instead. Only a file that is
                // not a zip gives null here.
                using (var zip = ZipFile.OpenRead(path))
                    foreach (var e in zip.Entries.Where(e => e.Length > 0 || e.Name != ""))
                        using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); b._entries[e.FullName] = m.ToArray(); }
                return b;
            }
            catch (InvalidDataException) { return null; }
        }

        public T[] LoadAllAssets<T>() where T : Object =>
            _entries.Keys.Select(Load).OfType<T>().ToArray();

        /// <summary>By the entry's full path, or by its asset name (file name without extension).</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (_entries.ContainsKey(name)) return Load(name) as T;
            return _entries.Keys.Where(k => string.Equals(AssetName(k), name, StringComparison.OrdinalIgnoreCase))
                .Select(Load).OfType<T>().FirstOrDefault();
        }

        static string AssetName(string path) => Path.GetFileNameWithoutExtension(path);

        Object Load(string path)
        {
            if (_loaded.TryGetValue(path, out var o)) return o;
            var data = _entries[path];
            var ext = Path.GetExtension(path).ToLowerInvariant();
            string text() => System.Text.Encoding.UTF8.GetString(data);
            o = ext switch
            {
                ".json" or ".txt" => new TextAsset(text()),
                ".png" => ReadPng(data),
                ".mat" => ReadMaterial(JObject.Parse(text())),
                ".prefab" => ReadPrefab(JObject.Parse(text())),
                _ => null
            };
            if (o != null) { if (o.name == "") o.name = AssetName(path); _loaded[path] = o; }
            return o;
        }

        /// <summary>
        /// Only the width and height are read, as big-endian ints from the PNG header at bytes 16
        /// and 20. No pixel data is passed on, unlike a texture Unity loads from a bundle.
        /// </summary>
        static Texture2D ReadPng(byte[] d)
        {
            if (d.Length < 24 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return null;
            int be(int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
            return new Texture2D(be(16), be(20));
        }

        static float[] F(JToken t) => t?.Select(x => (float)x).ToArray();
        static Vector3 V3(JToken t, Vector3 def) { var f = F(t); return f == null ? def : new Vector3(f[0], f[1], f[2]); }
        static Color Col(JToken t) { var f = F(t); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }

        Material ReadMaterial(JToken j)
        {
            if (j.Type == JTokenType.String) return LoadAsset<Material>((string)j);
            var shaderName = (string)j["shader"] ?? "Standard";
            var m = new Material(Shader.Find(shaderName) ?? Shader.Create(shaderName, false)) { name = (string)j["name"] ?? "" };
            foreach (var p in (j["colors"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) m.SetColor(p.Name, Col(p.Value));
            foreach (var p in (j["floats"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) m.SetFloat(p.Name, (float)p.Value);
            foreach (var p in (j["textures"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) m.SetTexture(p.Name, LoadAsset<Texture2D>((string)p.Value));
            return m;
        }

        GameObject ReadPrefab(JObject j)
        {
            var root = ReadNode(j, null);
            // Renderers and the avatar refer to bones by path below the root, so they are read
            // once the whole hierarchy stands.
            Finish(j, root.transform, root.transform);
            return root;
        }

        static GameObject ReadNode(JObject j, Transform parent)
        {
            var go = new GameObject((string)j["name"] ?? "Node");
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = V3(j["position"], Vector3.zero);
            var r = F(j["rotation"]);
            t.localRotation = r == null ? Quaternion.identity : r.Length == 4 ? new Quaternion(r[0], r[1], r[2], r[3]) : Quaternion.Euler(r[0], r[1], r[2]);
            t.localScale = V3(j["scale"], Vector3.one);
            go.layer = (int?)j["layer"] ?? 0;
            foreach (JObject c in j["children"] ?? new JArray()) ReadNode(c, t);
            return go;
        }

        void Finish(JObject j, Transform t, Transform root)
        {
            var go = t.gameObject;
            Material[] mats(JToken r) => (r["materials"] ?? new JArray()).Select(ReadMaterial).ToArray();
            if (j["meshRenderer"] is JObject mr)
            {
                go.AddComponent<MeshFilter>().sharedMesh = ReadMesh(mr["mesh"], null, t);
                go.AddComponent<MeshRenderer>().sharedMaterials = mats(mr);
            }
            if (j["skinnedMeshRenderer"] is JObject sr)
            {
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.bones = (sr["bones"] ?? new JArray()).Select(b => root.Find((string)b)).ToArray();
                smr.rootBone = sr["rootBone"] != null ? root.Find((string)sr["rootBone"]) : smr.bones.FirstOrDefault();
                smr.sharedMesh = ReadMesh(sr["mesh"], smr.bones, t);
                smr.sharedMaterials = mats(sr);
            }
            if (j["particleRenderer"] is JObject pr) go.AddComponent<ParticleSystemRenderer>().sharedMaterials = mats(pr);
            if (j["humanBones"] is JObject hb)
            {
                var desc = new HumanDescription
                {
                    human = hb.Properties().Select(p => new HumanBone { humanName = p.Name, boneName = Path.GetFileName((string)p.Value), limit = new HumanLimit { useDefaultValues = true } }).ToArray(),
                    skeleton = go.GetComponentsInChildren<Transform>(true).Select(x => new SkeletonBone { name = x.name, position = x.localPosition, rotation = x.localRotation, scale = x.localScale }).ToArray(),
                };
                go.AddComponent<Animator>().avatar = AvatarBuilder.BuildHumanAvatar(go, desc);
            }
            int i = 0;
            foreach (JObject c in j["children"] ?? new JArray()) Finish(c, t.GetChild(i++), root);
        }

        /// <summary>
        /// vertices/normals [x,y,z,...], uv [u,v,...], triangles, boneWeights [[bone, weight, ...] per
        /// vertex]; bind poses are taken from the bones as they stand (the rest pose).
        /// </summary>
        static Mesh ReadMesh(JToken j, Transform[] bones, Transform owner)
        {
            if (j == null) return null;
            Vector3[] v3(JToken t) { var f = F(t) ?? new float[0]; return Enumerable.Range(0, f.Length / 3).Select(i => new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2])).ToArray(); }
            var uv = F(j["uv"]) ?? new float[0];
            var m = new Mesh
            {
                name = (string)j["name"] ?? owner.name,
                vertices = v3(j["vertices"]),
                normals = v3(j["normals"]),
                uv = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray(),
                triangles = j["triangles"]?.Select(x => (int)x).ToArray() ?? new int[0],
            };
            if (j["boneWeights"] is JArray bw)
                m.boneWeights = bw.Select(w =>
                {
                    var f = F(w); float g(int k) => k < f.Length ? f[k] : 0f;
                    return new BoneWeight { boneIndex0 = (int)g(0), weight0 = g(1), boneIndex1 = (int)g(2), weight1 = g(3), boneIndex2 = (int)g(4), weight2 = g(5), boneIndex3 = (int)g(6), weight3 = g(7) };
                }).ToArray();
            // Unity keeps a mesh's stored bind poses. Here each one is the bone's
            // worldToLocalMatrix times the owner's localToWorldMatrix at load time, so they match
            // only the hierarchy as it stands right after ReadNode.
            if (bones != null)
                m.bindposes = bones.Select(b => b == null ? Matrix4x4.identity : b.worldToLocalMatrix * owner.localToWorldMatrix).ToArray();
            m.RecalculateBounds();
            return m;
        }
    }
}
