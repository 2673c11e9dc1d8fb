// Stand-in for the Unity engine's runtime services: Time, Application, Camera, LayerMask,
// Resources, Debug and the player loop (UnityEngine.LowLevel / UnityEngine.PlayerLoop). The
// stand-in runs frames only when the host calls PlayerLoop.RunFrames; each frame walks the loop
// tree, calling the plug-in's inserted systems and the script Update/LateUpdate/coroutine steps.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This is simulated time, advanced only by RunFrames, not the wall clock that Unity's
        /// realtimeSinceStartup reads.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Application
    {
        public static string productName = "Super Battle Golf";
        public static string version = "1.0";
        public static string unityVersion = "6000.0.0f1";
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public struct LayerMask
    {
        /// <summary>Layer names as the host game's project settings define them.</summary>
        public static readonly string[] Names = new string[32];
        static LayerMask() { Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI"; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();
        /// <summary>
        /// This does nothing and returns nothing, whereas Unity's version unloads assets and
        /// returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.Error.WriteLine("[Error] " + m);
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
        public override string ToString() => type?.Name ?? "";
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem _current = Default();

        static PlayerLoopSystem Node(Type t, params Type[] children) =>
            new PlayerLoopSystem { type = t, subSystemList = children.Select(c => new PlayerLoopSystem { type = c }).ToArray() };

        static PlayerLoopSystem Default() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Node(typeof(UnityEngine.PlayerLoop.Initialization)),
                Node(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                Node(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                Node(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Node(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                Node(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                Node(typeof(UnityEngine.PlayerLoop.PostLateUpdate)),
            }
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(_current);
        public static PlayerLoopSystem GetDefaultPlayerLoop() => Default();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => _current = Copy(loop);

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            s.subSystemList = s.subSystemList?.Select(Copy).ToArray();
            return s;
        }

        /// <summary>The engine's main loop: runs n frames of the current player loop.</summary>
        public static void RunFrames(int n, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
            {
                Time.frameCount++;
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                Run(_current);
            }
        }

        /// <summary>
        /// Only the Update, coroutine and LateUpdate script steps are dispatched. FixedUpdate is
        /// never sent to scripts, unlike in Unity.
        /// </summary>
        static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception e) { Console.Error.WriteLine("[Unity] Exception in player loop system " + s.type?.Name + ": " + e); }
            }
            else if (s.type == typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate)) Messages.RunBehaviours("Update");
            else if (s.type == typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)) Messages.RunCoroutines();
            else if (s.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) Messages.RunBehaviours("LateUpdate");
            if (s.subSystemList != null) foreach (var c in s.subSystemList) Run(c);
        }
    }
}
