/*
 * Plugin entry point that tries to answer a Command pickup picker from the player's queue, and
 * otherwise lets the normal picker open. A Harmony prefix on OnDisplayBegin calls
 * ScheduleSelection, which checks the picker, computes a choice and starts a coroutine. The
 * coroutine waits a frame, recomputes everything, submits only if nothing changed, and then
 * advances the queue. pendingSelections stops a picker from being scheduled twice. manualDisplays
 * lets the fallback call to OnDisplayBegin pass through the prefix. Awake binds settings, loads
 * presets, applies patches and registers run events, and Update periodically attaches queue UI to
 * scoreboards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using CommandQueueRemastered.Core;
using CommandQueueRemastered.Game;
using CommandQueueRemastered.Integrations;
using HarmonyLib;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using UnityEngine;

namespace CommandQueueRemastered
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("com.kuberoot.commandqueuewithsave")]
    [BepInIncompatibility("local.commandqueue.iconfix")]
    [BepInIncompatibility("ProperSave_CommandQueueExtended")]
    public sealed class RemasteredPlugin : BaseUnityPlugin
    {
        public const string Guid = "local.commandqueue.remastered";
        public const string Name = "CommandQueue Remastered";
        public const string Version = "0.3.4";
        /// <summary>
        /// Edge length of an item button in UI units at an ItemScale of 1.0.
        /// </summary>
        internal const float ItemIconBaseSize = 51.2f;
        /// <summary>
        /// Static handle read by the Harmony prefix. OnDestroy clears it only if it still points to
        /// this object.
        /// </summary>
        internal static RemasteredPlugin Instance;

        /// <summary>
        /// Created as a field initializer with the item-to-group lookup, so the queue exists even
        /// when Awake stops early.
        /// </summary>
        internal readonly QueueState Queue = new QueueState(ItemGroups.GroupOf);
        internal PresetStore Presets;
        /// <summary>
        /// Holds one toggle per ItemGroups.Names entry, keyed ordinally. GroupEnabled treats a null
        /// group or a group with no entry as disabled.
        /// </summary>
        internal readonly Dictionary<string, ConfigEntry<bool>> GroupOptions = new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        internal ConfigEntry<bool> RotateRepeatedItems;
        internal ConfigEntry<GameplayInputBlocking> BlockGameplayInput;
        internal ConfigEntry<float> ItemScale;
        internal ConfigEntry<float> MenuScale;
        internal ConfigEntry<SpecialPickupBehavior> TemporaryItemBehavior;
        internal ConfigEntry<SpecialPickupBehavior> EtherealItemBehavior;
        internal ConfigEntry<ExclusiveItemBehavior> ExclusiveItemSelection;
        internal Sprite ModIcon;
        internal Texture2D ModIconTexture;
        private Harmony harmony;
        private ProperSaveAdapter properSave;
        /// <summary>
        /// Pickers with an automatic submission already scheduled. While a picker is in this set,
        /// each further display attempt is suppressed and no second coroutine is started.
        /// </summary>
        private readonly HashSet<PickupPickerController> pendingSelections = new HashSet<PickupPickerController>();
        /// <summary>
        /// Pickers whose vanilla display is being re-invoked by the fallback. ScheduleSelection
        /// returns false for them, so the prefix lets the original method run.
        /// </summary>
        private readonly HashSet<PickupPickerController> manualDisplays = new HashSet<PickupPickerController>();
        private readonly List<ScoreboardQueueUI> scoreboardViews = new List<ScoreboardQueueUI>();
        private float nextScoreboardScan;
        /// <summary>
        /// Getter for currentLocalParticipant, which is read by reflection.
        /// </summary>
        private static readonly MethodInfo localParticipantGetter = AccessTools.PropertyGetter(typeof(NetworkUIPromptController), "currentLocalParticipant");
        internal bool presetsReadFailed;

        private static bool InteractionActive(NetworkUIPromptController prompt, LocalUser user)
        {
            // True only when the prompt still exists and its current local participant is this
            // same user object, compared by reference through the object cast.
            return prompt && user != null && localParticipantGetter.Invoke(prompt, null) == (object)user;
        }

        private void Awake()
        {
            Instance = this;
            // This check runs at runtime in addition to the incompatibility attributes. If any
            // listed plugin is loaded, nothing is bound or patched, and the component disables
            // itself.
            if (new[] { "com.kuberoot.commandqueuewithsave", "local.commandqueue.iconfix", "ProperSave_CommandQueueExtended" }.Any(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey))
            {
                Logger.LogError("Disable CommandQueueExtended, IconFix and ProperSave_CommandQueueExtended before using Remastered. Remastered initialization stopped to avoid conflicting queue handlers.");
                enabled = false;
                return;
            }

            try
            {
                foreach (var group in ItemGroups.Names)
                {
                    // Every group is enabled by default.
                    GroupOptions.Add(group, Config.Bind("Groups", group, true, $"Enable the {group} queue group."));
                }

                RotateRepeatedItems = Config.Bind("General", "RotateRepeatedItems", true, "Move collected repeated items to the queue end. When disabled, keep displayed order and quantities while cycling through every queued item internally.");
                BlockGameplayInput = Config.Bind("General", "BlockGameplayInput", GameplayInputBlocking.On, "On: block gameplay in both scoreboard views. CommandQueueOnly: block only in Command Queue, allow gameplay in Players. Off: allow gameplay in both views, including while clicking, hovering, typing or confirming. UI actions can also trigger gameplay. The actual pause menu retains native control. Applies immediately.");
                // The value is copied once here and then mirrored on every change, so the queue
                // reads a plain field rather than the config entry.
                Queue.RotateRepeatedItems = RotateRepeatedItems.Value;
                RotateRepeatedItems.SettingChanged += (_, __) => Queue.RotateRepeatedItems = RotateRepeatedItems.Value;
                TemporaryItemBehavior = Config.Bind("Special items", "TemporaryItemBehavior", SpecialPickupBehavior.ManualMenu, "Behavior for timed temporary Command pickups. ManualMenu: open the normal picker. UseQueueWithoutConsuming: select the tier's current queued item without changing quantities, order or Repeat progress. UseQueueNormally: select and consume normally. Missing or unavailable queued items open the normal picker.");
                EtherealItemBehavior = Config.Bind("Special items", "EtherealItemBehavior", SpecialPickupBehavior.ManualMenu, "Behavior for ethereal Command pickups. ManualMenu: open the normal picker. UseQueueWithoutConsuming: select the tier's current queued item without changing quantities, order or Repeat progress. UseQueueNormally: select and consume normally. Missing or unavailable queued items open the normal picker.");
                ExclusiveItemSelection = Config.Bind("Special items", "ExclusiveItemSelection", ExclusiveItemBehavior.Default, "Halcyon Seed, Newly Hatched Zoea, Exposed Cerebellum, Encrypted Cerebellum, Prison Matrix and Sentry Key: Default selects from their exclusive Command essence when queued at any position. Automatic also selects without a queue entry. Existing entries follow normal consumption and Repeat rules. Pause and temporary/ethereal policies take priority. No automatic collection.");
                MenuScale = Config.Bind("General", "MenuScale", 1f, new ConfigDescription("Queue menu scale; capped to fit the screen. Default: 1.0x.", new AcceptableValueRange<float>(0.5f, 2f)));
                ItemScale = Config.Bind("General", "ItemScale", 1f, new ConfigDescription("Item button scale. 1.0x uses the compact 51.2-unit base size.", new AcceptableValueRange<float>(0.5f, 2f)));
                Presets = new PresetStore(Path.Combine(Paths.ConfigPath, "commandQueueRemastered.presets.json"));
                // A failed load is logged and flagged, and the flag skips the legacy import below.
                try { Presets.Load(); }
                catch (Exception error)
                {
                    Logger.LogError("Preset file could not be loaded; existing file retained: " + error);
                    presetsReadFailed = true;
                }
                if (!presetsReadFailed) try
                {
                    // ImportLegacy returns the number of presets it imported, and only a positive
                    // count is logged.
                    int imported = Presets.ImportLegacy(Path.Combine(Paths.ConfigPath, "commandQueueSaves.json"));
                    if (imported > 0) Logger.LogInfo($"Imported {imported} legacy CommandQueue presets. Source file retained unchanged.");
                }
                catch (Exception error) { Logger.LogError("Legacy preset import failed; no presets imported. Import will retry on next startup: " + error); }
                // The Harmony id is the plugin Guid, and OnDestroy unpatches by that same id.
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(RemasteredPlugin).Assembly);
                Logger.LogInfo("Scoreboard gameplay input hooks registered (Update and CanSendBodyInput).");
                LookingGlassCommandCompatibility.Register(harmony, this);
                Run.onRunStartGlobal += OnRunStart;
                Run.onRunDestroyGlobal += OnRunEnd;
                OptionalOptions.Register(this);
                properSave = new ProperSaveAdapter(this);
                properSave.Initialize();
                Logger.LogInfo(Name + " " + Version + " initialized. Interface: game scoreboard. Game: " + Application.version + ".");
            }
            catch (Exception error)
            {
                // OnDestroy undoes whichever steps already ran. Each of its steps tolerates unset
                // fields, and removing a handler that was never added does nothing. The component
                // is then disabled.
                Logger.LogError("Remastered initialization failed: " + error);
                OnDestroy();
                enabled = false;
            }
        }

        internal void LogError(string context, Exception exception)
        {
            Logger.LogError(context + ": " + exception);
        }

        internal void LogInfo(string message)
        {
            Logger.LogInfo(message);
        }

        internal void LogWarning(string message)
        {
            Logger.LogWarning(message);
        }

        internal bool HasPendingSelection(PickupPickerController picker)
        {
            return pendingSelections.Contains(picker);
        }

        private SpecialPickupBehavior SelectionBehavior(UniquePickup pickup)
        {
            // Passes the pickup's temporary and rental flags, together with both configured
            // behaviors, to SpecialPickupPolicy.Resolve, which returns the behavior to apply.
            return SpecialPickupPolicy.Resolve(pickup.isTempItem, pickup.isRental, TemporaryItemBehavior.Value, EtherealItemBehavior.Value);
        }

        internal bool GroupEnabled(string group)
        {
            return group != null && GroupOptions.TryGetValue(group, out var option) && option.Value;
        }

        internal MenuInputMode InputMode(LocalUser user)
        {
            // The first view reporting a mode other than KeepNative decides. Destroyed views are
            // skipped, and with no views the result is the enum default.
            return scoreboardViews.Where(view => view).Select(view => view.InputMode(user)).FirstOrDefault(mode => mode != MenuInputMode.KeepNative);
        }

        internal bool BlocksGameplay(LocalUser user)
        {
            return InputMode(user) == MenuInputMode.Block;
        }

        internal bool SuppressPauseShortcut
        {
            // True if any live view asks to suppress the pause shortcut. Destroyed views are
            // ignored.
            get { return scoreboardViews.Any(view => view && view.SuppressPauseShortcut); }
        }

        private void Update()
        {
            AttachScoreboards();
            properSave?.Update();
        }

        private void AttachScoreboards()
        {
            // The scan runs at most twice per second. It uses unscaled time, so it keeps running
            // while the time scale is zero.
            if (Time.unscaledTime < nextScoreboardScan) return;
            nextScoreboardScan = Time.unscaledTime + 0.5f;
            // Destroyed views are dropped before the new scan.
            scoreboardViews.RemoveAll(view => !view);
            foreach (var hud in FindObjectsOfType<HUD>())
            {
                if (!hud.scoreboardPanel) continue;
                var controller = hud.scoreboardPanel.GetComponentInChildren<ScoreboardController>(true);
                // A controller that already carries the component is skipped, so each scoreboard
                // gets one view.
                if (!controller || controller.GetComponent<ScoreboardQueueUI>()) continue;
                var view = controller.gameObject.AddComponent<ScoreboardQueueUI>();
                // A view is tracked only after Initialize succeeds. On failure it is disabled but
                // stays attached, so later scans skip that scoreboard instead of retrying.
                try { view.Initialize(this, hud, controller); scoreboardViews.Add(view); }
                catch (Exception error) { view.DisableAfterFailure(); LogError("Scoreboard initialization failed", error); }
            }
        }

        private void OnRunStart(Run run)
        {
            // The queue and pending selections are cleared at both run start and run end, so
            // nothing carries from one run to the next.
            Queue.Reset();
            pendingSelections.Clear();
        }

        private void OnRunEnd(Run run)
        {
            Queue.Reset();
            pendingSelections.Clear();
        }

        private void OnDestroy()
        {
            // Destroys every live view that was added, then drops the references.
            foreach (var view in scoreboardViews) if (view) Destroy(view);
            scoreboardViews.Clear();
            properSave?.Dispose();
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunEnd;
            harmony?.UnpatchAll(harmony.Id);
            if (ModIcon) Destroy(ModIcon);
            if (ModIconTexture) Destroy(ModIconTexture);
            if (Instance == this) Instance = null;
        }

        internal bool ScheduleSelection(PickupPickerController picker, LocalUser user, NetworkUIPromptController prompt, CameraRigController camera)
        {
            // A true result makes the prefix skip the vanilla display, and false lets the picker
            // open. Pickers in the manual fallback always open. A picker that is already pending
            // is suppressed again without a second coroutine.
            if (!picker || manualDisplays.Contains(picker)) return false;
            if (pendingSelections.Contains(picker)) return true;
            if (user == null || !Run.instance || picker.options == null || !prompt) return false;

            var cube = CommandArtifactManager.commandCubePrefab;
            var cubePicker = cube ? cube.GetComponent<PickupPickerController>() : null;
            // Only pickers that use the Command cube's panel prefab are handled. Delusion and
            // rebirth choices go to the normal picker.
            if (!cubePicker || picker.panelPrefab != cubePicker.panelPrefab || picker.isDelusionChoice || picker.isRebirthChoice) return false;

            var options = SelectionOptions(picker);
            var sourceTier = SourceTier(picker);
            int selected = FindSelection(options, sourceTier);
            // When any option belongs to the Void group, the source tier, option tiers and
            // resulting choice are logged.
            if (options.Any(option => ItemGroups.GroupOfTier(option.Tier) == "Void")) LogInfo("Void command essence: source tier=" + (sourceTier ?? "not received") + "; option tiers=" + string.Join(",", options.Select(option => option.Tier).Where(tier => tier != null).Distinct()) + "; queue choice=" + (selected < 0 ? "manual menu" : options[selected].Pickup + " (" + options[selected].Tier + ")") + ".");
            if (selected < 0) return false;

            var selectedOption = options[selected];
            // The exclusive-essence flag and the queue entry that will be consumed are captured
            // now. The coroutine recomputes both and aborts if either differs.
            bool exclusive = CommandSelection.IsExclusiveEssence(options, ItemGroups.IsExclusivePickup);
            int plannedHead = SelectionHead(options, selectedOption.Tier);
            var plannedEntry = plannedHead < 0 ? null : Queue.Entries[plannedHead];
            // SelectionOptions maps picker.options one-to-one, so the same index reaches the
            // original pickup.
            var behavior = SelectionBehavior(picker.options[selected].pickup);
            // The picker is marked pending before the coroutine starts. If starting it throws, the
            // mark is removed and the exception is rethrown, and the prefix catches it and opens
            // the vanilla picker.
            pendingSelections.Add(picker);
            try
            {
                StartCoroutine(SubmitNextFrame(picker, selected, selectedOption.Pickup, selectedOption.Tier, user, prompt, camera, behavior, exclusive, plannedEntry));
            }
            catch
            {
                pendingSelections.Remove(picker);
                throw;
            }
            return true;
        }

        private CommandOption[] SelectionOptions(PickupPickerController picker)
        {
            // Builds one CommandOption per picker option, in the same order, so indexes match.
            // Non-item pickups get a null name and tier. An option is selectable only if it is
            // available, is an item, belongs to an enabled group, and is not set to ManualMenu.
            return picker.options.Select(option =>
            {
                var pickupDef = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                var item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
                return new CommandOption(item ? pickupDef.internalName : null, item ? item.tier.ToString() : null,
                    option.available && item && GroupEnabled(ItemGroups.Group(item)) && SelectionBehavior(option.pickup) != SpecialPickupBehavior.ManualMenu);
            }).ToArray();
        }

        private static string SourceTier(PickupPickerController picker)
        {
            // Returns the tier of the picker's own pickup, or null when that pickup is not an
            // item.
            var pickupDef = PickupCatalog.GetPickupDef(picker.GetPickupIndex());
            var item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
            return item ? item.tier.ToString() : null;
        }

        private int FindSelection(CommandOption[] options, string sourceTier)
        {
            // A negative result means the queue offers no usable choice, and the normal picker is
            // left to open.
            return CommandSelection.FindOption(Queue, options, sourceTier, ItemGroups.TierOf, ItemGroups.IsExclusivePickup, ExclusiveItemSelection.Value);
        }

        private int SelectionHead(CommandOption[] options, string tier, bool resetRepeatCycle = false)
        {
            // Returns an index into Queue.Entries for the entry the selection would consume, or a
            // negative value. resetRepeatCycle is passed as true only just before a consuming
            // submission.
            return CommandSelection.FindQueueEntry(Queue, options, tier, ItemGroups.TierOf, ItemGroups.IsExclusivePickup, resetRepeatCycle);
        }

        private IEnumerator SubmitNextFrame(PickupPickerController picker, int optionIndex, string pickup, string tier, LocalUser user, NetworkUIPromptController prompt, CameraRigController camera, SpecialPickupBehavior behavior, bool exclusive, QueueEntry plannedEntry)
        {
            // Waits one frame. Everything captured at scheduling time is then checked again,
            // because the prompt, options, queue or settings may have changed.
            yield return null;
            bool submitted = false;
            try
            {
                // Aborts if the picker is gone or the user is no longer the prompt's active
                // participant.
                if (!picker || !InteractionActive(prompt, user)) yield break;
                // Aborts if the pickup is paused in the queue, or if the option at the index is
                // missing, unavailable or now a different pickup.
                if (Queue.IsPickupPaused(pickup) || picker.options == null || optionIndex >= picker.options.Length || !picker.options[optionIndex].available || PickupCatalog.GetPickupDef(picker.options[optionIndex].pickup.pickupIndex)?.internalName != pickup) yield break;
                var currentOptions = SelectionOptions(picker);
                // Re-running the selection must give the same index, the same exclusivity and the
                // same tier.
                if (FindSelection(currentOptions, SourceTier(picker)) != optionIndex || CommandSelection.IsExclusiveEssence(currentOptions, ItemGroups.IsExclusivePickup) != exclusive || currentOptions[optionIndex].Tier != tier) yield break;
                int head = SelectionHead(currentOptions, tier);
                // This is a reference comparison: the same QueueEntry object must still be found.
                // An equal-looking replacement entry causes an abort.
                if (!ReferenceEquals(plannedEntry, head < 0 ? null : Queue.Entries[head])) yield break;
                if (SelectionBehavior(picker.options[optionIndex].pickup) != behavior || !GroupEnabled(ItemGroups.GroupOf(pickup))) yield break;
                // Only consuming behavior recomputes the entry with resetRepeatCycle set to true.
                // The index it returns is the one CompleteSelection updates.
                if (behavior == SpecialPickupBehavior.UseQueueNormally && head >= 0) head = SelectionHead(currentOptions, tier, true);
                picker.SubmitChoice(optionIndex);
                submitted = true;
                // The queue is updated only after SubmitChoice returns without throwing, and only
                // when a queue entry was found.
                if (head >= 0) SpecialPickupPolicy.CompleteSelection(Queue, head, tier, behavior);
            }
            catch (Exception error)
            {
                // If this runs after submitted was set, the choice went through but the queue
                // update failed. In that case, submitted keeps the finally block from reopening
                // the picker.
                LogError("Automatic command selection failed; queue retained where possible", error);
            }
            finally
            {
                pendingSelections.Remove(picker);
                // When nothing was submitted and the interaction is still live, the vanilla
                // display is invoked directly. Adding the picker to manualDisplays first makes the
                // prefix let that call through instead of scheduling it again.
                if (!submitted && picker && InteractionActive(prompt, user) && camera)
                {
                    manualDisplays.Add(picker);
                    try
                    {
                        AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin").Invoke(picker, new object[] { prompt, user, camera });
                    }
                    catch (Exception error) { LogError("Manual command picker fallback failed", error); }
                    finally { manualDisplays.Remove(picker); }
                }
            }
        }
    }

    [HarmonyPatch(typeof(PickupPickerController), "OnDisplayBegin")]
    internal static class CommandSelectionPatch
    {
        /// <summary>
        /// Returning false skips the original OnDisplayBegin. That happens only when
        /// ScheduleSelection returns true. With no plugin instance, a false result or an exception,
        /// the vanilla picker opens.
        /// </summary>
        private static bool Prefix(PickupPickerController __instance, NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            try { return !(RemasteredPlugin.Instance?.ScheduleSelection(__instance, localUser, networkUIPromptController, cameraRigController) ?? false); }
            catch (Exception error) { RemasteredPlugin.Instance?.LogError("Command selection hook failed; opening vanilla picker", error); return true; }
        }
    }
}
