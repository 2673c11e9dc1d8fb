/*
 * Turns the game's body armature into a Humanoid skeleton and avatar, and re-poses Humanoid models
 * into a T-pose. Map ties each Humanoid slot to a game bone name. BuildProxy creates a transform
 * hierarchy from rest bones, ApplyTPose rotates the proxy's limbs, and BuildAvatar records that
 * posed hierarchy with the mapped bones. TPoseAvatar applies similar posing to a model through its
 * existing avatar's bone names, rebuilds the avatar and then restores the model's rotations.
 * ModelBones resolves a model's Humanoid slots to transforms, and MeasureHeight finds the top of
 * its visible geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBGCosmetics.Core;
using UnityEngine;

namespace SBGCosmetics.Costume
{
    /// <summary>Reduces a game body armature to the bones a Humanoid rig needs.</summary>
    public static class GameHumanoid
    {
        public const float GolferHeight = 1.8f;

        /// <summary>Height of a pose: the highest vertex of all visible geometry in the root's own
        /// local space, or 0 when there is none.</summary>
        public static float MeasureHeight(Transform root)
        {
            // Starts at negative infinity so that any sample wins; if it is still there at the
            // end, nothing was measured and 0 is returned.
            float top = float.NegativeInfinity;
            // One scratch mesh is reused by every BakeMesh call and destroyed once the loop ends.
            var mesh = new Mesh();
            // Includes inactive renderers; renderers that are neither skinned nor plain mesh
            // renderers are ignored.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer s && s.sharedMesh != null)
                {
                    // Bakes the current skinned pose, so the height follows the pose the model is
                    // in rather than its bind pose.
                    s.BakeMesh(mesh, true);
                    var v = mesh.vertices;
                    // The bake keeps the renderer's scale in the vertices, so only its position
                    // and rotation are added back.
                    var toRoot = root.worldToLocalMatrix * Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one);
                    // Samples every third vertex, moving each from the renderer's space into root
                    // space before taking its y, so the result can sit slightly below the highest
                    // vertex.
                    for (int i = 0; i < v.Length; i += 3) top = Mathf.Max(top, toRoot.MultiplyPoint3x4(v[i]).y);
                }
                else if (r is MeshRenderer)
                    top = Mathf.Max(top, root.InverseTransformPoint(r.bounds.max).y);  // single axis: AABB max is enough
            }
            UnityEngine.Object.DestroyImmediate(mesh);
            return float.IsNegativeInfinity(top) ? 0f : top;
        }

        /// <summary>Humanoid slot -> game-rig bone name. Spine1/Spine2/Chest fill the three humanoid
        /// spine slots.</summary>
        public static readonly KeyValuePair<HumanBodyBones, string>[] Map = new[]
        {
            P(HumanBodyBones.Hips, "Root"),
            P(HumanBodyBones.Spine,"Spine1"), P(HumanBodyBones.Chest,"Spine2"), P(HumanBodyBones.UpperChest,"Chest"),
            P(HumanBodyBones.Neck,"Neck"), P(HumanBodyBones.Head,"Head"),
            P(HumanBodyBones.LeftShoulder,"L_Clav"),  P(HumanBodyBones.LeftUpperArm,"L_Shoulder"),
            P(HumanBodyBones.LeftLowerArm,"L_Forearm"), P(HumanBodyBones.LeftHand,"L_Wrist"),
            P(HumanBodyBones.RightShoulder,"R_Clav"), P(HumanBodyBones.RightUpperArm,"R_Shoulder"),
            P(HumanBodyBones.RightLowerArm,"R_Forearm"), P(HumanBodyBones.RightHand,"R_Wrist"),
            P(HumanBodyBones.LeftUpperLeg,"L_Thigh"), P(HumanBodyBones.LeftLowerLeg,"L_Knee"),
            P(HumanBodyBones.LeftFoot,"L_Ankle"), P(HumanBodyBones.LeftToes,"L_Toe"),
            P(HumanBodyBones.RightUpperLeg,"R_Thigh"), P(HumanBodyBones.RightLowerLeg,"R_Knee"),
            P(HumanBodyBones.RightFoot,"R_Ankle"), P(HumanBodyBones.RightToes,"R_Toe"),
            P(HumanBodyBones.LeftThumbProximal,"L_Thumb1"), P(HumanBodyBones.LeftThumbIntermediate,"L_Thumb2"), P(HumanBodyBones.LeftThumbDistal,"L_Thumb3"),
            P(HumanBodyBones.LeftIndexProximal,"L_Index1"), P(HumanBodyBones.LeftIndexIntermediate,"L_Index2"), P(HumanBodyBones.LeftIndexDistal,"L_Index3"),
            P(HumanBodyBones.LeftMiddleProximal,"L_Middle1"), P(HumanBodyBones.LeftMiddleIntermediate,"L_Middle2"), P(HumanBodyBones.LeftMiddleDistal,"L_Middle3"),
            P(HumanBodyBones.LeftRingProximal,"L_Ring1"), P(HumanBodyBones.LeftRingIntermediate,"L_Ring2"), P(HumanBodyBones.LeftRingDistal,"L_Ring3"),
            P(HumanBodyBones.LeftLittleProximal,"L_Pinky1"), P(HumanBodyBones.LeftLittleIntermediate,"L_Pinky2"), P(HumanBodyBones.LeftLittleDistal,"L_Pinky3"),
            P(HumanBodyBones.RightThumbProximal,"R_Thumb1"), P(HumanBodyBones.RightThumbIntermediate,"R_Thumb2"), P(HumanBodyBones.RightThumbDistal,"R_Thumb3"),
            P(HumanBodyBones.RightIndexProximal,"R_Index1"), P(HumanBodyBones.RightIndexIntermediate,"R_Index2"), P(HumanBodyBones.RightIndexDistal,"R_Index3"),
            P(HumanBodyBones.RightMiddleProximal,"R_Middle1"), P(HumanBodyBones.RightMiddleIntermediate,"R_Middle2"), P(HumanBodyBones.RightMiddleDistal,"R_Middle3"),
            P(HumanBodyBones.RightRingProximal,"R_Ring1"), P(HumanBodyBones.RightRingIntermediate,"R_Ring2"), P(HumanBodyBones.RightRingDistal,"R_Ring3"),
            P(HumanBodyBones.RightLittleProximal,"R_Pinky1"), P(HumanBodyBones.RightLittleIntermediate,"R_Pinky2"), P(HumanBodyBones.RightLittleDistal,"R_Pinky3"),
        };
        /// <summary>
        /// Shorthand for building Map's pairs.
        /// </summary>
        private static KeyValuePair<HumanBodyBones, string> P(HumanBodyBones b, string n) => new KeyValuePair<HumanBodyBones, string>(b, n);

        /// <summary>Game-rig bone name for a humanoid slot, or null if the slot has no game counterpart.</summary>
        public static string GameBoneFor(HumanBodyBones b)
        {
            // Linear scan of Map where the first match wins; slots absent from Map, such as Jaw
            // and the eyes, give null. The game names are offset from the Humanoid ones: L_Clav
            // fills LeftShoulder, L_Shoulder fills LeftUpperArm, L_Knee the lower leg and L_Ankle
            // the foot.
            foreach (var kv in Map) if (kv.Key == b) return kv.Value;
            return null;
        }

        /// <summary>Builds the proxy skeleton from rest bones (parents created before their children),
        /// parented under <paramref name="parent"/>.</summary>
        public static Transform BuildProxy(string rootName, IList<RestBone> bones, Transform parent)
        {
            // The root is created with an identity local pose under parent and registered under
            // the empty path, which is the parent path of every top-level bone.
            var root = new GameObject(rootName).transform;
            if (parent != null) root.SetParent(parent, false);
            var byPath = new Dictionary<string, Transform> { [""] = root };
            // Sorting by slash count creates each listed parent before its children; OrderBy is
            // stable, so bones at one depth keep their input order.
            foreach (var b in bones.OrderBy(b => b.path.Count(c => c == '/')))
            {
                // Skips an entry for the root itself and any repeated path, so the first entry for
                // a path wins.
                if (string.IsNullOrEmpty(b.path) || byPath.ContainsKey(b.path)) continue;
                int cut = b.path.LastIndexOf('/');
                // Example: "Root/Spine1" gives cut 4, parent path "Root" and node name "Spine1".
                string parentPath = cut < 0 ? "" : b.path.Substring(0, cut);
                // Because of the depth sort, only parent paths with no rest bone of their own
                // reach EnsurePath, which fills them with identity placeholders.
                if (!byPath.TryGetValue(parentPath, out var p)) p = EnsurePath(byPath, parentPath, root);
                var t = new GameObject(cut < 0 ? b.path : b.path.Substring(cut + 1)).transform;
                t.SetParent(p, false);
                t.localPosition = b.position; t.localRotation = b.rotation;
                // A zero scale would collapse the whole subtree, so it is replaced by one.
                t.localScale = b.scale == Vector3.zero ? Vector3.one : b.scale;
                byPath[b.path] = t;
            }
            return root;
        }

        /// <summary>Returns the transform at <paramref name="path"/>, creating it and any missing
        /// ancestors with an identity local pose.</summary>
        private static Transform EnsurePath(Dictionary<string, Transform> byPath, string path, Transform root)
        {
            // Recurses up to the nearest existing ancestor, or to root for a single-segment path,
            // and creates each missing level on the way back down.
            if (byPath.TryGetValue(path, out var t)) return t;
            int cut = path.LastIndexOf('/');
            var parent = cut < 0 ? root : EnsurePath(byPath, path.Substring(0, cut), root);
            t = new GameObject(cut < 0 ? path : path.Substring(cut + 1)).transform;
            t.SetParent(parent, false);
            byPath[path] = t;
            return t;
        }

        /// <summary>Breadth-first search for a transform by name, the root included.</summary>
        public static Transform FindDeep(Transform root, string name)
        {
            // A match at a shallower depth always beats a deeper one, and siblings are searched in
            // child-index order.
            if (root == null || string.IsNullOrEmpty(name)) return null;
            if (root.name == name) return root;
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (t.name == name) return t;
                for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
            }
            return null;
        }

        /// <summary>Puts the proxy into a T-pose: arms, hands and legs are each turned to point at their
        /// child bone along the lateral (arms) or downward (legs) direction.</summary>
        public static void ApplyTPose(Transform proxyRoot)
        {
            foreach (var side in new[] { "L_", "R_" })
            {
                // Directions come from the proxy root's axes: the L_ limbs aim along its -X, the
                // R_ limbs along its +X, and the legs along its -Y.
                var lat = proxyRoot.TransformDirection(side == "L_" ? Vector3.left : Vector3.right);
                // Each Align moves the bone's descendants, so parents are aimed first; the
                // forearm's direction is measured after the shoulder has turned.
                Align(proxyRoot, side + "Shoulder", side + "Forearm", lat);
                Align(proxyRoot, side + "Forearm", side + "Wrist", lat);
                // The hand is aimed at the first joint of the middle finger.
                Align(proxyRoot, side + "Wrist", side + "Middle1", lat);
                var down = proxyRoot.TransformDirection(Vector3.down);
                Align(proxyRoot, side + "Thigh", side + "Knee", down);
                Align(proxyRoot, side + "Knee", side + "Ankle", down);
            }
        }

        private static void Align(Transform root, string bone, string child, Vector3 targetDir)
        {
            var b = FindDeep(root, bone);
            var c = FindDeep(root, child);
            // A missing bone or child skips the step without error.
            if (b == null || c == null) return;
            var cur = c.position - b.position;
            // A child at the bone's own position gives no direction to aim along, so the bone is
            // left as it is.
            if (cur.sqrMagnitude < 1e-10f) return;
            // Pre-multiplying applies the turn in world space, so the child and everything below
            // it swing about b's pivot until the child lies along targetDir.
            b.rotation = Quaternion.FromToRotation(cur, targetDir) * b.rotation;  // pure rotation: positions fixed
        }

        /// <summary>Builds a Humanoid avatar over the proxy, without translation DoF.</summary>
        public static Avatar BuildAvatar(Transform proxyRoot)
        {
            var human = new List<HumanBone>();
            foreach (var kv in Map)
            {
                // Only Map entries whose bone exists in the proxy are declared, so a proxy without
                // fingers yields an avatar without finger bones.
                if (FindDeep(proxyRoot, kv.Value) == null) continue;
                // HumanTrait.BoneName is ordered like HumanBodyBones, so the enum value indexes
                // the Humanoid slot name.
                var hb = new HumanBone { boneName = kv.Value, humanName = HumanTrait.BoneName[(int)kv.Key] };
                hb.limit.useDefaultValues = true;
                human.Add(hb);
            }
            // Skeleton: every transform of the proxy, root included.
            var skeleton = new List<UnityEngine.SkeletonBone>();
            // Depth-first, parents before children, recording each transform's current local pose
            // as its rest pose.
            void Walk(Transform t)
            {
                skeleton.Add(new UnityEngine.SkeletonBone
                { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale });
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            Walk(proxyRoot);
            var desc = new HumanDescription
            {
                human = human.ToArray(), skeleton = skeleton.ToArray(),
                upperArmTwist = 0.5f, lowerArmTwist = 0.5f, upperLegTwist = 0.5f, lowerLegTwist = 0.5f,
                armStretch = 0.05f, legStretch = 0.05f, feetSpacing = 0f,
                hasTranslationDoF = false,
            };
            // No validity check here; GetRig rejects a result that is invalid or not human.
            var a = AvatarBuilder.BuildHumanAvatar(proxyRoot.gameObject, desc);
            a.name = "SBG_GameRig_" + proxyRoot.name;
            return a;
        }

        /// <summary>Rotation-only T-pose for a model avatar: aims upper arm -> forearm -> hand -> finger
        /// along the model's lateral direction and thigh -> shin -> foot downward, then rebuilds the avatar
        /// from that pose. The model's pose is restored afterwards. Returns null when the rig cannot be
        /// adjusted.</summary>
        public static Avatar TPoseAvatar(Transform modelRoot, Avatar source)
        {
            // Only a Humanoid source avatar can be re-posed; anything else gives null.
            if (modelRoot == null || source == null || !source.isHuman) return null;
            var desc = source.humanDescription;
            // Humanoid slot name mapped to the model transform found by the avatar's bone name;
            // names not found in the model are left out.
            var byHuman = new Dictionary<string, Transform>();
            foreach (var hb in desc.human)
            {
                var t = FindDeep(modelRoot, hb.boneName);
                if (t != null) byHuman[hb.humanName] = t;
            }
            var hips = Bone(HumanBodyBones.Hips);
            // The neck stands in for a missing head when deriving the up axis.
            var head = Bone(HumanBodyBones.Head) ?? Bone(HumanBodyBones.Neck);
            var lShoulder = Bone(HumanBodyBones.LeftUpperArm);
            var rShoulder = Bone(HumanBodyBones.RightUpperArm);
            // Hips, a head or neck, and both upper arms are needed to derive the axes.
            if (hips == null || head == null || lShoulder == null || rShoulder == null) return null;
            var bones = modelRoot.GetComponentsInChildren<Transform>(true);
            // Local rotations of every transform, inactive ones included, are saved so the finally
            // block can undo the posing; positions need no saving because Align only rotates.
            var saved = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) saved[i] = bones[i].localRotation;
            try
            {
                // up runs from hips to head; lat runs from the right upper arm to the left with
                // its up component removed. Example: up (0,1,0), left arm at (0.2,1.4,0.05) and
                // right at (-0.2,1.5,0) give lat = (0.4,0,0.05) normalized.
                var up = (head.position - hips.position).normalized;
                var lat = lShoulder.position - rShoulder.position;
                lat = (lat - Vector3.Dot(lat, up) * up).normalized;  // projected off the up axis
                // When the shoulders lie along the up axis the projection is zero, normalizing
                // yields a zero vector, and the model is rejected.
                if (lat.sqrMagnitude < 0.5f) return null;

                // side 1 poses the left limbs along lat, and side -1 the right limbs along -lat.
                foreach (var side in new[] { 1f, -1f })
                {
                    bool left = side > 0;
                    var latDir = lat * side;
                    // Adding 1 to a left slot gives its right counterpart, because HumanBodyBones
                    // lists each of these left limb bones directly before the right one, e.g.
                    // LeftUpperArm then RightUpperArm.
                    Align(HumanBodyBones.LeftUpperArm + (left ? 0 : 1), HumanBodyBones.LeftLowerArm + (left ? 0 : 1), latDir);
                    Align(HumanBodyBones.LeftLowerArm + (left ? 0 : 1), HumanBodyBones.LeftHand + (left ? 0 : 1), latDir);
                    var middle = left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal;
                    // The hand aims at the middle finger's proximal joint, or at the index
                    // finger's when the middle is missing; when neither exists, Align skips the
                    // step.
                    var finger = Bone(middle) != null ? middle
                                 : (left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
                    Align(HumanBodyBones.LeftHand + (left ? 0 : 1), finger, latDir);
                    // legs: thigh, then shin along down
                    Align(HumanBodyBones.LeftUpperLeg + (left ? 0 : 1), HumanBodyBones.LeftLowerLeg + (left ? 0 : 1), -up);
                    Align(HumanBodyBones.LeftLowerLeg + (left ? 0 : 1), HumanBodyBones.LeftFoot + (left ? 0 : 1), -up);
                }

                var skeleton = new List<UnityEngine.SkeletonBone>();
                // Each transform's posed local values go into the skeleton, while the human bone
                // list is kept from the source description.
                foreach (var t in bones) skeleton.Add(new UnityEngine.SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale });
                desc.skeleton = skeleton.ToArray();
                // The avatar is built while the model is still posed; the finally block then
                // restores the saved rotations, also after the null returns above and after any
                // exception the catch turns into null.
                var b = AvatarBuilder.BuildHumanAvatar(modelRoot.gameObject, desc);
                if (b == null || !b.isValid || !b.isHuman) return null;
                b.name = source.name + " (T-pose)";
                return b;
            }
            catch { return null; }
            finally { for (int i = 0; i < bones.Length; i++) if (bones[i] != null) bones[i].localRotation = saved[i]; }

            // Looks a slot up by its HumanTrait name; slots the model lacks give null.
            Transform Bone(HumanBodyBones h) => byHuman.TryGetValue(HumanTrait.BoneName[(int)h], out var t) ? t : null;
            // Turns the bone the same way as the name-based Align above, but on transforms
            // resolved through the avatar and with a smaller threshold for coincident bones.
            void Align(HumanBodyBones bone, HumanBodyBones child, Vector3 dir)
            {
                var b = Bone(bone); var c = Bone(child);
                if (b == null || c == null) return;
                var cur = c.position - b.position;
                if (cur.sqrMagnitude < 1e-12f) return;
                b.rotation = Quaternion.FromToRotation(cur, dir) * b.rotation;
            }
        }

        /// <summary>Humanoid slot -> transform of the model's own humanoid bone (never a name assumption).</summary>
        public static Dictionary<HumanBodyBones, Transform> ModelBones(Transform modelRoot, Avatar avatar, Animator animator = null)
        {
            var result = new Dictionary<HumanBodyBones, Transform>();
            // The animator is used only when it carries this same avatar and is human; each
            // GetBoneTransform call is guarded, so a slot that throws is left out.
            if (animator != null && animator.avatar == avatar && animator.isHuman)
            {
                for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
                {
                    Transform t = null;
                    try { t = animator.GetBoneTransform((HumanBodyBones)i); } catch { }
                    if (t != null) result[(HumanBodyBones)i] = t;
                }
                // An animator that resolves no bones falls through to the name lookup below.
                if (result.Count > 0) return result;
            }
            // Maps each declared Humanoid name back to its slot by its index in
            // HumanTrait.BoneName, then finds the model transform by the declared bone name;
            // unknown names and indices at or past LastBone are skipped.
            var names = HumanTrait.BoneName;
            foreach (var hb in avatar.humanDescription.human)
            {
                int idx = Array.IndexOf(names, hb.humanName);
                if (idx < 0 || idx >= (int)HumanBodyBones.LastBone) continue;
                var t = FindDeep(modelRoot, hb.boneName);
                if (t != null) result[(HumanBodyBones)idx] = t;
            }
            return result;
        }
    }
}
