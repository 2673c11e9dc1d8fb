// Stand-ins for packages the game ships with: Unity Localization (LocalizationSettings,
// SelectedLocale), Cysharp UniTask (UniTask, Forget) and Mirror networking (NetworkBehaviour,
// isLocalPlayer). Only the members the plug-in calls; a UniTask here wraps a plain Task.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public static Locale CreateLocale(string code) { var l = CreateInstance<Locale>(); l.Identifier = new LocaleIdentifier(code); l.name = code; return l; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; } = Locale.CreateLocale("en");
    }
}

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();
        /// <summary>
        /// Unlike UniTask's Yield, which resumes on a later player-loop step, this returns a
        /// finished task, so an await continues at once on the same call.
        /// </summary>
        public static UniTask Yield() => new UniTask(Task.CompletedTask);
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder _b;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { _b = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(_b.Task);
        public void Start<TStateMachine>(ref TStateMachine sm) where TStateMachine : IAsyncStateMachine => _b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => _b.SetStateMachine(sm);
        public void SetResult() => _b.SetResult();
        public void SetException(Exception e) => _b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => _b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public static class UniTaskExtensions
    {
        /// <summary>Lets the task run on without waiting; a fault is logged as Unity's UniTask does.</summary>
        public static void Forget(this UniTask t)
        {
            var task = t.task;
            if (task == null) return;
            if (task.IsFaulted) UnityEngine.Debug.LogError(task.Exception?.InnerException);
            else task.ContinueWith(x => { if (x.IsFaulted) UnityEngine.Debug.LogError(x.Exception?.InnerException); }, TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}

namespace Mirror
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
        /// <summary>
        /// Unlike Mirror, where isServer is read-only and true only on a server, this stub lets the
        /// host set it and starts it as true.
        /// </summary>
        public bool isServer { get; set; } = true;
    }
}
