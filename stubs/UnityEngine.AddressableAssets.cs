// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement), which
// can't be had here. Addresses resolve from a registry that the host fills (Addressables.Register) in place
// of the game's asset catalog; a load is done at once, failed for an unknown address or an asset of another type.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        /// <summary>The game's asset catalog: the asset found at an address.</summary>
        public static void Register(string key, object asset) => assets[key] = asset;
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var op = new AsyncOperationHandle<T>.Operation();
            if (!assets.TryGetValue(key?.ToString() ?? "", out var asset)) op.error = new KeyNotFoundException("No asset at address " + key);
            else if (asset is T found) op.result = found;
            else op.error = new InvalidCastException("The asset at " + key + " is a " + asset?.GetType().Name + ", not a " + typeof(T).Name);
            return new AsyncOperationHandle<T>(op);
        }
        public static void Release<T>(AsyncOperationHandle<T> handle) { if (handle.IsValid()) handle.op.released = true; }
    }

    /// <summary>The game's serialized data sets its guid; nothing here makes one.</summary>
    public partial class AssetReference
    {
        readonly string guid;
        public virtual object RuntimeKey => guid;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(guid);
    }
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public partial struct AsyncOperationHandle<TObject>
    {
        internal sealed class Operation { internal TObject result; internal Exception error; internal bool released; }
        internal readonly Operation op;
        internal AsyncOperationHandle(Operation op) => this.op = op;
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => IsValid();
        public float PercentComplete => IsDone ? 1f : 0f;
        public AsyncOperationStatus Status => !IsValid() ? AsyncOperationStatus.None : op.error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject Result => IsValid() ? op.result : default;
        public Exception OperationException => op?.error;
    }
}
