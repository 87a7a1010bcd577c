/*
 * Supplies item icon sprites, using the item's own icon when it is present and otherwise starting
 * one Addressables load per item index, whose handle is kept in a dictionary. Get is polled and
 * returns null until that load has finished. Each item logs at most one failure, and Dispose
 * releases every valid handle.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace CommandQueueRemastered.Game {
    internal sealed class ItemIconCache : IDisposable {
        private readonly RemasteredPlugin plugin;
        private readonly Dictionary<ItemIndex, AsyncOperationHandle<Sprite>> loads = new Dictionary<ItemIndex, AsyncOperationHandle<Sprite>>();
        private readonly HashSet<ItemIndex> reportedFailures = new HashSet<ItemIndex>();
        public ItemIconCache(RemasteredPlugin plugin) => this.plugin = plugin;

        public Sprite Get(ItemDef item) {
            Sprite direct = item.GetIcon();
            if (direct) return direct;
            // Only the first call for an item starts a load; later calls reuse the stored handle.
            if (!loads.TryGetValue(item.itemIndex, out AsyncOperationHandle<Sprite> load)) {
                try {
                    var reference = item.GetIconReference();
                    // No handle is stored here, so later calls repeat the lookup; reportedFailures
                    // keeps the warning from repeating.
                    if (reference == null || !reference.RuntimeKeyIsValid()) { ReportFailure(item, "No valid sprite reference is available."); return null; }
                    load = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey); loads.Add(item.itemIndex, load);
                } catch (Exception exception) { ReportFailure(item, exception.ToString()); return null; }
            }
            if (!load.IsDone) return null;
            if (load.Status == AsyncOperationStatus.Succeeded && load.Result) return load.Result;
            // A failed or empty load stays in the dictionary, so it is never retried and Get keeps
            // returning null.
            ReportFailure(item, load.OperationException?.ToString() ?? "Sprite load returned no result.");
            return null;
        }

        /// <summary>
        /// HashSet.Add returns false for an index already seen, which limits logging to one warning
        /// per item.
        /// </summary>
        private void ReportFailure(ItemDef item, string reason) { if (reportedFailures.Add(item.itemIndex)) plugin.LogWarning($"Could not load item icon for {item.name}: {reason}"); }

        public void Dispose() {
            foreach (AsyncOperationHandle<Sprite> load in loads.Values) if (load.IsValid()) Addressables.Release(load);
            loads.Clear(); reportedFailures.Clear();
        }
    }
}
