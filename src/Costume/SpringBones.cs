/*
 * Simulates the bones named in settings as Verlet-style springs stepped at a fixed 60 Hz. The
 * constructor resolves each named bone under the model root, optionally with its subtree, and
 * records its rest local rotation and a tip vector. Update turns frame time into fixed steps of
 * Tick. Tick moves each simulated tip with its pivot, pulls it toward rest, adds gravity, limits
 * its angle and length, and rotates the bone to point at it. Reset returns bones to rest and
 * clears the timing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SBGCosmetics.Costume
{
    // A bone that should keep jiggling while the game drives the rig above it.
    //
    // The rest offset is re-derived from the parent EVERY frame, which is what makes the bone inseparable
    // from it, and a separate spring settles whatever movement that leaves over, within a maximum angle.
    public sealed class SpringBones
    {
        const float Step = 1f / 60f;
        const int MaxSteps = 4; // at most this many steps per update, so it can never spiral

        sealed class Joint
        {
            public Transform? t;
            public Quaternion restLocal;
            /// <summary>
            /// Local offset from the bone to its tip, scaled by the bone's lossy scale each tick.
            /// </summary>
            public Vector3 tip;
            public float stiffness, damping, gravity, maxAngle, carry;
            /// <summary>
            /// World positions of the simulated tip this step and last step, plus the pivot's
            /// position at the last tick.
            /// </summary>
            public Vector3 cur, prev, lastPos;
            public bool init;
        }

        /// <summary>
        /// Frame time not yet spent on fixed steps.
        /// </summary>
        float _acc;
        public int Count => _joints.Count;
        readonly List<Joint> _joints = new();

        public SpringBones(Transform modelRoot, IEnumerable<SpringBoneSettings> settings, ICollection<Transform>? excluded = null)
        {
            // A bone named twice, or reached through another entry's includeChildren, is added
            // once, with the first settings that reach it.
            var seen = new HashSet<Transform>();
            foreach (var entry in settings)
            {
                if (string.IsNullOrEmpty(entry.bone)) continue;
                var t = GameHumanoid.FindDeep(modelRoot, entry.bone);
                if (t != null) Add(t, entry, seen, excluded);
            }
        }

        void Add(Transform? t, SpringBoneSettings s, HashSet<Transform> seen, ICollection<Transform>? excluded)
        {
            if (t == null || !seen.Add(t)) return;
            if (excluded is not null && excluded.Contains(t)) return; // left to whoever excluded it
            Vector3 tip;
            // A leaf has no child to aim at, so its parent-to-bone offset is brought into its own
            // frame and halved, extending the bone half its length further.
            if (t.childCount > 0) tip = t.GetChild(0).localPosition;
            else tip = Quaternion.Inverse(t.localRotation) * t.localPosition * 0.5f;

            // A zero-length tip adds no joint, but its children are still visited below.
            if (tip.sqrMagnitude > 1e-12f)
                _joints.Add(new Joint
                {
                    t = t,
                    restLocal = t.localRotation,
                    tip = tip,
                    stiffness = Mathf.Lerp(0.01f, 0.5f, Mathf.Clamp01(s.stiffness)),
                    damping = Mathf.Lerp(0.02f, 0.6f, Mathf.Clamp01(s.damping)),
                    gravity = Mathf.Clamp01(s.gravity),
                    maxAngle = s.maxAngle > 0f ? Mathf.Clamp(s.maxAngle, 1f, 180f) : 180f,
                    carry = 1f - Mathf.Clamp01(s.inertia),
                });

            if (s.includeChildren)
                for (var i = 0; i < t.childCount; i++) Add(t.GetChild(i), s, seen, excluded);
        }

        // Returns every bone to its rest rotation and restarts the simulation.
        public void Reset()
        {
            foreach (var j in _joints) { j.init = false; if (j.t != null) j.t.localRotation = j.restLocal; }
            _acc = 0f;
        }

        public void Update(float dt)
        {
            if (_joints.Count == 0) return;
            _acc += Mathf.Clamp(dt, 0f, 0.1f);

            var steps = 0;
            // For example, dt 0.04 runs two steps and leaves about 0.0067 in the accumulator.
            while (_acc >= Step && steps < MaxSteps)
            {
                Tick(true);
                _acc -= Step;
                steps++;
            }
            // dt is clamped to 0.1, which could be six steps. Hitting the cap drops the rest of
            // the time instead of carrying it forward.
            if (steps == MaxSteps) _acc = 0f; // fell behind; do not try to catch up
            if (steps == 0) Tick(false);      // no fixed step was due - still keep the bone on its parent
        }

        static Vector3 Constrain(Vector3 tip, Vector3 pos, Vector3 restOff, float len, float maxAngle, Vector3 restTip)
        {
            var dir = tip - pos;
            if (dir.sqrMagnitude < 1e-12f) return restTip; // dragged onto its own pivot: fall back to rest
            if (maxAngle < 180f && Vector3.Angle(restOff, dir) > maxAngle)
                dir = Vector3.RotateTowards(restOff, dir, maxAngle * Mathf.Deg2Rad, 0f);
            return pos + dir.normalized * len;
        }

        void Tick(bool integrate)
        {
            foreach (var j in _joints)
            {
                var t = j.t;
                if (t == null) continue;

                var parent = t.parent;
                // The world rotation the bone would have at rest under its parent's current
                // rotation. Each frame starts from it, so rotations never build on the last
                // frame's result.
                var parentWorld = (parent != null ? parent.rotation : Quaternion.identity) * j.restLocal;
                var pos = t.position;

                var restOff = parentWorld * Vector3.Scale(j.tip, t.lossyScale);
                var len = restOff.magnitude;
                if (len < 1e-6f) { continue; }
                var rest = pos + restOff;
                // The teleport threshold is half the bone's y scale, but never under 0.5 units.
                var teleportDistance = 0.5f * Mathf.Max(1f, t.lossyScale.y);

                // A jump this size is a teleport (loading screen, event handoff), not a step. Treating it as one is
                // what flings a ribbon across the screen and lets it swing back and forth while it unwinds.
                bool wasTeleport;
                if (!j.init) wasTeleport = true;
                else { var jump = pos - j.lastPos; wasTeleport = jump.sqrMagnitude > teleportDistance * teleportDistance; }
                if (wasTeleport)
                { j.prev = j.cur = rest; j.init = true; j.lastPos = pos; }
                else
                {
                    // Carry the simulated tip along with the pivot, less what inertia holds back.
                    var dPos = (pos - j.lastPos) * j.carry;
                    j.cur += dPos; j.prev += dPos;
                    j.lastPos = pos;
                }

                if (integrate)
                {
                    var vel = (j.cur - j.prev) * (1f - j.damping);
                    // The damped velocity, a pull toward rest scaled by stiffness, and a downward
                    // pull of gravity * stiffness * len.
                    var goal = j.cur + vel + (rest - j.cur) * j.stiffness + Vector3.down * (j.gravity * j.stiffness * len);
                    j.prev = j.cur;
                    j.cur = Constrain(goal, pos, restOff, len, j.maxAngle, rest);
                }
                else j.cur = Constrain(j.cur, pos, restOff, len, j.maxAngle, rest);

                // Swings the rest rotation by the turn from the rest offset to the current tip
                // direction.
                t.rotation = Quaternion.FromToRotation(restOff, j.cur - pos) * parentWorld;
            }
        }
    }
}
