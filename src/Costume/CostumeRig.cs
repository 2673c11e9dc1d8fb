/*
 * Builds, once, a link from each humanoid bone found in both the game's skeleton and a costume
 * model to a rotation offset, measured with both rigs held in the same rest pose. Each Drive call
 * then copies the game's current pose onto the model. The constructor resets the model root,
 * records follower bones, poses both rigs at rest through HumanPoseHandler, and collects the links
 * sorted by depth. It also picks a uniform scale and a hips height ratio. Drive first follows any
 * change in the game skeleton's scale, then writes rotations, places the model hips and moves the
 * followers onto them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SBGCosmetics.Costume
{
    // Drives a Costume Model with one of the game's own avatars.
    //
    // GENERIC mode: for every shared humanoid bone this writes the game's world rotation, corrected
    //   by the rest-pose difference between the two rigs, over the model's.
    // MUSCLE mode: a genuine HumanPoseHandler copy.
    //
    // Each bone's local offset from its parent is left to the model; only the hips are placed.
    public sealed class CostumeRig : IDisposable
    {
        // All world rotations, never locals.
        //
        // `offset` is the rest-pose difference between the game bone and the model bone, each taken
        // relative to its own root, so that model.world = game.world * offset.
        struct Link
        {
            public HumanBodyBones bone;
            public Transform game;
            public Transform model;
            public Quaternion offset;
            /// <summary>
            /// Count of parents from the model bone up to the model root. Links are sorted by it so
            /// a parent's world rotation is written before its children's; the other way round,
            /// writing the parent would move children already set.
            /// </summary>
            public int depth;
        }

        public readonly RetargetMode Mode;
        public readonly float Scale;
        public readonly Transform GameRoot;
        public readonly Transform ModelRoot;

        readonly HumanPoseHandler _gameHandler;    // Muscle mode only
        readonly HumanPoseHandler _modelHandler;
        HumanPose _pose;
        readonly List<Link> _links = new();        // sorted parent-first
        readonly Dictionary<HumanBodyBones, Link> _byBone = new();

        readonly Transform _gameHips, _modelHips;
        readonly Link _hipsLink;
        /// <summary>
        /// Scaled model hips height over game hips height at rest, used to map the game hips'
        /// position to the model's. For example, model hips 1.0 at Scale 0.9 against game hips 0.9
        /// gives 1.0.
        /// </summary>
        readonly float _hipsRatio;
        readonly Vector3 _offset;

        // The game skeleton's scale, measured at layout time so later changes to it can be followed.
        readonly float _baseSkeletonScale = 1f; // skeleton-scale / root-lossy-scale, at layout time
        float _appliedSkeletonScale = 1f;       // what the last FollowSkeletonScale() applied

        // A non-rig bone that skins the mesh, carried along with the model hips; see FindFollowers.
        struct Follower
        {
            public Transform bone;
            public Vector3 pos;
            public Quaternion rot;
        }
        readonly List<Follower> _followers = new();
        public int FollowerCount => _followers.Count;

        public CostumeRig(Transform gameRoot, Avatar gameAvatar, Transform gameProxyRoot,
            Transform modelRoot, Avatar modelAvatar,
            RetargetMode mode, CostumeScaleMode scaleMode, float scaleMultiplier, Vector3 offset,
            Animator? modelAnimator = null)
        {
            Mode = mode;
            GameRoot = gameRoot;
            ModelRoot = modelRoot;
            _offset = offset;

            if (gameAvatar == null || !gameAvatar.isHuman) throw new ArgumentException("game avatar is not a valid humanoid");
            if (modelAvatar == null || !modelAvatar.isHuman) throw new ArgumentException("costume model has no valid Humanoid avatar");

            // Reset the model root before reading the model's bones.
            modelRoot.localPosition = Vector3.zero;
            modelRoot.localRotation = Quaternion.identity;
            modelRoot.localScale = Vector3.one;

            // Followers are recorded here, before SetHumanPose moves the hips, so their offsets
            // are read from the model as it stands at this point.
            FindFollowers(modelRoot, GameHumanoid.ModelBones(modelRoot, modelAvatar, modelAnimator));

            _modelHandler = new HumanPoseHandler(modelAvatar, modelRoot);
            // Reused as the buffer for every muscle-mode copy in Drive.
            _pose = new HumanPose { muscles = new float[HumanTrait.MuscleCount] };

            // Rest both at one fixed root.
            var rest = new HumanPose { bodyPosition = Vector3.up, bodyRotation = Quaternion.identity, muscles = new float[HumanTrait.MuscleCount] };
            // This handler only poses the proxy hierarchy and is disposed right away; the live
            // skeleton is not touched while measuring.
            using (var gameHandler = new HumanPoseHandler(gameAvatar, gameProxyRoot))
                gameHandler.SetHumanPose(ref rest);
            _modelHandler.SetHumanPose(ref rest);

            var modelBones = GameHumanoid.ModelBones(modelRoot, modelAvatar, modelAnimator);
            float gameHipsY = 0f, gameHeadY = 0f, modelHipsY = 0f, modelHeadY = 0f;

            foreach (var kv in GameHumanoid.Map)
            {
                // g is the proxy bone, used only to measure the rest rotation; w is the live bone
                // under the "Bones" child (or the root itself), which the link drives using that
                // measurement.
                var g = GameHumanoid.FindDeep(gameProxyRoot, kv.Value);
                var w = GameHumanoid.FindDeep(gameRoot.Find("Bones") ?? gameRoot, kv.Value);
                // A bone missing from either game hierarchy or from the model is skipped, so
                // LinkCount can be lower than the map's size.
                if (g == null || w == null || !modelBones.TryGetValue(kv.Key, out var m)) continue;

                // Both rotations are taken relative to their own root, so each root's orientation
                // drops out. offset = inverse(gr) * mr gives gr * offset = mr.
                var gr = Quaternion.Inverse(gameProxyRoot.rotation) * g.rotation;
                var mr = Quaternion.Inverse(modelRoot.rotation) * m.rotation;

                var link = new Link { bone = kv.Key, game = w, model = m, offset = Quaternion.Inverse(gr) * mr, depth = Depth(m, modelRoot) };
                _links.Add(link);
                _byBone[kv.Key] = link;

                // Hips and Head heights, in each root's local space, feed the scale choice and the
                // hips ratio.
                if (kv.Key == HumanBodyBones.Hips) { gameHipsY = gameProxyRoot.InverseTransformPoint(g.position).y; modelHipsY = modelRoot.InverseTransformPoint(m.position).y; }
                else if (kv.Key == HumanBodyBones.Head) { gameHeadY = gameProxyRoot.InverseTransformPoint(g.position).y; modelHeadY = modelRoot.InverseTransformPoint(m.position).y; }
            }

            _links.Sort((a, b) => a.depth.CompareTo(b.depth));

            // Body matches the hip heights, Head the head heights, Height the model's measured height
            // against 1.8 m. Anything else keeps the Costume Model's own size.
            var scale = 1f;
            // The thresholds guard the division; if one fails, scale stays 1. For example, game
            // hips at 0.9 and model hips at 1.2 give 0.75.
            if (scaleMode == CostumeScaleMode.Body && modelHipsY > 0.0001f && gameHipsY > 0.0001f) scale = gameHipsY / modelHipsY;
            else if (scaleMode == CostumeScaleMode.Head && modelHeadY > 0.0001f && gameHeadY > 0.0001f) scale = gameHeadY / modelHeadY;
            else if (scaleMode == CostumeScaleMode.Height)
            {
                var h = GameHumanoid.MeasureHeight(modelRoot);
                if (h > 0.001f) scale = GameHumanoid.GolferHeight / h;
            }
            // A multiplier of zero or below counts as 1, and the result never drops below 0.001.
            // For example, 0.75 with a multiplier of 2 gives 1.5.
            Scale = Mathf.Max(0.001f, scale * (scaleMultiplier <= 0f ? 1f : scaleMultiplier));
            modelRoot.localScale = Vector3.one * Scale;
            modelRoot.localPosition = offset;

            if (_byBone.TryGetValue(HumanBodyBones.Hips, out var hips))
            {
                _gameHips = hips.game; _modelHips = hips.model; _hipsLink = hips;
                // Without a Hips link, both hips fields stay null, so Drive never places the hips
                // and MoveFollowers does nothing.
                _hipsRatio = gameHipsY > 0.0001f ? (modelHipsY * Scale) / gameHipsY : 1f;
            }

            // Captured once the model is laid out; FollowSkeletonScale compares later reads against it.
            _baseSkeletonScale = SkeletonScale();

            // Built on the live root rather than the proxy. In other modes it stays null and Drive
            // takes the per-link path.
            if (mode == RetargetMode.Muscle) _gameHandler = new HumanPoseHandler(gameAvatar, gameRoot);
        }
        // Bones that hang beside the hips or beside one of their ancestors (a tail, a hair strip), skin
        // the mesh and are not rig bones themselves. They have no link of their own, so each is recorded
        // relative to the model hips and carried along by MoveFollowers.
        void FindFollowers(Transform modelRoot, Dictionary<HumanBodyBones, Transform> bones)
        {
            // A model with no Hips bone gets no followers.
            if (!bones.TryGetValue(HumanBodyBones.Hips, out var hips) || hips == null) return;

            var rigBones = new HashSet<Transform>(bones.Values);
            var skinned = new HashSet<Transform>();
            foreach (var smr in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var b in smr.bones) if (b != null) skinned.Add(b);

            // Walks up from the hips and checks the siblings of each bone on that chain. It stops
            // at the model root, so siblings of the model root itself are never checked.
            for (var at = hips; at != null && at != modelRoot && at.parent != null; at = at.parent)
            {
                foreach (Transform other in at.parent)
                {
                    // Skips the chain bone itself, any rig bone, and any subtree that holds a rig
                    // bone or skins nothing.
                    if (other == at || rigBones.Contains(other) || !Drives(other, skinned, rigBones)) continue;
                    // Position and rotation are stored in the hips' local space, so TransformPoint
                    // later restores them with the hips' scale applied.
                    _followers.Add(new Follower { bone = other, pos = hips.InverseTransformPoint(other.position), rot = Quaternion.Inverse(hips.rotation) * other.rotation });
                }
            }
        }

        // True when something under `t` skins the mesh and nothing under it is a rig bone.
        static bool Drives(Transform t, HashSet<Transform> skinned, HashSet<Transform> rigBones)
        {
            var skins = false;
            // GetComponentsInChildren includes t itself, so t counts as a rig or skinning bone
            // too.
            foreach (var d in t.GetComponentsInChildren<Transform>(true))
            {
                if (rigBones.Contains(d)) return false; // part of the rig, already driven
                if (skinned.Contains(d)) skins = true;
            }
            return skins;
        }

        // Places each follower at its recorded offset from the model hips.
        void MoveFollowers()
        {
            if (_modelHips == null) return;
            for (var i = 0; i < _followers.Count; i++)
            {
                var f = _followers[i];
                if (f.bone == null) continue;
                // Only the follower's top bone is set; its descendants come along as children.
                f.bone.SetPositionAndRotation(_modelHips.TransformPoint(f.pos), _modelHips.rotation * f.rot);
            }
        }

        static int Depth(Transform t, Transform root)
        {
            var d = 0;
            // If root is not an ancestor, this counts every parent up to the top of the hierarchy.
            for (var x = t; x != null && x != root; x = x.parent) d++;
            return d;
        }

        public int LinkCount => _links.Count;
        public bool TryGetLink(HumanBodyBones bone, out Transform gameBone, out Transform modelBone, out Quaternion offset)
        {
            if (_byBone.TryGetValue(bone, out var l)) { gameBone = l.game; modelBone = l.model; offset = l.offset; return true; }
            // On a miss, both bones come back null and the offset is identity.
            gameBone = modelBone = null!; offset = Quaternion.identity; return false;
        }

        // The scale of the game's skeleton (the hips' parent) over GameRoot, right now.
        float SkeletonScale()
        {
            var skeleton = _gameHips != null ? _gameHips.parent : null;
            if (skeleton == null || GameRoot == null) return 1f;
            // Only the y components are compared. Dividing by the root's scale leaves just the
            // skeleton's own scale relative to GameRoot.
            var root = GameRoot.lossyScale.y;
            return root > 1e-6f ? skeleton.lossyScale.y / root : 1f;
        }

        // Re-sizes the model to the character when the skeleton's scale has moved after the rig was
        // built. A no-op while it has not.
        void FollowSkeletonScale()
        {
            if (_baseSkeletonScale <= 1e-6f) return;
            // For example, base 1 with the skeleton grown to 1.2 gives ratio 1.2, so the model
            // scale becomes Scale * 1.2 and the offset is stretched by 1.2.
            var ratio = SkeletonScale() / _baseSkeletonScale;
            // Changes under 1e-4 from the last applied ratio are ignored. Because the applied
            // value starts at 1, an unchanged skeleton never rewrites the root.
            if (Mathf.Abs(ratio - _appliedSkeletonScale) < 1e-4f) return;

            _appliedSkeletonScale = ratio;
            ModelRoot.localScale = Vector3.one * (Scale * ratio);
            ModelRoot.localPosition = _offset * ratio;
        }

        public void Drive()
        {
            if (ModelRoot == null || GameRoot == null) return;
            FollowSkeletonScale();

            if (Mode == RetargetMode.Muscle && _gameHandler is not null)
            {
                _gameHandler.GetHumanPose(ref _pose);
                _modelHandler.SetHumanPose(ref _pose);
                // SetHumanPose places the hips by its own rules, so they are overwritten with the
                // same rotation and position formula the per-link path uses.
                if (_hipsLink.game != null && _hipsLink.model != null)
                {
                    _hipsLink.model.rotation = _hipsLink.game.rotation * _hipsLink.offset;
                    var local = GameRoot.InverseTransformPoint(_hipsLink.game.position);
                    // The game hips are mapped into GameRoot space, scaled by the hips ratio,
                    // shifted by the offset at the current skeleton scale, then mapped back to
                    // world. For example, local (0, 0.9, 0) with ratio 1 and offset (0, 0, 0.1)
                    // gives (0, 0.9, 0.1).
                    _hipsLink.model.position = GameRoot.TransformPoint(local * _hipsRatio + _offset * _appliedSkeletonScale);
                }
                MoveFollowers();
                return;
            }

            for (var i = 0; i < _links.Count; i++)
            {
                var l = _links[i];
                if (l.game == null || l.model == null) continue;
                // World rotation, per the link's offset rule, in parent-first order.
                l.model.rotation = l.game.rotation * l.offset;
            }

            if (_gameHips != null && _modelHips != null)
            {
                var local = GameRoot.InverseTransformPoint(_gameHips.position);
                _modelHips.position = GameRoot.TransformPoint(local * _hipsRatio + _offset * _appliedSkeletonScale);
            }
            MoveFollowers();
        }

        /// <summary>
        /// _gameHandler is null outside muscle mode.
        /// </summary>
        public void Dispose() { _gameHandler?.Dispose(); _modelHandler?.Dispose(); }
    }
}
