// Stand-in for the game (RoR2, RoR2.UI, RoR2.Artifacts): a small item catalogue with tiers,
// pickups, colours and language strings; runs; local players with their master, inventory, body,
// input bank and HUD scoreboard; the player's gameplay input; the pause screen; Command essences
// and their pickers. Written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier, AssignedAtRuntime, Special }

    public struct PickupIndex
    {
        internal int value;
        public static PickupIndex none => new PickupIndex { value = -1 };
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem;
        public bool isRental;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; }
        public ItemTier tier { get; internal set; }
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public bool hidden;
        internal Sprite icon;
        internal AssetReference iconReference;
        public Sprite GetIcon() => icon;
        public AssetReference GetIconReference() => iconReference;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ColorCatalog.ColorIndex colorIndex;
    }

    public class PickupDef
    {
        public string internalName;
        public ItemIndex itemIndex;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> items = new List<ItemDef>();
        public static IEnumerable<ItemDef> allItemDefs => items;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < items.Count ? items[(int)itemIndex] : null;
        public static ItemDef Find(string name) => items.FirstOrDefault(item => item.name == name);
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> tiers = new Dictionary<ItemTier, ItemTierDef>();
        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => tiers.TryGetValue(itemTier, out var tier) ? tier : null;
    }

    /// <summary>Every item has the pickup "ItemIndex." + its name; pickup n is item n.</summary>
    public static class PickupCatalog
    {
        /// <summary>
        /// Each call builds a new PickupDef. The game returns the catalogue's shared definition, so
        /// two lookups of the same pickup are equal objects there but not here.
        /// </summary>
        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => ItemCatalog.GetItemDef((ItemIndex)pickupIndex.value) is { } item
            ? new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex }
            : null;
        public static PickupIndex FindPickupIndex(string pickupName) => ItemCatalog.items.FirstOrDefault(item => "ItemIndex." + item.name == pickupName) is { } item
            ? FindPickupIndex(item.itemIndex)
            : PickupIndex.none;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) ? new PickupIndex { value = (int)itemIndex } : PickupIndex.none;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem, HexItem, PageItem, HallowedItem }
        private static readonly string[] Hex = { "FFFFFF", "E8E8E8", "77FF17", "E7543A", "307FFF", "FFEB04", "ED7FCD", "8A5CE0", "C9A86B", "F0A030" };
        public static string GetColorHexString(ColorIndex colorIndex) => Hex[(int)colorIndex];
        public static Color GetColor(ColorIndex colorIndex)
        {
            var value = Convert.ToInt32(Hex[(int)colorIndex], 16);
            return new Color((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>A token without a string comes back as itself.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Content { public static class Items { public static ItemDef TitanGoldDuringTP; } }
    public static class DLC1Content { public static class Items { public static ItemDef VoidMegaCrabItem; } }
    public static class DLC3Content { public static class Items { public static ItemDef MasterCore, MasterBattery, PowerCube, PowerPyramid; } }

    /// <summary>
    /// The catalogue, loaded afresh for each host start: per queue group at least two visible
    /// items, the six exclusive items, one hidden item, icons direct or addressable, language
    /// strings (one item without a description, one with a long one).
    /// </summary>
    internal static class GameContent
    {
        internal static void Load()
        {
            ItemCatalog.items.Clear();
            ItemTierCatalog.tiers.Clear();
            Language.strings.Clear();
            UnityEngine.AddressableAssets.Addressables.Registered.Clear();
            var colors = new Dictionary<ItemTier, ColorCatalog.ColorIndex>
            {
                [ItemTier.Tier1] = ColorCatalog.ColorIndex.Tier1Item, [ItemTier.Tier2] = ColorCatalog.ColorIndex.Tier2Item,
                [ItemTier.Tier3] = ColorCatalog.ColorIndex.Tier3Item, [ItemTier.Lunar] = ColorCatalog.ColorIndex.LunarItem,
                [ItemTier.Boss] = ColorCatalog.ColorIndex.BossItem, [ItemTier.VoidTier1] = ColorCatalog.ColorIndex.VoidItem,
                [ItemTier.VoidTier2] = ColorCatalog.ColorIndex.VoidItem, [ItemTier.VoidTier3] = ColorCatalog.ColorIndex.VoidItem,
                [ItemTier.VoidBoss] = ColorCatalog.ColorIndex.VoidItem, [ItemTier.AssignedAtRuntime] = ColorCatalog.ColorIndex.HexItem,
                [ItemTier.FoodTier] = ColorCatalog.ColorIndex.PageItem, [ItemTier.Special] = ColorCatalog.ColorIndex.HallowedItem,
            };
            foreach (var tier in colors)
                ItemTierCatalog.tiers[tier.Key] = new ItemTierDef { name = tier.Key == ItemTier.Special ? "HallowedTierDef" : tier.Key + "Def", colorIndex = tier.Value };

            for (var number = 1; number <= 20; number++) Add("WhiteItem" + number, ItemTier.Tier1);
            Add("GreenItem1", ItemTier.Tier2);
            Add("GreenItem2", ItemTier.Tier2);
            Add("GreenItem3", ItemTier.Tier2, description: false);
            Add("RedItem1", ItemTier.Tier3, longDescription: true);
            Add("RedItem2", ItemTier.Tier3);
            Add("LunarItem1", ItemTier.Lunar);
            Add("LunarItem2", ItemTier.Lunar);
            Add("BossItem1", ItemTier.Boss);
            RoR2Content.Items.TitanGoldDuringTP = Add("TitanGoldDuringTP", ItemTier.Boss);
            DLC3Content.Items.MasterCore = Add("MasterCore", ItemTier.Boss);
            DLC3Content.Items.MasterBattery = Add("MasterBattery", ItemTier.Boss);
            DLC3Content.Items.PowerCube = Add("PowerCube", ItemTier.Boss);
            DLC3Content.Items.PowerPyramid = Add("PowerPyramid", ItemTier.Boss);
            Add("VoidWhiteItem1", ItemTier.VoidTier1);
            Add("VoidWhiteItem2", ItemTier.VoidTier1);
            Add("VoidGreenItem1", ItemTier.VoidTier2);
            Add("VoidRedItem1", ItemTier.VoidTier3);
            DLC1Content.Items.VoidMegaCrabItem = Add("VoidMegaCrabItem", ItemTier.VoidBoss);
            Add("HexItem1", ItemTier.AssignedAtRuntime);
            Add("HexItem2", ItemTier.AssignedAtRuntime);
            Add("PageItem1", ItemTier.FoodTier);
            Add("PageItem2", ItemTier.FoodTier);
            Add("HallowedItem1", ItemTier.Special);
            Add("HallowedItem2", ItemTier.Special);
            Add("HiddenItem", ItemTier.Tier1).hidden = true;
            Artifacts.CommandArtifactManager.commandCubePrefab = CommandCubePrefab();
        }

        private static ItemDef Add(string name, ItemTier tier, bool description = true, bool longDescription = false)
        {
            var item = new ItemDef
            {
                name = name, tier = tier, itemIndex = (ItemIndex)ItemCatalog.items.Count,
                nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME",
                pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP",
                descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC",
            };
            // Even items carry their icon directly; odd ones only through an addressable key.
            var sprite = new Sprite { name = name + "Icon" };
            if (ItemCatalog.items.Count % 2 == 0) item.icon = sprite;
            else
            {
                item.iconReference = new AssetReference("Items/" + name + "/icon.png");
                UnityEngine.AddressableAssets.Addressables.Registered[item.iconReference.RuntimeKey] = sprite;
            }
            ItemCatalog.items.Add(item);
            Language.strings[item.nameToken] = name;
            Language.strings[item.pickupToken] = "Pickup text of " + name + ".";
            if (description)
                Language.strings[item.descriptionToken] = "<style=cIsUtility>" + name + "</style> does its work <size=80%>(+1 per stack)</size>." +
                    (longDescription ? string.Concat(Enumerable.Range(1, 12).Select(line => "\nEffect line " + line + ".")) : "");
            return item;
        }

        private static GameObject CommandCubePrefab()
        {
            var panel = new GameObject("CommandPickerPanel");
            panel.SetActive(false);
            var cube = new GameObject("CommandCube");
            cube.SetActive(false);
            cube.AddComponent<PickupPickerController>().panelPrefab = panel;
            cube.AddComponent<NetworkUIPromptController>();
            return cube;
        }
    }

    public class ItemMask
    {
        internal readonly HashSet<ItemIndex> items = new HashSet<ItemIndex>();
        public bool Contains(ItemIndex itemIndex) => items.Contains(itemIndex);
    }

    /// <summary>Starting raises onRunStartGlobal; destroying raises onRunDestroyGlobal and clears instance.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public ItemMask availableItems = new ItemMask();
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        private void Announce()
        {
            instance = this;
            UnityEngine.Networking.NetworkServer.active = true;
            // Every visible item is available but the last white one, which the run leaves out.
            foreach (var item in ItemCatalog.items.Where(item => !item.hidden && item.name != "WhiteItem20")) availableItems.items.Add(item.itemIndex);
            onRunStartGlobal?.Invoke(this);
        }

        internal static Run Begin()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            run.Announce();
            return run;
        }

        private void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
            UnityEngine.Networking.NetworkServer.active = false;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>(), temporary = new Dictionary<ItemIndex, int>();
        public void GiveItem(ItemIndex itemIndex, int count = 1) => permanent[itemIndex] = GetItemCountPermanent(itemIndex) + count;
        public void GiveTemporaryItem(ItemIndex itemIndex, int count = 1) => temporary[itemIndex] = (temporary.TryGetValue(itemIndex, out var held) ? held : 0) + count;
        public int GetItemCountPermanent(ItemIndex itemIndex) => permanent.TryGetValue(itemIndex, out var count) ? count : 0;
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + (temporary.TryGetValue(itemIndex, out var count) ? count : 0);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            /// <summary>
            /// This stub keeps only the current state. The game's ButtonState also saves the
            /// previous state when a new one is pushed, so it can report a fresh press or release;
            /// code that relies on that gets nothing from it here.
            /// </summary>
            public void PushState(bool newState) => down = newState;
        }

        public Vector3 moveVector { get; set; }
        public Vector2 rawMoveData { get; private set; }
        public void SetRawMoveStates(Vector2 rawMoveInput) => rawMoveData = rawMoveInput;
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, rawSprintInput, activateEquipment, activateKeyItem, ping, keyItemNextElement, keyItemPrevElement;
    }

    public class CharacterBody : MonoBehaviour
    {
        public InputBankTest inputBank => GetComponent<InputBankTest>();
    }

    public class CameraRigController : MonoBehaviour { }

    /// <summary>
    /// Focused while a UI holds its cursor; the scoreboard lets gameplay input pass while it is
    /// held open and no pause screen is up.
    /// </summary>
    public class LocalUser
    {
        public PauseScreenController pauseScreenController;
        public MPEventSystem eventSystem { get; internal set; }
        public CharacterMaster cachedMaster { get; internal set; }
        public CharacterBody cachedBody { get; internal set; }
        public CameraRigController cameraRigController { get; internal set; }
        public HUD hud { get; internal set; }
        internal bool scoreboardHeld;

        public bool isUIFocused
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => eventSystem && eventSystem.cursorOpenerCount > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UIInputPassthrough GetUIPassthrough() =>
            HUD.IsScoreboardActive(this) && pauseScreenController == null && hud ? hud.scoreboardPanel.GetComponent<UIInputPassthrough>() : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
    }

    /// <summary>
    /// Each frame copies the held keys into the body's input bank while the user's UI is not
    /// focused or lets input pass; a suppressed button stays up until its key is released.
    /// </summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private struct Buffer { public bool suppressUntilReleased; }
        private struct Buffers { public Buffer jump, skill1, skill2, skill3, skill4, interact, sprint, activateEquipment; }
        private Buffers buttonBuffers;
        public NetworkUser networkUser { get; internal set; }
        internal CharacterBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var user = networkUser ? networkUser.localUser : null;
            if (user == null || !body) return;
            var bank = body.inputBank;
            var read = !user.isUIFocused || user.GetUIPassthrough();
            bank.jump.PushState(Read(ref buttonBuffers.jump, KeyCode.Space, read));
            bank.skill1.PushState(Read(ref buttonBuffers.skill1, KeyCode.Mouse0, read));
            bank.skill2.PushState(Read(ref buttonBuffers.skill2, KeyCode.Mouse1, read));
            bank.skill3.PushState(Read(ref buttonBuffers.skill3, KeyCode.Q, read));
            bank.skill4.PushState(Read(ref buttonBuffers.skill4, KeyCode.R, read));
            bank.interact.PushState(Read(ref buttonBuffers.interact, KeyCode.E, read));
            bank.sprint.PushState(Read(ref buttonBuffers.sprint, KeyCode.C, read));
            bank.activateEquipment.PushState(Read(ref buttonBuffers.activateEquipment, KeyCode.G, read));
            var move = CanSendBodyInput()
                ? new Vector2((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0))
                : Vector2.zero;
            bank.SetRawMoveStates(move);
            bank.moveVector = new Vector3(move.x, 0, move.y);
        }

        private static bool Read(ref Buffer buffer, KeyCode key, bool read)
        {
            if (buffer.suppressUntilReleased && Input.GetKey(key)) return false;
            buffer.suppressUntilReleased = false;
            return read && Input.GetKey(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanSendBodyInput()
        {
            var user = networkUser ? networkUser.localUser : null;
            return user != null && (!user.isUIFocused || user.GetUIPassthrough());
        }

        public void SuppressAllButtonsUntilReleased()
        {
            var suppressed = new Buffer { suppressUntilReleased = true };
            buttonBuffers = new Buffers { jump = suppressed, skill1 = suppressed, skill2 = suppressed, skill3 = suppressed, skill4 = suppressed, interact = suppressed, sprint = suppressed, activateEquipment = suppressed };
        }
    }

    /// <summary>Escape pressed in a frame toggles the pause screen, after every Update of that frame.</summary>
    public static class PauseManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TogglePauseScreen()
        {
            if (LocalUserManager.GetFirstLocalUser()?.pauseScreenController) ClosePauseScreen();
            else OpenMinimalPauseScreen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenMinimalPauseScreen()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null || user.pauseScreenController) return;
            user.pauseScreenController = new GameObject("PauseScreen").AddComponent<PauseScreenController>();
            if (user.eventSystem) user.eventSystem.cursorOpenerCount++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClosePauseScreen()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null || !user.pauseScreenController) return;
            UnityEngine.Object.Destroy(user.pauseScreenController.gameObject);
            user.pauseScreenController = null;
            if (user.eventSystem) user.eventSystem.cursorOpenerCount--;
        }
    }

    internal sealed class PauseKey : MonoBehaviour
    {
        private void LateUpdate() { if (Input.GetKeyDown(KeyCode.Escape)) PauseManager.TogglePauseScreen(); }
    }

    public class NetworkUIPromptController : MonoBehaviour
    {
        private LocalUser participant;
        internal LocalUser currentLocalParticipant => participant;

        /// <summary>The player opens the prompt: it becomes the participant and the picker displays.</summary>
        internal void Open(LocalUser user)
        {
            participant = user;
            GetComponent<PickupPickerController>().OnDisplayBegin(this, user, user.cameraRigController);
        }

        internal void Leave() => participant = null;
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public Option[] options = Array.Empty<Option>();
        public GameObject panelPrefab;
        public GameObject panelInstance;
        public bool isDelusionChoice;
        public bool isRebirthChoice;
        internal PickupIndex pickupIndex;

        public PickupIndex GetPickupIndex() => pickupIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnDisplayBegin(NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            // Instead of instantiating panelPrefab as the game does, this stub builds a bare panel
            // named after the prefab plus "(Clone)". The panel holds only a Blur image, so none of
            // the prefab's children or components are present.
            panelInstance = new GameObject((panelPrefab ? panelPrefab.name : "Picker") + "(Clone)", typeof(RectTransform));
            var blur = new GameObject("Blur", typeof(RectTransform));
            blur.transform.SetParent(panelInstance.transform, false);
            blur.AddComponent<UnityEngine.UI.Image>();
        }

        /// <summary>Gives the option's item to the participant and closes the picker.</summary>
        public void SubmitChoice(int choiceIndex)
        {
            var option = options[choiceIndex];
            var inventory = GetComponent<NetworkUIPromptController>().currentLocalParticipant.cachedMaster.inventory;
            var item = PickupCatalog.GetPickupDef(option.pickup.pickupIndex).itemIndex;
            if (option.pickup.isTempItem) inventory.GiveTemporaryItem(item);
            else inventory.GiveItem(item);
            if (panelInstance) Destroy(panelInstance);
            panelInstance = null;
            GetComponent<NetworkUIPromptController>().Leave();
            Destroy(gameObject);
        }
    }
}

