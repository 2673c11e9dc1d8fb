/*
 * registers a custom locator and provider with Addressables once it has initialized, so the game's
 * own address loads can reach cosmetics held in memory. The locator answers string keys (the
 * metadata label, each cosmetic's persistent guid, its model key and its extra keyed assets) with
 * locations tagged with ProviderId. The provider picks those locations up and asks
 * CosmeticRegistry.Resolve for the object behind the location's internal id. Install has to run
 * first; Register only takes effect once, guarded by the _installed flag, and the single locator
 * keeps its location cache for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace SBGCosmetics.Core
{
    // serves our cosmetics straight out of memory when the game asks for them by address
    public static class AddressablesBridge
    {
        // asset-manager queries metadata with this exact label
        public const string MetadataLabel = "cosmetics-metadata";
        /// <summary>
        /// locations carry this id and the provider's CanProvide matches on it, so it must stay
        /// equal on both sides
        /// </summary>
        public const string ProviderId = "SBGCosmetics.Provider";
        public const string LocatorId = "SBGCosmetics.Locator";

        private static readonly Locator _locator = new Locator();
        private static readonly Provider _provider = new Provider();
        /// <summary>
        /// set only after Register fully succeeds, so an exception there leaves it false and a
        /// later Install call can retry
        /// </summary>
        private static bool _installed;
        public static bool Installed => _installed;

        public static void Install()
        {
            if (_installed) return;
            try
            {
                // the handle is kept rather than auto-released so IsDone and Completed can still
                // be read on it
                var handle = Addressables.InitializeAsync(autoReleaseHandle: false);
                // register straight away when init already finished, otherwise wait for it to
                // complete
                if (handle.IsDone) Register();
                else handle.Completed += _ => Register();
            }
            catch (Exception e) { Plugin.Log.LogError("Addressables init hook failed: " + e); }
        }

        private static void Register()
        {
            if (_installed) return;
            try
            {
                var providers = Addressables.ResourceManager.ResourceProviders;
                // guards a retry after a failed Register from adding a second provider with the
                // same id
                if (!providers.Any(p => p.ProviderId == ProviderId)) providers.Add(_provider);
                Addressables.AddResourceLocator(_locator);
                _installed = true;
                Plugin.Log.LogInfo("Addressables bridge installed (" + CosmeticRegistry.All.Count + " custom cosmetic(s)).");
            }
            catch (Exception e) { Plugin.Log.LogError("Registering the Addressables locator failed: " + e); }
        }

        private sealed class Location : ResourceLocationBase
        {
            /// <summary>
            /// the key doubles as the internal id, which is what Provide hands to
            /// CosmeticRegistry.Resolve; no dependencies
            /// </summary>
            public Location(string key, Type type) : base(key, key, ProviderId, type, Array.Empty<IResourceLocation>()) { }
        }

        private sealed class Locator : IResourceLocator
        {
            public string LocatorId => AddressablesBridge.LocatorId;
            public IEnumerable<object> Keys
            {
                get
                {
                    // rebuilt on every read from the live registry, so cosmetics added later
                    // appear; disabled ones are not filtered out here
                    var keys = new List<object> { MetadataLabel };
                    foreach (var c in CosmeticRegistry.All)
                    {
                        keys.Add(c.PersistentGuid);
                        keys.Add(c.ModelKey);
                        keys.AddRange(c.Keyed.Keys);
                    }
                    return keys;
                }
            }

            /// <summary>cached per key+type so the game gets the same instance for repeated loads</summary>
            private readonly Dictionary<string, IResourceLocation> _cache = new Dictionary<string, IResourceLocation>();

            private IResourceLocation Get(string key, Type t)
            {
                // one location per key and type, e.g. "abc" asked as GameObject caches under
                // "abc|UnityEngine.GameObject", and asking it as another type makes a separate
                // entry
                var id = key + "|" + t.FullName;
                if (!_cache.TryGetValue(id, out var loc)) _cache[id] = loc = new Location(key, t);
                return loc;
            }

            // face features load as the PlayerCosmeticFaceFeature component, everything else as a GameObject
            private static Type ModelType(CustomCosmetic c) =>
                CustomCosmetic.IsFaceFeature(c.Category) ? typeof(PlayerCosmeticFaceFeature) : typeof(UnityEngine.GameObject);

            /// <summary>
            /// a null or object request means no type constraint; otherwise the stored type must be
            /// assignable to the requested one, so asking a GameObject model as Texture2D fails
            /// </summary>
            private static bool Fits(Type requested, Type actual) =>
                requested == null || requested == typeof(object) || requested.IsAssignableFrom(actual);

            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                locations = null;
                // only non-empty string keys are handled; any other key object is left to other
                // locators
                if (!(key is string k) || string.IsNullOrEmpty(k)) return false;

                if (k == MetadataLabel)
                {
                    // one metadata location per enabled cosmetic; with none, returning false keeps
                    // an empty list from being reported as a match
                    if (!Fits(type, typeof(PlayerCosmeticsMetadata)) || CosmeticRegistry.All.Count == 0) return false;
                    locations = CosmeticRegistry.All.Where(c => !c.Disabled)
                        .Select(c => Get(c.PersistentGuid, typeof(PlayerCosmeticsMetadata))).ToList();
                    return locations.Count > 0;
                }

                // lookups run guid, then model key, then keyed assets, so a string present in
                // several maps resolves to the first match
                if (CosmeticRegistry.ByGuid.TryGetValue(k, out _))
                {
                    if (!Fits(type, typeof(PlayerCosmeticsMetadata))) return false;
                    locations = new List<IResourceLocation> { Get(k, typeof(PlayerCosmeticsMetadata)) };
                    return true;
                }
                if (CosmeticRegistry.ByModelKey.TryGetValue(k, out var c))
                {
                    var modelType = ModelType(c);
                    if (!Fits(type, modelType)) return false;
                    locations = new List<IResourceLocation> { Get(k, modelType) };
                    return true;
                }
                // keyed assets are typed by the runtime type of the stored object, and a null
                // entry counts as not found
                if (CosmeticRegistry.KeyedOwner.TryGetValue(k, out var owner) &&
                    owner.Keyed.TryGetValue(k, out var asset) && asset != null)
                {
                    if (!Fits(type, asset.GetType())) return false;
                    locations = new List<IResourceLocation> { Get(k, asset.GetType()) };
                    return true;
                }
                return false;
            }

            public IEnumerable<IResourceLocation> AllLocations
            {
                get
                {
                    foreach (var c in CosmeticRegistry.All)
                    {
                        // unlike the label lookup, disabled cosmetics are listed here too
                        yield return Get(c.PersistentGuid, typeof(PlayerCosmeticsMetadata));
                        yield return Get(c.ModelKey, ModelType(c));
                        foreach (var kv in c.Keyed)
                            yield return Get(kv.Key, kv.Value != null ? kv.Value.GetType() : typeof(UnityEngine.Object));
                    }
                }
            }
        }

        private sealed class Provider : IResourceProvider
        {
            public string ProviderId => AddressablesBridge.ProviderId;
            public ProviderBehaviourFlags BehaviourFlags => ProviderBehaviourFlags.None;
            /// <summary>
            /// falls back to Object when there is no location
            /// </summary>
            public System.Type GetDefaultType(IResourceLocation location) => location?.ResourceType ?? typeof(UnityEngine.Object);

            /// <summary>
            /// type is ignored here; type fitting was already done in Locate
            /// </summary>
            public bool CanProvide(System.Type type, IResourceLocation location) =>
                location != null && location.ProviderId == ProviderId;

            public void Provide(ProvideHandle provideHandle)
            {
                object result = null;
                Exception error = null;
                try
                {
                    result = CosmeticRegistry.Resolve(provideHandle.Location.InternalId, provideHandle.Type);
                    // a null result is turned into an error so the handle completes as failed
                    // instead of succeeding with nothing
                    if (result == null) error = new Exception("SBGCosmetics: nothing registered for key " + provideHandle.Location.InternalId);
                }
                catch (Exception e)
                {
                    error = e;
                    Plugin.Log.LogError($"Providing {provideHandle.Location?.InternalId} failed: {e}");
                }
                provideHandle.Complete(result, result != null, error);
            }

            /// <summary>
            /// nothing is unloaded, so the same objects stay available for later loads
            /// </summary>
            public void Release(IResourceLocation location, object asset) { /* we own the objects */ }
        }
    }
}
