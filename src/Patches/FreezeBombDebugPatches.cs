/*
 * Writes debug log lines for freeze bombs at three points: after server initialization, after a
 * collision check that reports a hit, and before the server explosion. On a hit it re-runs an
 * overlap sphere at the bomb's previous position and a sphere cast along its travel, using the
 * game's hittables mask, and lists every collider found. Private bomb fields are read through
 * field accessors built once. Positions are logged relative to the shooter. Each entry point
 * catches its own exceptions and logs a warning, so a logging failure does not escape into the
 * patched game method.
 */
using System;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SBGCosmetics.Patches
{
    // Logs freeze bomb spawns, hits and explosions.

    static class FreezeBombExplodeLog
    {
        /// <summary>
        /// Offset from the shooter's position, or the absolute position when there is no shooter;
        /// with the shooter at (10,0,5), the point (12,1,5) logs as (2,1,0).
        /// </summary>
        static Vector3 Rel(FreezeBomb b, Vector3 p)
            => b.Networkshooter != null ? p - b.Networkshooter.transform.position : p;

        static string Describe(Collider c, FreezeBomb b)
        {
            if (c == null) return "null";

            // The path is built upward through at most 6 ancestors, so a collider Hand under Arm
            // under Body gives "Body/Arm/Hand", and deeper trees are cut off above the sixth
            // parent.
            string path = c.name;
            int depth = 0;
            for (Transform t = c.transform.parent; t != null && depth < 6; t = t.parent)
            {
                path = t.name + "/" + path;
                depth++;
            }

            // Which player owns this collider?
            PlayerInfo owner = c.GetComponentInParent<PlayerInfo>(true);

            // The owner reads SHOOTER when the owning PlayerInfo is the bomb's shooter, and
            // shootCollider is true when this collider is the bomb's own shootCollider field.
            return $"'{path}' ({c.GetType().Name}, layer {LayerMask.LayerToName(c.gameObject.layer)}, trigger {c.isTrigger}, enabled {c.enabled}, " +
                $"owner {(owner == null ? "none" : owner == b.Networkshooter ? "SHOOTER" : owner.name)}, shootCollider {c == ShootCollider(b)}, at {Rel(b, c.bounds.center)})";
        }

        /// <summary>
        /// Each accessor is built once by field name and then reads that private field directly on
        /// any bomb.
        /// </summary>
        static readonly AccessTools.FieldRef<FreezeBomb, Vector3> PrevPos =
            AccessTools.FieldRefAccess<FreezeBomb, Vector3>("previousPosition");
        static readonly AccessTools.FieldRef<FreezeBomb, float> Radius =
            AccessTools.FieldRefAccess<FreezeBomb, float>("collisionRadius");
        static readonly AccessTools.FieldRef<FreezeBomb, float> Travelled =
            AccessTools.FieldRefAccess<FreezeBomb, float>("distanceTravelled");
        static readonly AccessTools.FieldRef<FreezeBomb, Collider> ShootCollider =
            AccessTools.FieldRefAccess<FreezeBomb, Collider>("shootCollider");

        /// <summary>
        /// Missing rigidbody values are printed as "?" rather than failing the whole line.
        /// </summary>
        internal static void Init(FreezeBomb b)
        {
            try
            {
                Rigidbody rb = b.GetComponent<Rigidbody>();
                Plugin.Log.LogInfo($"[FreezeBomb] SPAWN frame {Time.frameCount} at {Rel(b, b.transform.position)} " +
                    $"rb {(rb != null ? Rel(b, rb.position).ToString() : "?")}" +
                    $" vel {(rb != null ? rb.linearVelocity.ToString() : "?")} prevPos {Rel(b, PrevPos(b))} radius {Radius(b)}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("freeze log: " + e.Message); }
        }

        internal static void Check(FreezeBomb b, bool isHit, Vector3 explosionPosition)
        {
            // The postfix receives the check's return value; only a reported hit is logged.
            if (!isHit) return;
            try
            {
                // The queries start at previousPosition with the bomb's collisionRadius and
                // hittables mask, ignoring triggers, so the log lists what a sphere of that size
                // touches there.
                Vector3 pos = PrevPos(b);
                float radius = Radius(b);
                Rigidbody rb = b.GetComponent<Rigidbody>();

                int mask = (int)GameManager.LayerSettings.FreezeBombHittablesMask;

                Plugin.Log.LogInfo($"[FreezeBomb] HIT frame {Time.frameCount} explode at {Rel(b, explosionPosition)}, prevPos {Rel(b, pos)}, rb {(rb != null ? Rel(b, rb.position).ToString() : "?")}, travelled {Travelled(b):0.##}");

                foreach (Collider c in Physics.OverlapSphere(pos, radius, mask, QueryTriggerInteraction.Ignore))
                    Plugin.Log.LogInfo("[FreezeBomb]   overlap " + Describe(c, b));

                // Travel runs from the previous position to the rigidbody's position; prev (0,0,0)
                // and rb (0,0,3) cast 3 units along +z. The cast is skipped below a squared length
                // of 1e-8 (a length of 1e-4), where the direction is near zero.
                Vector3 travel = rb != null ? rb.position - pos : Vector3.zero;
                if (rb != null && travel.sqrMagnitude > 1e-8f)
                {
                    foreach (RaycastHit hit in Physics.SphereCastAll(new Ray(pos, travel), radius, travel.magnitude, mask, QueryTriggerInteraction.Ignore))
                        Plugin.Log.LogInfo($"[FreezeBomb]   cast hit at {hit.distance:0.###} " + Describe(hit.collider, b));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("freeze log: " + e.Message); }
        }

        internal static void Explode(FreezeBomb b, Vector3 worldPosition)
        {
            try
            {
                // Skipping one frame drops this method itself. The next three frames are named
                // nearest first and joined with " < "; a frame whose method is null contributes an
                // empty name.
                StackTrace st = new StackTrace(1, false);
                string stack = string.Join(" < ", st.GetFrames().Take(3).Select(f => f.GetMethod()?.Name));
                Plugin.Log.LogInfo($"[FreezeBomb] EXPLODE frame {Time.frameCount} at {Rel(b, worldPosition)} travelled {Travelled(b):0.##} via {stack}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("freeze log: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(FreezeBomb), "ServerInitialize")]
    static class FreezeBombInitLog
    {
        /// <summary>
        /// As a postfix, this logs the field values as they stand after ServerInitialize.
        /// </summary>
        static void Postfix(FreezeBomb __instance) => FreezeBombExplodeLog.Init(__instance);
    }

    // The hit check is a local function inside OnFixedBUpdate, so it is
    // patched through its compiler-generated name.
    [HarmonyPatch(typeof(FreezeBomb), "<OnFixedBUpdate>g__CheckCollision|21_0")]
    static class FreezeBombCheckLog
    {
        /// <summary>
        /// Harmony binds __result to the check's return value and explosionPosition by parameter
        /// name.
        /// </summary>
        static void Postfix(FreezeBomb __instance, bool __result, Vector3 explosionPosition) =>
            FreezeBombExplodeLog.Check(__instance, __result, explosionPosition);
    }

    [HarmonyPatch(typeof(FreezeBomb), "ServerExplode")]
    static class FreezeBombServerExplodeLog
    {
        /// <summary>
        /// As a void prefix, this logs before the explosion and always lets the original run.
        /// </summary>
        static void Prefix(FreezeBomb __instance, Vector3 worldPosition) =>
            FreezeBombExplodeLog.Explode(__instance, worldPosition);
    }
}
