/*
 * Splices three callbacks into Unity's player loop once, and builds a cached Humanoid avatar over
 * a hidden copy of the player's body skeleton. DriveAll runs right after script LateUpdate and
 * drives each controller in Active, dropping destroyed ones and calling Fail on any that throw.
 * RestoreAll runs at the start of EarlyUpdate and again just before script Update, calling
 * RestoreHeldItems on each controller. GetRig turns the body renderer's bind poses into
 * parent-relative rest bones and has GameHumanoid build a proxy, T-pose it and build the avatar
 * over it. Rigs are cached by the rig root's name, and their proxies live under one hidden,
 * persistent holder object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SBGCosmetics.Core;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace SBGCosmetics.Costume
{
    /// <summary>Registers this module's callbacks as Unity player-loop systems. One drive callback
    /// services every active costume and the restore callbacks put held items back; all of them
    /// return at once while no costume is active. Also builds Humanoid avatars of the player rig.</summary>
    public static partial class CostumeSystem
    {
        private static Transform _holder;
        /// <summary>
        /// Set from the LateUpdate drive hook alone, so a later Install call retries after that
        /// hook fails; Insert reports systems already present as success, so a retry never adds a
        /// second copy.
        /// </summary>
        private static bool _hooked;

        public static void Install()
        {
            if (_hooked) return;
            try
            {
                // PlayerLoopSystem is a struct, so the tree is edited as a local copy and nothing
                // takes effect until SetPlayerLoop writes it back below.
                var loop = PlayerLoop.GetCurrentPlayerLoop();
                // DriveAll is placed directly after the LateUpdate script step, so costumes are
                // driven once every MonoBehaviour LateUpdate of the frame has run.
                bool okLate = Insert(ref loop, typeof(PreLateUpdate), typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate), true,
                    new PlayerLoopSystem { type = typeof(SBGCostumeDrive), updateDelegate = DriveAll });
                // RestoreAll is placed just before the Update script step; together with the
                // EarlyUpdate copy below, it runs twice each frame before any MonoBehaviour
                // Update.
                bool okPost = Insert(ref loop, typeof(Update), typeof(Update.ScriptRunBehaviourUpdate), false,
                    new PlayerLoopSystem { type = typeof(SBGCostumeRestore), updateDelegate = RestoreAll });
                // Early: placed first in the EarlyUpdate phase.
                Insert(ref loop, typeof(EarlyUpdate), anchor: null, after: false,
                    new PlayerLoopSystem { type = typeof(SBGCostumeRestoreEarly), updateDelegate = RestoreAll });
                PlayerLoop.SetPlayerLoop(loop);
                // A failed Update hook only produces the warning; it does not clear _hooked.
                _hooked = okLate;
                if (!okLate || !okPost)
                    Plugin.Log.LogWarning("Costume player-loop hooks partially failed; costumes may lag a frame.");
            }
            catch (Exception e) { Plugin.Log.LogError("Costume player-loop hook failed: " + e); }
        }

        /// <summary>
        /// Inserts sys into the top-level phase whose type is phase: at the front when anchor is
        /// null, otherwise before or after the child system of type anchor. Returns true when sys
        /// is already present or was placed as asked. When the anchor is missing, sys is still
        /// appended at the end but false is returned; when the phase is missing, nothing is
        /// inserted.
        /// </summary>
        private static bool Insert(ref PlayerLoopSystem root, Type phase, Type anchor, bool after, PlayerLoopSystem sys)
        {
            if (root.subSystemList == null) return false;
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].type != phase) continue;
                // The child array is copied into a list and the result is assigned back through
                // the array element, which edits root's copy in place because elements of a struct
                // array are variables.
                var list = root.subSystemList[i].subSystemList?.ToList() ?? new List<PlayerLoopSystem>();
                if (list.Any(s => s.type == sys.type)) return true;   // already installed
                int at = anchor == null ? -1 : list.FindIndex(s => s.type == anchor);
                if (anchor == null) { list.Insert(0, sys); root.subSystemList[i].subSystemList = list.ToArray(); return true; }
                // With no anchor found the callback still runs once per frame in that phase, only
                // at the end of it.
                if (at < 0) list.Add(sys);
                else list.Insert(after ? at + 1 : at, sys);
                root.subSystemList[i].subSystemList = list.ToArray();
                return at >= 0;
            }
            return false;
        }

        private static void DriveAll()
        {
            if (Active.Count == 0) return;
            // Iterates a snapshot, so Drive, Fail or the Remove below can change Active without
            // breaking the loop.
            foreach (var c in Active.ToArray())
            {
                // Unity's == null is also true for destroyed controllers, which are dropped here.
                if (c == null) { Active.Remove(c); continue; }
                // A throwing controller is logged and failed, and the remaining controllers are
                // still driven this frame.
                try { c.Drive(); }
                catch (Exception e) { Plugin.Log.LogError("Costume drive: " + e); c.Fail(); }
            }
        }

        private static void RestoreAll()
        {
            if (Active.Count == 0) return;
            // Enumerates the live set, so any add to or removal from Active during
            // RestoreHeldItems would throw; destroyed entries are skipped here and removed later
            // by DriveAll.
            foreach (var c in Active) if (c != null) c.RestoreHeldItems();
        }

        // ==== Rig ================================================================================

        /// <summary>A Humanoid version of the player rig: a proxy skeleton copied from the body's rest
        /// pose (the game's own objects stay untouched) and a Humanoid avatar built over it.</summary>
        public sealed class GameRig
        {
            public Transform Proxy;     // proxy skeleton root
            public Avatar Avatar;       // Humanoid avatar built over the proxy
        }

        /// <summary>
        /// Keyed by the rig root's name, so two rigs whose roots share a name share one entry.
        /// </summary>
        private static readonly Dictionary<string, GameRig> _rigs = new Dictionary<string, GameRig>();
        /// <summary>
        /// Controllers serviced by the player-loop callbacks; while the set is empty, every
        /// callback returns immediately.
        /// </summary>
        internal static readonly HashSet<CostumeController> Active = new HashSet<CostumeController>();

        private static Transform Holder
        {
            get
            {
                // Unity's null check also catches a holder that has been destroyed, which is then
                // created again.
                if (_holder == null)
                {
                    var go = new GameObject("SBGCosmetics_GameRigProxies");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // HideAndDontSave keeps the holder out of the hierarchy and out of scene
                    // saves, and DontDestroyOnLoad keeps it across scene loads.
                    go.hideFlags = HideFlags.HideAndDontSave;
                    go.transform.position = new Vector3(0f, -10000f, 0f);  // far below the playfield
                    _holder = go.transform;
                }
                return _holder;
            }
        }

        /// <summary>
        /// Returns the cached rig for this root name while its proxy and avatar both still exist;
        /// otherwise rebuilds both. Throws InvalidOperationException when the bind poses are
        /// unusable or the result is not a valid Humanoid avatar, and in that case does not store a
        /// new cache entry.
        /// </summary>
        public static GameRig GetRig(PlayerCosmeticsSwitcher sw, Transform rigRoot)
        {
            if (_rigs.TryGetValue(rigRoot.name, out var cached) && cached.Proxy != null && cached.Avatar != null)
                return cached;

            // Rest pose of each body bone in the rig root's space, taken from the bind poses.
            var body = sw.bodyRenderer;
            // Bind poses from GameRigCache take precedence over the mesh's own; either set must
            // pair one-to-one with the bones array.
            var bodyBones = body.bones; var bindposes = GameRigCache.BodyBindposes ?? body.sharedMesh?.bindposes;
            if (bodyBones == null || bindposes == null || bindposes.Length != bodyBones.Length)
                throw new InvalidOperationException("player body renderer has no usable bind poses");
            // Maps the body renderer's local (mesh) space into rig-root space.
            var toRoot = rigRoot.worldToLocalMatrix * body.transform.localToWorldMatrix;
            var restInRoot = new Dictionary<Transform, Matrix4x4>();
            // A bind pose is the inverse of its bone's mesh-space matrix at bind time, so toRoot
            // times its inverse gives the bone's rest matrix in rig-root space; null bone slots
            // are skipped.
            for (int i = 0; i < bodyBones.Length; i++)
                if (bodyBones[i] != null) restInRoot[bodyBones[i]] = toRoot * bindposes[i].inverse;
            // Rest matrix of any transform: the bind-pose value for a skinned bone, otherwise its
            // current pose relative to the rig root, which covers ancestors that carry no weights.
            Matrix4x4 Rest(Transform t) => restInRoot.TryGetValue(t, out var m) ? m : rigRoot.worldToLocalMatrix * t.localToWorldMatrix;

            // Every bone and its ancestors up to the rig root, each relative to its parent's rest pose.
            var bones = new List<RestBone>();
            // Marks transforms already emitted; a bone's upward walk stops at the first ancestor
            // seen before, because that ancestor's chain was already recorded.
            var inChain = new HashSet<Transform>();
            foreach (var bone in bodyBones)
                for (var t = bone; t != null && t != rigRoot; t = t.parent)
                {
                    if (!inChain.Add(t)) break;  // shared ancestors are traversed once
                    // A direct child of the rig root takes identity as its parent, so its local
                    // matrix equals its rig-root matrix. Example: parent rest at (0,1,0) and child
                    // rest at (0,1.2,0), both unrotated, give the child a local position of
                    // (0,0.2,0).
                    var parent = t.parent == rigRoot || t.parent == null ? Matrix4x4.identity : Rest(t.parent);
                    var m = parent.inverse * Rest(t);
                    bones.Add(new RestBone
                    {
                        path = PathFrom(rigRoot, t), position = m.GetColumn(3),
                        rotation = m.rotation, scale = m.lossyScale,
                    });
                }

            // Destroy the superseded proxy before building a new one.
            if (cached?.Proxy != null) UnityEngine.Object.Destroy(cached.Proxy.gameObject);
            // Bones arrive child-first from the upward walks; BuildProxy sorts them by depth
            // before creating transforms.
            var proxy = GameHumanoid.BuildProxy(rigRoot.name, bones, Holder);
            proxy.localPosition = Vector3.zero; proxy.localRotation = Quaternion.identity;
            // The T-pose must come before BuildAvatar, because the avatar's skeleton records the
            // proxy's local poses as they stand at build time.
            GameHumanoid.ApplyTPose(proxy);
            var avatar = GameHumanoid.BuildAvatar(proxy);
            if (avatar == null || !avatar.isValid || !avatar.isHuman)
            {
                UnityEngine.Object.Destroy(proxy.gameObject);
                throw new InvalidOperationException("could not build a Humanoid avatar for the game rig");
            }
            var rig = new GameRig { Proxy = proxy, Avatar = avatar };
            _rigs[rigRoot.name] = rig;
            Plugin.Log.LogInfo($"Built Humanoid avatar for rig '{rigRoot.name}' ({bones.Count} transforms).");
            return rig;
        }

        /// <summary>Slash-separated path of <paramref name="t"/> below <paramref name="root"/>, root excluded.</summary>
        public static string PathFrom(Transform root, Transform t)
        {
            // Walks up until it reaches root or a transform with no parent. When t is root the
            // result is an empty string; when t is outside root the path starts at t's topmost
            // ancestor.
            var parts = new List<string>();
            for (var c = t; c != null && c != root; c = c.parent) parts.Add(c.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Returns the parent of the root bone's parent: for Player/Armature/Root it returns
        /// Player. Uses the first skinned bone when rootBone is unset, and falls back to the
        /// switcher's transform when there is no body renderer or that grandparent is missing.
        /// </summary>
        public static Transform RigRootOf(PlayerCosmeticsSwitcher sw)
        {
            Transform rootBone = sw.bodyRenderer != null ? sw.bodyRenderer.rootBone : null;
            if (rootBone == null && sw.bodyRenderer != null && sw.bodyRenderer.bones.Length > 0)
                rootBone = sw.bodyRenderer.bones[0];
            var rigRoot = rootBone != null ? rootBone.parent : null;
            if (rigRoot != null && rigRoot.parent != null)
                return rigRoot.parent;
            return sw.transform;  // fallback: the switcher's own transform
        }
    }
}
