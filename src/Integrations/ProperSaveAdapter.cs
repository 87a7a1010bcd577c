/*
 * Saves and restores the plugin's queue through ProperSave, using only reflection and only on the
 * server. Gather writes the encoded QueueDocument under a versioned key into ProperSave's
 * modded-data dictionary. Loaded decodes that value into pending. Update is polled and applies
 * pending once a run exists and the first local user has a cached body, no sooner than 0.75
 * seconds after loading. A pending queue is dropped after 30 seconds or when the run is destroyed,
 * and Dispose removes the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CommandQueueRemastered.Core;
using CommandQueueRemastered.Game;
using RoR2;
using UnityEngine;
using Networking = UnityEngine.Networking;

namespace CommandQueueRemastered.Integrations {
    internal sealed class ProperSaveAdapter : IDisposable {
        /// <summary>
        /// Saves are read and written under this key, so changing it makes queues in existing saves
        /// unreadable.
        /// </summary>
        private const string SaveKey = "local.CommandQueueRemastered.queue.v1";
        private readonly RemasteredPlugin plugin; private readonly List<KeyValuePair<EventInfo, Delegate>> subscriptions = new List<KeyValuePair<EventInfo, Delegate>>();
        /// <summary>
        /// pending holds a decoded queue waiting to be applied; loadedAt uses unscaled time, so the
        /// delay and timeout are measured in real time and ignore timescale.
        /// </summary>
        private QueueDocument pending; private float loadedAt;
        public ProperSaveAdapter(RemasteredPlugin plugin) => this.plugin = plugin;

        public void Initialize() {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetType("ProperSave.SaveFile") != null);
            if (assembly == null) { plugin.LogInfo("ProperSave not installed; run queue saving disabled."); return; }
            // If the second subscription fails, Dispose in the catch removes the first handler.
            try {
                Subscribe(assembly.GetType("ProperSave.SaveFile", true), "OnGatherSaveData", Gather);
                Subscribe(assembly.GetType("ProperSave.Loading", true), "OnLoadingEnded", Loaded);
                Run.onRunDestroyGlobal += OnRunEnd;
                plugin.LogInfo("ProperSave integration registered (singleplayer / host).");
            } catch (Exception exception) { Dispose(); plugin.LogError("ProperSave integration could not initialize", exception); }
        }

        /// <summary>
        /// Compiles a delegate of the event's exact handler type that converts its single argument
        /// to object and forwards it to the callback. This avoids compile-time ProperSave types,
        /// and only events with one parameter are accepted.
        /// </summary>
        private void Subscribe(Type type, string name, Action<object> callback) {
            EventInfo eventInfo = type.GetEvent(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMemberException(type.FullName, name);
            ParameterInfo[] parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters();
            if (parameters.Length != 1) throw new InvalidOperationException("Unsupported ProperSave event: " + name);
            ParameterExpression it = Expression.Parameter(parameters[0].ParameterType);
            var call = Expression.Invoke(Expression.Constant(callback), Expression.Convert(it, typeof(object)));
            Delegate handler = Expression.Lambda(eventInfo.EventHandlerType, call, it).Compile();
            eventInfo.AddEventHandler(null, handler); subscriptions.Add(new KeyValuePair<EventInfo, Delegate>(eventInfo, handler));
        }

        private void Gather(object data) {
            try {
                // Clients, and calls made outside a run, add no key, so such a save holds no
                // queue.
                if (!Networking.NetworkServer.active || !Run.instance) return;
                ((Dictionary<string, object>)data)[SaveKey] = QueueDocument.Capture(plugin.Queue).Encode();
                plugin.LogInfo("ProperSave captured " + plugin.Queue.Entries.Sum(entry => entry.Count) + " queued items.");
            } catch (Exception exception) { plugin.LogError("ProperSave queue capture failed", exception); }
        }

        private void Loaded(object save) {
            // Cleared first, so a failed or empty read never leaves an older queue pending.
            pending = null;
            try {
                if (save == null || !Networking.NetworkServer.active) return;
                // Single throws unless exactly one matching generic overload exists; that case is
                // caught and logged.
                MethodInfo tryGet = save.GetType().GetMethods()
                    .Single(candidate => candidate.Name == "TryGetModdedData" && candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == 1)
                    .MakeGenericMethod(typeof(string));
                string encoded = tryGet.Invoke(save, new object[] { SaveKey }) as string;
                if (string.IsNullOrEmpty(encoded)) { plugin.LogInfo("ProperSave file contains no Remastered queue."); return; }
                pending = QueueDocument.Decode(encoded); loadedAt = Time.unscaledTime;
                plugin.LogInfo("ProperSave queue read; waiting for the local player to spawn.");
            } catch (Exception exception) { plugin.LogError("ProperSave queue read failed", exception); }
        }

        public void Update() {
            if (pending == null) return;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // For example, a queue loaded at 100 s is applied on the first Update at or after
            // 100.75 s in which a run and a body exist.
            if (Run.instance && user?.cachedBody && Time.unscaledTime - loadedAt >= .75f) {
                // Cleared before applying, so a failing restore runs once instead of on every
                // frame.
                QueueDocument restored = pending; pending = null;
                try {
                    // Entries whose pickup no longer resolves to an item definition are dropped,
                    // and their stack counts are reported as skipped.
                    var available = restored.Queue.Where(entry => ItemGroups.Definition(entry.Pickup)).ToList();
                    int skipped = restored.Queue.Except(available).Sum(entry => entry.Count);
                    plugin.Queue.Replace(available, restored.RepeatedTiers);
                    plugin.LogInfo("ProperSave restored " + available.Sum(entry => entry.Count) + " queued items; skipped " + skipped + " unavailable items.");
                } catch (Exception exception) { plugin.LogError("ProperSave queue restore failed", exception); }
            } else if (Time.unscaledTime - loadedAt > 30f) {
                // Reached only while the restore conditions are unmet and more than 30 seconds
                // have passed.
                pending = null; plugin.LogWarning("ProperSave queue restore timed out waiting for a local player.");
            }
        }

        private void OnRunEnd(Run run) => pending = null;
        public void Dispose() {
            foreach (KeyValuePair<EventInfo, Delegate> subscription in subscriptions) {
                // Each removal is guarded separately, so one failure does not leave the other
                // handler attached.
                try { subscription.Key.RemoveEventHandler(null, subscription.Value); } catch (Exception exception) { plugin.LogError("ProperSave event cleanup failed", exception); }
            }
            subscriptions.Clear(); pending = null; Run.onRunDestroyGlobal -= OnRunEnd;
        }
    }
}
