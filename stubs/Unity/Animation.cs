// Stand-in for the Unity engine's humanoid animation types (Animator, Avatar, AvatarBuilder,
// HumanDescription, HumanBone, SkeletonBone, HumanBodyBones, HumanTrait, HumanPose,
// HumanPoseHandler). No Mecanim: an avatar is its description; a pose handler reads and writes a
// pose as each humanoid bone's rotation away from the avatar's rest skeleton, in root space, so a
// pose read from one rig and written to another turns the same bones the same way.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    /// <summary>
    /// Unlike Unity, whose MuscleCount is 95 normalized muscles, this stub gives each of the 55
    /// bone slots three values. That makes 165, and they are not Unity's muscle ranges.
    /// </summary>
    public static class HumanTrait
    {
        /// <summary>Slot names, indexed like HumanBodyBones; finger slots are spelled with spaces.</summary>
        public static readonly string[] BoneName = Enumerable.Range(0, (int)HumanBodyBones.LastBone)
            .Select(i => ((HumanBodyBones)i).ToString())
            .Select(n => n.Contains("Proximal") || n.Contains("Intermediate") || n.Contains("Distal")
                ? string.Concat(n.Select((ch, k) => k > 0 && char.IsUpper(ch) ? " " + ch : ch.ToString())) : n)
            .ToArray();
        /// <summary>Three values per slot: the slot's turn away from rest.</summary>
        public static int MuscleCount => 3 * (int)HumanBodyBones.LastBone;
    }

    public struct HumanLimit { public bool useDefaultValues; }
    public struct HumanBone { public string boneName, humanName; public HumanLimit limit; }
    public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public struct HumanPose { public Vector3 bodyPosition; public Quaternion bodyRotation; public float[] muscles; }

    public class Avatar : Object
    {
        internal HumanDescription description;
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription => description;
    }

    public static class AvatarBuilder
    {
        /// <summary>Valid when every declared bone is found under go and Hips, Spine and Head are declared.</summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription desc)
        {
            var human = desc.human ?? new HumanBone[0];
            bool found = human.All(h => Pose.Find(go.transform, h.boneName) != null);
            // Unity also requires the leg, foot, arm and hand bones on both sides. This stub
            // checks only these three slots and that each named bone is found, and it never reads
            // the skeleton or the limits.
            bool core = new[] { "Hips", "Spine", "Head" }.All(n => human.Any(h => h.humanName == n));
            var a = new Avatar { description = desc, name = go.name };
            a.isValid = found && core;
            a.isHuman = a.isValid;
            return a;
        }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public bool applyRootMotion;
        public bool isHuman => avatar != null && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman) throw new InvalidOperationException("GetBoneTransform needs a human avatar");
            int i = (int)bone;
            if (i < 0 || i >= (int)HumanBodyBones.LastBone) throw new IndexOutOfRangeException();
            var slot = HumanTrait.BoneName[i];
            foreach (var h in avatar.description.human)
                if (h.humanName == slot) return Pose.Find(transform, h.boneName);
            return null;
        }
    }

    public class HumanPoseHandler : IDisposable
    {
        readonly Transform _root;
        readonly (int slot, Transform t, Quaternion rest, int depth)[] _bones;
        readonly float _hipsHeight;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null || !avatar.isHuman) throw new ArgumentException("avatar is not a valid humanoid");
            _root = root;
            var rest = (avatar.description.skeleton ?? new SkeletonBone[0]).GroupBy(s => s.name).ToDictionary(g => g.Key, g => g.First());
            var list = new List<(int, Transform, Quaternion, int)>();
            foreach (var h in avatar.description.human)
            {
                int slot = Array.IndexOf(HumanTrait.BoneName, h.humanName);
                var t = Pose.Find(root, h.boneName);
                if (slot < 0 || t == null) continue;
                // Rest rotation in root space: the skeleton's local rotations down the chain.
                var q = Quaternion.identity; int depth = 0;
                for (var p = t; p != null && p != root; p = p.parent, depth++)
                    q = (rest.TryGetValue(p.name, out var sb) ? sb.rotation : p.localRotation) * q;
                list.Add((slot, t, q, depth));
                if (slot == (int)HumanBodyBones.Hips)
                {
                    var pos = Vector3.zero;
                    for (var p = t; p != null && p != root; p = p.parent)
                    {
                        var lp = rest.TryGetValue(p.name, out var sb) ? sb.position : p.localPosition;
                        var lr = Quaternion.identity;
                        for (var a = p.parent; a != null && a != root; a = a.parent) lr = (rest.TryGetValue(a.name, out var ab) ? ab.rotation : a.localRotation) * lr;
                        pos += lr * lp;
                    }
                    _hipsHeight = Math.Max(pos.y, 1e-3f);
                }
            }
            _bones = list.OrderBy(b => b.Item4).ToArray();
            if (_hipsHeight == 0) _hipsHeight = 1f;
        }

        Quaternion RootRotation(Transform t) => Quaternion.Inverse(_root.rotation) * t.rotation;

        /// <summary>
        /// In Unity, muscles are muscle values and bodyPosition is the centre of mass in
        /// human-scale units. Here each slot's muscles are the x, y and z of its root-space turn
        /// from rest, with w made non-negative and dropped, and bodyPosition is the hips'
        /// root-space position divided by the rest hips height.
        /// </summary>
        public void GetHumanPose(ref HumanPose pose)
        {
            if (pose.muscles == null || pose.muscles.Length < HumanTrait.MuscleCount) pose.muscles = new float[HumanTrait.MuscleCount];
            Array.Clear(pose.muscles, 0, pose.muscles.Length);
            foreach (var (slot, t, rest, _) in _bones)
            {
                var d = Quaternion.Normalize(RootRotation(t) * Quaternion.Inverse(rest));
                if (d.w < 0) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
                pose.muscles[slot * 3] = d.x; pose.muscles[slot * 3 + 1] = d.y; pose.muscles[slot * 3 + 2] = d.z;
                if (slot == (int)HumanBodyBones.Hips)
                {
                    pose.bodyRotation = d;
                    pose.bodyPosition = _root.InverseTransformPoint(t.position) / _hipsHeight;
                }
            }
        }

        public void SetHumanPose(ref HumanPose pose)
        {
            var m = pose.muscles ?? new float[0];
            foreach (var (slot, t, rest, _) in _bones)
            {
                Quaternion d;
                if (slot == (int)HumanBodyBones.Hips) d = Quaternion.Normalize(pose.bodyRotation.w == 0 && pose.bodyRotation.x == 0 && pose.bodyRotation.y == 0 && pose.bodyRotation.z == 0 ? Quaternion.identity : pose.bodyRotation);
                else
                {
                    float x = At(m, slot * 3), y = At(m, slot * 3 + 1), z = At(m, slot * 3 + 2);
                    d = new Quaternion(x, y, z, (float)Math.Sqrt(Math.Max(0f, 1f - x * x - y * y - z * z)));
                }
                t.rotation = _root.rotation * (d * rest);
                if (slot == (int)HumanBodyBones.Hips) t.position = _root.TransformPoint(pose.bodyPosition * _hipsHeight);
            }
        }
        static float At(float[] a, int i) => i < a.Length ? a[i] : 0f;

        /// <summary>
        /// Nothing is released here, whereas Unity's handler frees its native memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    internal static class Pose
    {
        internal static Transform Find(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            if (root.name == name) return root;
            foreach (Transform c in root) { var f = Find(c, name); if (f != null) return f; }
            return null;
        }
    }
}
