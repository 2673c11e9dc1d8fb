/*
 * The costume's own small types: how a rig follows the golfer and is sized, the jiggle-bone
 * settings, a proxy rig's rest bone, and the player-loop markers CostumeSystem inserts.
 */
using UnityEngine;

namespace SBGCosmetics.Costume
{
    /// <summary>Generic copies per-bone world rotations; Muscle copies the humanoid pose.</summary>
    public enum RetargetMode { Generic, Muscle }

    /// <summary>Height fits 1.8 m, Body (Hips) the hip height, Head the head height; None keeps the model's size.</summary>
    public enum CostumeScaleMode { Height, Body, Hips = Body, Head, None }

    /// <summary>One jiggle-bone entry for SpringBones.</summary>
    public class SpringBoneSettings
    {
        public string bone;
        public float stiffness, damping, gravity;
        /// <summary>Degrees; 0 or less means 180.</summary>
        public float maxAngle;
        public float inertia;
        public bool includeChildren;
    }

    /// <summary>One bone of a proxy rig: its path below the root and its rest pose relative to its parent.</summary>
    public class RestBone
    {
        public string path;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public static partial class CostumeSystem
    {
        /// <summary>Player-loop markers: drive costumes after animation, restore the golfer's pose.</summary>
        public struct SBGCostumeDrive { }
        public struct SBGCostumeRestore { }
        public struct SBGCostumeRestoreEarly { }
    }
}
