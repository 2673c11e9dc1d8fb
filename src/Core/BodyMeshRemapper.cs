/*
 * rewrites a cosmetic mesh's skinning from the bone order stored in its manifest into the game's
 * bone order. ForGame picks the game's bone names and bindposes (from the live rig cache, or a
 * built-in list when that is null), returns early when no remap is possible or needed, then builds
 * a manifest-to-game index map, folding unknown bones onto ancestors through GameBoneOrder.Parent.
 * It then builds a bindpose per game bone, rewrites every vertex weight through the map on an
 * instantiated copy, and stores that copy in a static cache keyed by the source mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SBGCosmetics.Core
{
    public static class BodyMeshRemapper
    {
        #region Fields

        /// <summary>
        /// entries are never removed, so each remapped copy lives as long as the process
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> _cache = new Dictionary<Mesh, Mesh>();

        #endregion Fields

        #region Methods

        /// <summary>re-order a parsed mesh's vertex weights and bindposes so they line up with the
        /// running game's own rig. The mesh arrives with manifest bone order; we remap into game order.
        /// A manifest bone the game rig doesn't have folds into its nearest ancestor that does exist.
        /// A game bone with no bindpose of its own from the mesh takes the game's bindpose at that
        /// index, or identity when there is none.
        /// Returns the mesh untouched when orders already match, the manifest carries no bone names,
        /// or the mesh isn't readable. The remapped mesh is a cached instance copy per original.</summary>
        public static Mesh ForGame(CustomCosmetic c, Mesh mesh, bool shoes)
        {
            if (mesh == null) return null;

            // game order comes from the live rig, falling back to the built-in order
            var gameBones = (shoes ? GameRigCache.ShoeBoneNames : GameRigCache.BodyBoneNames) ?? (shoes ? GameBoneOrder.Shoes : GameBoneOrder.Body);
            // may be null; the bindpose fill further down then uses identity
            var gameRigBindposes = shoes ? GameRigCache.ShoeBindposes : GameRigCache.BodyBindposes;

            var manifest = c.Manifest.BoneNames;
            // no bone names recorded: nothing to remap by, use the mesh as it is
            if (manifest == null || manifest.Count == 0)
            {
                // only a warning; the mesh is still returned as is
                if (mesh.bindposes.Length != gameBones.Length)
                    Plugin.Log.LogWarning(c.Id + ": mesh has " + mesh.bindposes.Length + " bones but the game's " +
                        (shoes ? "shoes" : "body") + " renderer has " + gameBones.Length +
                        " and the manifest has no bone names. It will deform wrongly; rebuild it with the SDK.");
                return mesh;
            }
            // same names in the same order means indices already line up
            if (manifest.SequenceEqual(gameBones)) return mesh;

            // checked after the order tests, so a mesh that needs no remap is never cached
            if (_cache.TryGetValue(mesh, out var cached)) return cached;

            // boneWeights and bindposes can't be read from a mesh without Read/Write access
            if (!mesh.isReadable)
            {
                Plugin.Log.LogWarning(c.Id + ": bone order differs from the game and the mesh isn't Read/Write enabled, can't remap. Rebuild with the current SDK.");
                return mesh;
            }

            // for each manifest bone: which game bone it maps to (directly, or via its nearest
            // ancestor that the game rig has)
            var gameIdx = new Dictionary<string, int>();
            // if the game list repeats a name, its first index is kept
            for (int g = 0; g < gameBones.Length; g++) if (!gameIdx.ContainsKey(gameBones[g])) gameIdx[gameBones[g]] = g;
            int[] map = new int[manifest.Count];
            int foldedCount = 0;
            for (int i = 0; i < manifest.Count; i++)
            {
                string name = manifest[i];
                int depth = 0;
                // climbs at most 32 parents; e.g. a bone A missing from the game with parent B
                // present ends with name B and maps to B's index
                while (name != null && !gameIdx.ContainsKey(name) && depth++ < 32)
                    name = GameBoneOrder.Parent.TryGetValue(name, out var p) && !string.IsNullOrEmpty(p) ? p : null;
                // a chain that runs out of parents (name null) or hits the depth cap lands on the
                // game's "Root" index, or 0 without one
                map[i] = name != null && gameIdx.TryGetValue(name, out var idx) ? idx : (gameIdx.TryGetValue("Root", out var root) ? root : 0);
                // counts both folds onto an ancestor and falls back to the root
                if (name != manifest[i]) foldedCount++;
            }

            // bindposes carried over from the mesh wherever a manifest bone matches a game bone by name;
            // first match wins
            var meshBindposes = mesh.bindposes;
            var gameBindposes = new Matrix4x4[gameBones.Length];
            var hasOwn = new bool[gameBones.Length];
            // bounded by both lengths so a manifest longer than the mesh's bindposes can't index
            // past them
            for (int i = 0; i < manifest.Count && i < meshBindposes.Length; i++)
            {
                int gIdx = map[i];
                // folded bones are skipped, so an ancestor only ever takes the bindpose recorded
                // under its own name
                if (manifest[i] != gameBones[gIdx] || hasOwn[gIdx]) continue;
                gameBindposes[gIdx] = meshBindposes[i];
                hasOwn[gIdx] = true;
            }
            for (int g = 0; g < gameBindposes.Length; g++)
                if (!hasOwn[g]) gameBindposes[g] = gameRigBindposes != null && g < gameRigBindposes.Length ? gameRigBindposes[g] : Matrix4x4.identity;

            // a copy, so the original mesh asset keeps its manifest-order data
            var remapped = UnityEngine.Object.Instantiate(mesh);
            remapped.name = mesh.name + "_SBG";

            var weights = mesh.boneWeights;
            for (int i = 0; i < weights.Length; i++)
            {
                var w = weights[i];
                w.boneIndex0 = Map(map, w.boneIndex0);
                w.boneIndex1 = Map(map, w.boneIndex1);
                w.boneIndex2 = Map(map, w.boneIndex2);
                w.boneIndex3 = Map(map, w.boneIndex3);
                weights[i] = w;
            }
            remapped.boneWeights = weights;
            remapped.bindposes = gameBindposes;

            _cache[mesh] = remapped;
            Plugin.Log.LogInfo(c.Id + ": remapped " + manifest.Count + " bones onto the game's " + (shoes ? "shoes" : "body") + " order" +
                (foldedCount > 0 ? " (" + foldedCount + " merged into parents)" : ""));
            return remapped;
        }

        /// <summary>
        /// an index outside the manifest goes to game bone 0, e.g. weight index 40 with a 30-entry
        /// manifest
        /// </summary>
        private static int Map(int[] map, int i) => i >= 0 && i < map.Length ? map[i] : 0;

        #endregion Methods
    }
}
