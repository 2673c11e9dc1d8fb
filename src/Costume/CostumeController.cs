/*
 * Watches which body cosmetic the golfer has equipped and, when it changes to a registered costume
 * while costumes are enabled in config, spawns the costume prefab under the rig root; any other
 * body despawns it. Spawn builds a CostumeRig that links the game's humanoid rig to the model's
 * humanoid animator. It then sets up held-tool following, jiggle springs and palette colours, and
 * records the golfer's own renderers for hiding. Drive does the per-frame work and runs only while
 * both an instance and a rig exist. Despawn undoes every step, giving tools, renderers and
 * materials back to the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SBGCosmetics.API;
using SBGCosmetics.Core;
using UnityEngine;

namespace SBGCosmetics.Costume
{
    /// <summary>
    /// Sits on a PlayerCosmeticsSwitcher. When the equipped body cosmetic is a costume,
    /// it puts a rigged model on the golfer, hides the golfer's own renderers and drives the model.
    /// </summary>
    public sealed class CostumeController : MonoBehaviour
    {
        /// <summary>
        /// The switcher this controller sits on; it stays null until Init, and LateUpdate does
        /// nothing while it is null.
        /// </summary>
        private PlayerCosmeticsSwitcher _sw;
        /// <summary>
        /// Parent of the spawned instance and the root searched for the golfer's Geometry child.
        /// </summary>
        private Transform _rigRoot;
        /// <summary>
        /// Last body metadata key seen; spawn or despawn happens only when this changes, so while
        /// the key stays null from the start nothing runs at all.
        /// </summary>
        private string _key;

        private CustomCosmetic _costume;
        private GameObject _instance;
        private CostumeRig _rig;
        /// <summary>
        /// Renderers belonging to the costume; they are skipped when hiding and listed by the debug
        /// log.
        /// </summary>
        private readonly HashSet<Renderer> _own = new();
        /// <summary>
        /// Golfer renderers to keep hidden, each mapped to the forceRenderingOff value it had
        /// before this controller first recorded it, so unhiding gives back that value.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _hidden = new();
        private SpringBones _jiggle;
        private CostumeSkinColors _skin;
        private float _nextScan;

        /// <summary>
        /// Harmony field refs into the switcher's private default body mesh and material, read by
        /// Fail to put the plain body back.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCosmeticsSwitcher, Mesh> BodyDefaultMesh =
            AccessTools.FieldRefAccess<PlayerCosmeticsSwitcher, Mesh>("bodyDefaultMesh");
        private static readonly AccessTools.FieldRef<PlayerCosmeticsSwitcher, Material> BodyDefaultMaterial =
            AccessTools.FieldRefAccess<PlayerCosmeticsSwitcher, Material>("bodyDefaultMaterial");

        public bool HasCostume => _instance != null;

        /// <summary>
        /// True while the handheld items are placed at the model's hands rather than at the game's own hands.
        /// </summary>
        public bool HeldItemsMoved => _heldMoved;

        /// <summary>
        /// Shared by every controller and keyed by costume Id; a failed build is stored as null, so
        /// it is not retried and the model's own avatar is used.
        /// </summary>
        private static readonly Dictionary<string, Avatar> TPoseCache = new();

        public CustomCosmetic Costume => _costume;
        public GameObject Instance => _instance;
        public PlayerCosmeticsSwitcher Switcher => _sw;

        public void Init(PlayerCosmeticsSwitcher sw)
        {
            _sw = sw;
            if (sw.isCharacterPreview) Preview = this;
            _rigRoot = CostumeSystem.RigRootOf(sw);
        }

        /// <summary>
        /// The controller whose switcher is the character preview, set in Init and again in
        /// OnEnable.
        /// </summary>
        internal static CostumeController Preview;

        private void LateUpdate()
        {
            if (_sw == null) return;
            string key = null;
            // Any exception while reading the key is treated as no key, which leads to a despawn.
            try { key = _sw.CurrentBodyRuntimeKey?.metadataKey; } catch { }
            if (key == _key) return;
            _key = key;

            CosmeticRegistry.ByGuid.TryGetValue(key ?? "", out var cos);
            // The config switch is only read when the key changes, so toggling it takes effect on
            // the next body change.
            if (cos != null && cos.IsCostume && Plugin.CfgCostumesEnabled.Value) Spawn(cos);
            else Despawn();
        }

        private void OnDisable()
        {
            // A disabled controller drops out of the active set but keeps its instance; OnEnable
            // adds it back only if an instance still exists.
            CostumeSystem.Active.Remove(this);
        }

        private void OnEnable()
        {
            if (_instance != null) CostumeSystem.Active.Add(this);
            if (_sw != null && _sw.isCharacterPreview) Preview = this;
        }

        private void OnDestroy() => Despawn();

        private void Spawn(CustomCosmetic c)
        {
            // Re-equipping the same costume object with a live instance is a no-op; anything else
            // clears the old costume first, so at most one instance exists.
            if (ReferenceEquals(_costume, c) && _instance != null) return;
            Despawn();
            if (c.Prefab == null) return;

            try
            {
                // Supplies the game's humanoid avatar and proxy that the CostumeRig is built from.
                var gr = CostumeSystem.GetRig(_sw, _rigRoot);
                // A manifest with no costume section uses the defaults of a new CostumeManifest.
                var cm = c.Manifest.Costume ?? new CostumeManifest();

                _instance = UnityEngine.Object.Instantiate(c.Prefab, _rigRoot, false);
                _instance.name = "SBGCostume_" + c.Id;
                // Local transform is reset after parenting so placement comes only from the rig.
                _instance.transform.localPosition = Vector3.zero;
                _instance.transform.localRotation = Quaternion.identity;  // the rig turns it
                _instance.transform.localScale = Vector3.one;

                // Picks the first Animator with a humanoid avatar; every animator under the
                // instance is then disabled so the rig, not animation playback, sets the bones.
                var animator = _instance.GetComponentsInChildren<Animator>(true)
                                        .FirstOrDefault(a => a.avatar != null && a.avatar.isHuman);
                // Caught below, which sends the controller to Fail.
                if (animator == null) throw new InvalidOperationException("the costume prefab has no Animator with a Humanoid avatar");

                var srcAvatar = animator.avatar;
                // The driving avatar, optionally T-posed (built once per costume and cached).
                if (cm.AutoTPose)
                {
                    if (!TPoseCache.TryGetValue(c.Id, out var tpose))
                    {
                        tpose = GameHumanoid.TPoseAvatar(animator.transform, srcAvatar);
                        TPoseCache[c.Id] = tpose;
                        Plugin.Log.LogInfo(tpose != null
                            ? $"Costume '{c.Id}': built a T-pose avatar."
                            : $"Costume '{c.Id}': couldn't T-pose the avatar; using the model's own.");
                    }
                    // A failed T-pose falls back to the prefab's own avatar.
                    if (tpose != null) srcAvatar = tpose;
                }
                animator.enabled = false;

                foreach (var extra in _instance.GetComponentsInChildren<Animator>(true))
                    extra.enabled = false;

                // Put the whole instance on the golfer's body layer.
                int layer = _sw.bodyRenderer != null ? _sw.bodyRenderer.gameObject.layer : _rigRoot.gameObject.layer;
                foreach (var t in _instance.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;

                _own.Clear();
                foreach (var r in _instance.GetComponentsInChildren<Renderer>(true))
                {
                    _own.Add(r);
                    if (_sw.bodyRenderer != null)
                        r.renderingLayerMask = _sw.bodyRenderer.renderingLayerMask;
                    // Don't freeze when viewed from another camera.
                    if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                }

                // The parse result is ignored; on failure TryParse leaves mode at the enum's zero
                // value.
                _ = Enum.TryParse(cm.Mode ?? "Muscle", true, out RetargetMode mode);
                // A non-blank config override beats the manifest, and a missing manifest value
                // means "Height"; an unparseable name also falls back to Height.
                string smStr = !string.IsNullOrWhiteSpace(Plugin.CfgScaleModeOverride.Value)
                    ? Plugin.CfgScaleModeOverride.Value : (cm.ScaleMode ?? "Height");
                if (!Enum.TryParse(smStr.Trim(), true, out CostumeScaleMode scaleMode))
                    scaleMode = CostumeScaleMode.Height;
                // Needs at least three numbers; extra entries are ignored and fewer give no
                // offset.
                var off = cm.Offset is { Length: >= 3 } ? new Vector3(cm.Offset[0], cm.Offset[1], cm.Offset[2]) : Vector3.zero;

                _rig = new CostumeRig(_rigRoot, gr.Avatar, gr.Proxy, animator.transform, srcAvatar,
                                      mode, scaleMode, cm.Scale * Plugin.CfgCostumeScale.Value, off, animator);

                // Set before the setup calls because ScanGolferRenderers reads the costume's
                // ShowClub flag and SetupJiggle logs its Id.
                _costume = c;

                SetupHeld(cm);
                SetupJiggle(cm, animator, srcAvatar);
                _skin = new CostumeSkinColors(_sw, c, _instance);
                _skin.Update(force: true);
                // Runs after _own is filled, so the costume's renderers are never recorded as
                // golfer renderers.
                HideGolfer(true);

                // Give the new children the switcher's active render features.
                try { _sw.ApplyActiveRenderFeaturesToChildren(_instance); }
                catch { }

                // Joins the active set before the first pose so the costume is shown from this
                // frame.
                CostumeSystem.Active.Add(this);
                _rig.Drive(); // Pose once right away.
                Plugin.Log.LogInfo($"Costume '{c.DisplayName}' on {_rigRoot.name} ({mode}, {scaleMode} scale {_rig.Scale:0.###}, {_rig.LinkCount} bones, {_rig.FollowerCount} loose bones pinned to hips, layer {LayerMask.LayerToName(layer)}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Costume '{c.Id}' failed: {e.Message}");
                // Fail despawns whatever was built so far and restores the default body.
                Fail();
            }
        }

        /// <summary>
        /// Removes the costume and puts the golfer's default body mesh and material back.
        /// </summary>
        public void Fail()
        {
            Despawn();
            // The body is reset only when a default mesh exists; the material is reset only if one
            // is also stored.
            if (_sw != null && _sw.bodyRenderer != null && BodyDefaultMesh(_sw) is { } m)
            {
                _sw.bodyRenderer.sharedMesh = m;
                if (BodyDefaultMaterial(_sw) is { } mat) _sw.bodyRenderer.sharedMaterial = mat;
            }
        }

        private void Despawn()
        {
            CostumeSystem.Active.Remove(this);
            // Tools are put back before _held is cleared, since RestoreHeldItems walks that list.
            RestoreHeldItems();
            _held.Clear();
            // Restores the recorded renderer states and asks the switcher to recompute visibility.
            HideGolfer(false);
            _rig?.Dispose();
            _rig = null;
            _jiggle = null;
            _skin?.Dispose();
            _skin = null;
            if (_instance != null) UnityEngine.Object.Destroy(_instance);
            _instance = null;
            _costume = null;
            _own.Clear();
        }

        // -----------------------------------------------------------------

        internal void Drive()
        {
            if (_instance == null || _rig == null) return;
            // The rig is posed first so the jiggle springs and held tools work from this frame's
            // hand and body bones.
            _rig.Drive();
            _jiggle?.Update(Time.deltaTime);
            _skin?.Update();
            MoveHeldItems();

            // Rescan twice a second so renderers the golfer gains later are hidden too.
            if (Time.unscaledTime >= _nextScan)
            {
                // Rescans at most every 0.5 s of unscaled time; only renderers not yet recorded
                // are added.
                _nextScan = Time.unscaledTime + 0.5f;
                ScanGolferRenderers();
            }
            // Recording a renderer only saves its old state; this loop is what turns each one off,
            // repeated every frame.
            foreach (var r in _hidden.Keys)
                if (r != null) r.forceRenderingOff = true;

            if (Plugin.CfgCostumeDebug.Value && Time.unscaledTime >= _nextDebug)
            {
                // Debug output is throttled to once every 3 s.
                _nextDebug = Time.unscaledTime + 3f;
                LogDebugState();
            }
        }

        private float _nextDebug;

        /// <summary>
        /// Logs each costume renderer's visibility state, including whether Camera.main's culling
        /// mask includes its layer.
        /// </summary>
        private void LogDebugState()
        {
            var cam = Camera.main;
            foreach (var r in _own)
            {
                if (r == null) continue;
                var b = r.bounds;
                Plugin.Log.LogInfo($"[CostumeDebug] {_rigRoot.name}/{r.name}: active={r.gameObject.activeInHierarchy} enabled={r.enabled} forceOff={r.forceRenderingOff} " +
                    $"layer={LayerMask.LayerToName(r.gameObject.layer)} visibleToCamera={cam != null && (cam.cullingMask & (1 << r.gameObject.layer)) != 0} " +
                    $"isVisible={r.isVisible} bounds={b.center:F2} size={b.size:F2} camDist={(cam != null ? Vector3.Distance(cam.transform.position, b.center).ToString("0.00") : "-")} " +
                    $"mats={string.Join(",", r.sharedMaterials.Select(m => m == null ? "null" : m.shader.name))}");
            }
        }

        private void HideGolfer(bool hide)
        {
            // Hiding only records renderers; they are switched off by the loop in Drive, which
            // Spawn calls once right away.
            if (hide)
            {
                ScanGolferRenderers();
            }
            else
            {
                // Give back only what we took.
                foreach (var kv in _hidden) if (kv.Key != null) kv.Key.forceRenderingOff = kv.Value;
                _hidden.Clear();
                try { _sw?.UpdateVisibilityAndActiveRenderFeatures(); } catch { }
            }
        }

        /// <summary>
        /// Collects golfer roots to hide: a child named Geometry, the head root, the body, shoes,
        /// head and mouth renderers, and the hand tools when ShowClub is off.
        /// </summary>
        private void ScanGolferRenderers()
        {
            var golferVisual = new List<Transform>();
            var geometry = _rigRoot.Find("Geometry");
            if (geometry != null) golferVisual.Add(geometry);

            if (_sw.headRoot != null) golferVisual.Add(_sw.headRoot);

            foreach (var r in new Renderer[] { _sw.bodyRenderer, _sw.shoesRenderer, _sw.headRenderer, _sw.mouthRenderer })
                if (r != null) golferVisual.Add(r.transform);

            // The hand tools are hidden too when the costume turns ShowClub off.
            var cm = _costume?.Manifest.Costume;
            // With no costume manifest, the hand tools stay visible.
            if (cm != null && !cm.ShowClub)
            {
                if (_sw.rightHand != null) golferVisual.Add(_sw.rightHand.transform);
                if (_sw.leftHand != null) golferVisual.Add(_sw.leftHand.transform);
            }

            foreach (var root in golferVisual)
            {
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    // Cheap lookups first; IsInCostume walks the parent chain.
                    if (!_own.Contains(r) && !_hidden.ContainsKey(r) && !IsInCostume(r.transform))
                        _hidden[r] = r.forceRenderingOff;
            }
        }

        /// <summary>
        /// True for the instance root and anything under it.
        /// </summary>
        private bool IsInCostume(Transform t) => _instance != null && t.IsChildOf(_instance.transform);

        private void SetupJiggle(CostumeManifest cm, Animator animator, Avatar avatar)
        {
            _jiggle = null;
            // No jiggle list means no spring simulation at all.
            if (cm.JiggleBones == null || cm.JiggleBones.Count == 0) return;

            // Transforms of every humanoid bone the animator maps, passed to SpringBones with the
            // settings.
            var humanoidBones = new HashSet<Transform>();
            foreach (HumanBodyBones hb in Enum.GetValues(typeof(HumanBodyBones)))
            {
                if (hb == HumanBodyBones.LastBone) continue;
                var t = animator != null && animator.isHuman ? animator.GetBoneTransform(hb) : null;
                if (t != null) humanoidBones.Add(t);
            }
            // Entries that are null or have a blank bone name are dropped.
            var settings = cm.JiggleBones.Where(j => j != null && !string.IsNullOrWhiteSpace(j.Bone))
                            .Select(j => new SpringBoneSettings
                            {
                                bone = j.Bone, stiffness = j.Stiffness, damping = j.Damping,
                                gravity = j.Gravity, includeChildren = j.IncludeChildren, maxAngle = j.MaxAngle, inertia = j.Inertia,
                            });
            _jiggle = new SpringBones(_instance.transform, settings, humanoidBones);
            // When no configured bone is found, a warning is logged and jiggle stays off.
            if (_jiggle.Count == 0)
            {
                Plugin.Log.LogWarning($"Costume '{_costume?.Id}': no jiggle bones found.");
                _jiggle = null;
            }
            else
            {
                _jiggle.Reset();
                Plugin.Log.LogInfo($"Costume jiggle: {_jiggle.Count} bones.");
            }
        }

        private readonly List<Held> _held = new();
        /// <summary>
        /// Becomes true after a move and false after RestoreHeldItems; it tells whether the game's
        /// placement must be captured again.
        /// </summary>
        private bool _heldMoved;

        /// <summary>
        /// One hand tool and how it follows its model hand.
        /// </summary>
        private sealed class Held
        {
            public Transform tool;
            public Vector3 localPos;
            public Quaternion localRot;
            // The game's own placement of the tool, taken when the tool is first moved.
            public Vector3 frameLocalPos;
            /// <summary>
            /// Captured game placement that RestoreHeldItems writes back.
            /// </summary>
            public Quaternion frameLocalRot;
            public bool captured;
            public HumanBodyBones hand;
            public Quaternion extra;
            public bool followHandRotation;
            public Vector3 offset;
            public HumanBodyBones[] fingers;
        }

        private void SetupHeld(CostumeManifest cm)
        {
            _held.Clear();
            // Tools follow the hands only if both the manifest and the config allow it.
            if (!cm.HeldItemsFollowHands || !Plugin.CfgHeldItemsFollowHands.Value) return;
            Set(_sw.rightHand, HumanBodyBones.RightHand, cm.RightHandRotation);
            Set(_sw.leftHand, HumanBodyBones.LeftHand, cm.LeftHandRotation);

            void Set(Component c, HumanBodyBones hand, float[] euler)
            {
                if (c == null) return;
                Quaternion extra = euler is { Length: >= 3 } ? Quaternion.Euler(euler[0], euler[1], euler[2]) : Quaternion.identity;
                // "Hand" in any case turns the grip with the model hand; any other value keeps the
                // game hand's rotation.
                bool follow = string.Equals(cm.HeldItemRotation, "Hand", StringComparison.OrdinalIgnoreCase);
                var off = hand == HumanBodyBones.RightHand ? cm.RightHandOffset : cm.LeftHandOffset;
                // middle, index, ring, little: the first one found on both rigs sets the hand scale
                var fingers = hand == HumanBodyBones.RightHand
                    ? new[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightRingProximal, HumanBodyBones.RightLittleProximal }
                    : new[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftLittleProximal };
                _held.Add(new Held
                {
                    tool = c.transform, localPos = c.transform.localPosition, localRot = c.transform.localRotation,
                    hand = hand, extra = extra, followHandRotation = follow, fingers = fingers,
                    offset = off is { Length: >= 3 } ? new Vector3(off[0], off[1], off[2]) : Vector3.zero,
                });
            }
        }

        /// <summary>
        /// Moves the equipped tool(s) to the model's hand, keeping the game's hand/tool offset but scaled to
        /// the hand size ratio and turned with the chosen grip.
        /// </summary>
        private void MoveHeldItems()
        {
            if (_held.Count == 0) return;
            foreach (var h in _held)
            {
                if (h.tool == null || !_rig.TryGetLink(h.hand, out var gameHand, out var modelHand, out var fix)) continue;
                if (h.tool.parent == null) continue; // the game de-parents the tool transiently
                // After a restore the next move re-reads the tool's local pose, so what is
                // captured is the game's placement rather than the moved one.
                if (!_heldMoved || !h.captured)
                {
                    h.frameLocalPos = h.tool.localPosition;
                    h.frameLocalRot = h.tool.localRotation;
                    h.captured = true;
                }
                // The model hand's rotation with the rig's bone fix removed, or the game hand's
                // own rotation.
                var grip = h.followHandRotation ? modelHand.rotation * Quaternion.Inverse(fix) : gameHand.rotation;
                var ps = h.tool.parent.lossyScale;
                var scale = HandScale(h, gameHand, modelHand);
                // Game offset scaled by the parent's world scale and the hand ratio, plus the
                // manifest offset, turned by the grip: local (0, 0.1, 0), parent scale 1 and ratio
                // 2 put the tool 0.2 along the grip's up from the model hand.
                h.tool.position = modelHand.position + grip * (
                    Vector3.Scale(h.frameLocalPos, ps) * scale
                    + Vector3.Scale(h.offset, ps));
                // The manifest's extra rotation is applied last, in the tool's own frame.
                h.tool.rotation = grip * h.frameLocalRot * h.extra;
            }
            _heldMoved = true;
        }

        /// <summary>
        /// Ratio of the model's hand-to-finger distance to the game's, taken from the first finger
        /// linked on both rigs with distances over 1e-4.
        /// </summary>
        private float HandScale(Held h, Transform gameHand, Transform modelHand)
        {
            if (h.fingers == null) return 1f;
            foreach (var b in h.fingers)
            {
                if (!_rig.TryGetLink(b, out var gameF, out var modelF, out _)) continue;
                float gd = (gameF.position - gameHand.position).magnitude;
                float md = (modelF.position - modelHand.position).magnitude;
                // Game 0.05 and model 0.15 give 3; model 0.3 would give 6, clamped to 4.
                if (gd > 1e-4f && md > 1e-4f) return Mathf.Clamp(md / gd, 0.5f, 4f);
            }
            // No usable finger leaves the tool at the game's size.
            return 1f;
        }

        /// <summary>Puts the club back where the game left it.</summary>
        internal void RestoreHeldItems()
        {
            if (!_heldMoved) return;
            foreach (var h in _held)
            {
                // Tools never captured have no saved placement to restore.
                if (h.tool == null || !h.captured) continue;
                h.tool.localPosition = h.frameLocalPos;
                h.tool.localRotation = h.frameLocalRot;
            }
            _heldMoved = false;
        }
    }
}
