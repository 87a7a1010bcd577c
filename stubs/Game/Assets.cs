// Stand-in for Unity's addressable assets (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement.AsyncOperations) and networking (UnityEngine.Networking): a load
// completes on a later frame with the asset registered under its key, or fails for an unknown key.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class AssetLoad
    {
        internal object key;
        internal int readyFrame;
        internal bool released;
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal AssetLoad load;
        public bool IsDone => load != null && Time.frameCount >= load.readyFrame;
        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None : Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject Result => IsDone && AddressableAssets.Addressables.Registered.TryGetValue(load.key, out var asset) && asset is TObject found ? found : default;
        public Exception OperationException => Status == AsyncOperationStatus.Failed ? new KeyNotFoundException("No asset is registered under " + load.key + ".") : null;
        public bool IsValid() => load != null && !load.released;
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        private readonly string key;
        public AssetReference(string key) => this.key = key;
        public virtual object RuntimeKey => key;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
    }

    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> Registered = new Dictionary<object, Object>();

        /// <summary>
        /// A load here always finishes on the next frame, and it succeeds only if an asset of the
        /// asked type is registered under the key; Unity's Addressables reads catalogs and bundles,
        /// with no fixed timing.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject> { load = new AssetLoad { key = key, readyFrame = Time.frameCount + 1 } };

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.load.released = true;
    }
}

namespace UnityEngine.Networking
{
    public sealed class NetworkServer
    {
        /// <summary>True while the local player hosts a run.</summary>
        public static bool active { get; internal set; }
    }
}
