// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets and
// UnityEngine.ResourceManagement): resource locators answer keys with locations, resource
// providers turn locations into objects. Everything completes at once (no asynchronous loading).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        IList<IResourceLocation> Dependencies { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, string providerId, Type t, params IResourceLocation[] dependencies)
        {
            PrimaryKey = name; InternalId = id; providerId_ = providerId; ResourceType = t;
            Dependencies = new List<IResourceLocation>(dependencies ?? new IResourceLocation[0]);
        }
        public string InternalId { get; }
        readonly string providerId_;
        string IResourceLocation.ProviderId => providerId_;
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; }
        public IList<IResourceLocation> Dependencies { get; }
        public override string ToString() => InternalId;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    [Flags] public enum ProviderBehaviourFlags { None = 0, CanProvideWithFailedDependencies = 1 }

    public struct ProvideHandle
    {
        readonly Action<object, bool, Exception> _complete;
        internal ProvideHandle(IResourceLocation location, Type type, Action<object, bool, Exception> complete) { Location = location; Type = type; _complete = complete; }
        public IResourceLocation Location { get; }
        public Type Type { get; }
        public void Complete<T>(T result, bool status, Exception exception) => _complete(result, status, exception);
    }

    public interface IResourceProvider
    {
        string ProviderId { get; }
        ProviderBehaviourFlags BehaviourFlags { get; }
        Type GetDefaultType(IResourceLocation location);
        bool CanProvide(Type type, IResourceLocation location);
        void Provide(ProvideHandle provideHandle);
        void Release(IResourceLocation location, object asset);
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        IEnumerable<IResourceLocation> AllLocations { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<T>
    {
        internal Box _box;
        internal sealed class Box { public T Result; public AsyncOperationStatus Status; public Exception Error; public Action Release; }
        internal static AsyncOperationHandle<T> Done(T result, Exception error) =>
            new AsyncOperationHandle<T> { _box = new Box { Result = result, Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed, Error = error } };
        /// <summary>
        /// IsDone is fixed at true in this stub, while Unity's handle reports false until the
        /// operation has finished.
        /// </summary>
        public bool IsDone => true;
        public T Result => _box.Result;
        public AsyncOperationStatus Status => _box.Status;
        public Exception OperationException => _box.Error;
        /// <summary>
        /// Returns the stored result at once; Unity's WaitForCompletion blocks until the operation
        /// ends, and here nothing is ever pending.
        /// </summary>
        public T WaitForCompletion() => Result;
        /// <summary>Already complete, so a handler added here runs at once.</summary>
        public event Action<AsyncOperationHandle<T>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public IList<IResourceProvider> ResourceProviders { get; } = new List<IResourceProvider>();
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager();
        static readonly List<IResourceLocator> Locators = new List<IResourceLocator>();
        public static IEnumerable<IResourceLocator> ResourceLocators => Locators;

        /// <summary>
        /// autoReleaseHandle is ignored and no content catalog is loaded: the handle only carries
        /// the first locator added so far, or null if none was added. Unity loads the catalogs at
        /// this call.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle = true) =>
            AsyncOperationHandle<IResourceLocator>.Done(Locators.FirstOrDefault(), null);

        public static void AddResourceLocator(IResourceLocator locator) => Locators.Add(locator);

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var all = new List<IResourceLocation>();
            foreach (var l in Locators) if (l.Locate(key, type, out var found) && found != null) all.AddRange(found);
            return AsyncOperationHandle<IList<IResourceLocation>>.Done(all, null);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var loc = key as IResourceLocation;
            if (loc == null)
                foreach (var l in Locators)
                    if (l.Locate(key, typeof(T), out var found) && found != null && found.Count > 0) { loc = found[0]; break; }
            if (loc == null) return AsyncOperationHandle<T>.Done(default, new Exception("InvalidKeyException: no location for key " + key));
            var provider = ResourceManager.ResourceProviders.FirstOrDefault(p => p.ProviderId == loc.ProviderId && p.CanProvide(typeof(T), loc));
            if (provider == null) return AsyncOperationHandle<T>.Done(default, new Exception("no provider " + loc.ProviderId));
            T result = default; Exception error = null;
            provider.Provide(new ProvideHandle(loc, typeof(T), (o, ok, e) => { if (ok && o is T t) result = t; else error = e ?? new Exception("provider failed for " + key); }));
            var handle = AsyncOperationHandle<T>.Done(result, error);
            handle._box.Release = () => provider.Release(loc, result);
            return handle;
        }

        /// <summary>Hands a loaded asset back to the provider that served it; a locations handle holds nothing.</summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) { handle._box.Release?.Invoke(); handle._box.Release = null; }
    }

    public class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID { get; }
        public object RuntimeKey => AssetGUID;
        /// <summary>
        /// Any non-empty GUID counts as valid in this stub, unlike Unity, whose check also requires
        /// the key to parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public AsyncOperationHandle<T> LoadAssetAsync<T>() => Addressables.LoadAssetAsync<T>(AssetGUID);
        public override string ToString() => "[" + AssetGUID + "]";
    }

    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public class AssetReferenceTexture2D : AssetReferenceT<Texture2D>
    {
        public AssetReferenceTexture2D(string guid) : base(guid) { }
    }
}