namespace RoR2.Artifacts
{
    public static class CommandArtifactManager
    {
        public static GameObject commandCubePrefab;

        /// <summary>
        /// An essence of a pickup offers the run's available items of its tier; an essence of one
        /// of the six exclusive items offers only that item.
        /// </summary>
        internal static PickupPickerController Drop(PickupIndex pickup, bool temporary, bool ethereal)
        {
            var dropped = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup).itemIndex);
            var exclusive = new[] { RoR2Content.Items.TitanGoldDuringTP, DLC1Content.Items.VoidMegaCrabItem, DLC3Content.Items.MasterCore,
                DLC3Content.Items.MasterBattery, DLC3Content.Items.PowerCube, DLC3Content.Items.PowerPyramid }.Contains(dropped);
            var cube = new GameObject("CommandCube(Clone)");
            var picker = cube.AddComponent<PickupPickerController>();
            cube.AddComponent<NetworkUIPromptController>();
            picker.panelPrefab = commandCubePrefab.GetComponent<PickupPickerController>().panelPrefab;
            picker.pickupIndex = pickup;
            var items = exclusive ? new[] { dropped } : ItemCatalog.items.Where(item => item.tier == dropped.tier && !item.hidden && Run.instance.availableItems.Contains(item.itemIndex)).ToArray();
            picker.options = items.Select(item => new PickupPickerController.Option
            {
                pickup = new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(item.itemIndex), isTempItem = temporary, isRental = ethereal },
                available = true
            }).ToArray();
            return picker;
        }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject scoreboardPanel;
        public LocalUser localUserViewer { get; internal set; }
        /// <summary>True while the host holds the user's scoreboard open.</summary>
        public static bool IsScoreboardActive(LocalUser localUser) => localUser != null && localUser.scoreboardHeld;
    }

    public class ScoreboardController : MonoBehaviour { }
    public class UIInputPassthrough : MonoBehaviour { }
    public class PauseScreenController : MonoBehaviour { }
    public class MPInputModule : UnityEngine.EventSystems.BaseInputModule { }

    /// <summary>Opening the first cursor suppresses the user's held gameplay buttons until released.</summary>
    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        private int openers;
        public int cursorOpenerCount
        {
            get => openers;
            set
            {
                var opened = openers == 0 && value > 0;
                openers = value;
                if (opened)
                    foreach (var controller in FindObjectsOfType<PlayerCharacterMasterController>())
                        if (controller.networkUser && controller.networkUser.localUser?.eventSystem == this) controller.SuppressAllButtonsUntilReleased();
            }
        }
    }
}
