// The host's calls into the stand-in: what the mod loader, the game and a player do to drive it
// (start, load a plug-in, advance frames, start and end a run, add a local player, hold the
// scoreboard, hold and press keys, point, click, drag, scroll, type, drop and open a Command
// essence). example/ and the tests use only these.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn
{
    public static class Host
    {
        private static PointerEventData pointer;
        private static GameObject pressed, dragTarget, hovered;
        private static bool dragging;

        public static float FrameTime { get; set; } = .1f;

        /// <summary>Starts the game afresh with the loader's config folder at configPath.</summary>
        public static void Start(string configPath)
        {
            Shutdown();
            Paths.ConfigPath = configPath;
            BepInEx.Logging.Logger.Messages.Clear();
            Chainloader.PluginInfos.Clear();
            Engine.Log = line => BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "Unity", line);
            GameContent.Load();
            TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "Default font" };
            new GameObject("Pause key").AddComponent<PauseKey>();
        }

        /// <summary>Closes the game: every object is destroyed and the players are gone.</summary>
        public static void Shutdown()
        {
            Engine.Shutdown();
            LocalUserManager.users.Clear();
            EventSystem.current = null;
            pointer = null;
            pressed = dragTarget = hovered = null;
            dragging = false;
        }

        /// <summary>Registers another plug-in in the loader's list without running it.</summary>
        public static void RegisterPlugin(string guid, string name) =>
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };

        /// <summary>Loads a plug-in as the loader does: registers it, then adds it to a new object (Awake runs).</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            info.Instance = new GameObject(metadata.Name).AddComponent<T>();
            return (T)info.Instance;
        }

        /// <summary>Loads the optional add-ons' assembly, which sets itself up as it loads.</summary>
        public static Assembly LoadAddOns()
        {
            var assembly = Assembly.Load("AddOns");
            RuntimeHelpers.RunModuleConstructor(assembly.ManifestModule.ModuleHandle);
            return assembly;
        }

        public static void Frames(int count = 1)
        {
            for (var frame = 0; frame < count; frame++) Engine.Frame(FrameTime);
        }

        public static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / FrameTime - 1e-4));

        public static Run StartRun() => Run.Begin();

        public static void EndRun()
        {
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
            Engine.EndOfFrame();
        }

        /// <summary>
        /// Adds a local player: event system and input module, master with inventory and
        /// controller, body with input bank, camera, and a HUD under a screen-sized root canvas
        /// whose scoreboard holds the game's own player rows.
        /// </summary>
        public static LocalUser AddLocalPlayer()
        {
            var user = new LocalUser();
            LocalUserManager.users.Add(user);
            var events = new GameObject("MPEventSystem");
            user.eventSystem = events.AddComponent<MPEventSystem>();
            events.AddComponent<MPInputModule>();
            var network = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            network.localUser = user;
            var master = new GameObject("PlayerMaster", typeof(CharacterMaster), typeof(Inventory));
            user.cachedMaster = master.GetComponent<CharacterMaster>();
            var body = new GameObject("PlayerBody", typeof(CharacterBody), typeof(InputBankTest));
            user.cachedBody = body.GetComponent<CharacterBody>();
            var controller = master.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = network;
            controller.body = user.cachedBody;
            user.cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>();

            var canvas = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas));
            Stretch(canvas);
            var hud = Child("HUD", canvas).AddComponent<HUD>();
            hud.localUserViewer = user;
            user.hud = hud;
            hud.scoreboardPanel = Child("ScoreboardPanel", hud.gameObject);
            hud.scoreboardPanel.AddComponent<UIInputPassthrough>();
            var scoreboard = Child("Scoreboard", hud.scoreboardPanel);
            scoreboard.AddComponent<ScoreboardController>();
            scoreboard.AddComponent<VerticalLayoutGroup>().spacing = 4;
            var font = new TMP_FontAsset { name = "Game font" };
            Child("BlurPanel", scoreboard).AddComponent<Image>();
            for (var row = 1; row <= 2; row++)
            {
                var strip = Child("PlayerStrip" + row, scoreboard);
                strip.AddComponent<Image>();
                strip.AddComponent<LayoutElement>().preferredHeight = 60;
                var name = Child("Name", strip).AddComponent<TextMeshProUGUI>();
                name.font = font;
                name.text = "Player " + row;
            }
            return user;
        }

        private static void Stretch(GameObject gameObject)
        {
            var rect = (RectTransform)gameObject.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        private static GameObject Child(string name, GameObject parent)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            Stretch(child);
            return child;
        }

        public static void HoldScoreboard(LocalUser user, bool held) => user.scoreboardHeld = held;

        public static void Hold(KeyCode key) => Input.held.Add(key);
        public static void Release(KeyCode key) => Input.held.Remove(key);

        /// <summary>Presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => Input.pressed.Add(key);

        public static PickupPickerController DropEssence(string item, bool temporary = false, bool ethereal = false) =>
            CommandArtifactManager.Drop(PickupCatalog.FindPickupIndex(ItemCatalog.Find(item).itemIndex), temporary, ethereal);

        /// <summary>The player opens the essence: it becomes the prompt's participant and the picker displays.</summary>
        public static void OpenEssence(PickupPickerController picker, LocalUser user) => picker.GetComponent<NetworkUIPromptController>().Open(user);

        /// <summary>The player walks away from the essence and is no longer its participant.</summary>
        public static void LeaveEssence(PickupPickerController picker) => picker.GetComponent<NetworkUIPromptController>().Leave();

        /// <summary>The object at a path of names below root; a name may itself hold a slash.</summary>
        public static GameObject Find(GameObject root, string path)
        {
            var child = root.transform.children.FirstOrDefault(item => item.name == path || path.StartsWith(item.name + "/"))
                ?? throw new ArgumentException("No " + path + " under " + root.name + ".");
            return child.name == path ? child.gameObject : Find(child.gameObject, path.Substring(child.name.Length + 1));
        }

        public static Vector2 ScreenPoint(GameObject target)
        {
            var rect = (RectTransform)target.transform;
            return rect.LocalToScreen(rect.rect.center);
        }

        /// <summary>The object under a screen point: the top raycast graphic, clipped by masks, skipping blocked groups.</summary>
        public static GameObject Raycast(Vector2 point)
        {
            GameObject best = null;
            var bestOrder = int.MinValue;
            void Visit(Transform node, int order)
            {
                var gameObject = node.gameObject;
                if (!gameObject.activeSelf || gameObject.GetComponent<CanvasGroup>() is { blocksRaycasts: false }) return;
                if (gameObject.GetComponent<Canvas>() is { overrideSorting: true } canvas) order = canvas.sortingOrder;
                var rect = node as RectTransform;
                var inside = rect && rect.rect.Contains(rect.ScreenToLocal(point));
                if (gameObject.GetComponent<RectMask2D>() && !inside) return;
                if (inside && gameObject.components.OfType<Graphic>().Any(graphic => graphic.enabled && graphic.raycastTarget) && order >= bestOrder)
                {
                    best = gameObject;
                    bestOrder = order;
                }
                foreach (var child in node.children.ToArray()) Visit(child, order);
            }
            foreach (var root in Engine.Objects.Where(item => !item.transform.parent).ToArray()) Visit(root.transform, 0);
            return best;
        }

        private static GameObject Handler<T>(GameObject target)
        {
            for (var node = target ? target.transform : null; node; node = node.parent)
                if (Receivers<T>(node.gameObject).Any()) return node.gameObject;
            return null;
        }

        private static T[] Receivers<T>(GameObject target) => target
            ? target.components.OfType<T>().Where(handler => handler is Behaviour behaviour && behaviour.isActiveAndEnabled).ToArray()
            : Array.Empty<T>();

        /// <summary>Moves the pointer; objects newly under it get OnPointerEnter, and a drag follows it.</summary>
        public static void PointAt(Vector2 position)
        {
            Input.mousePosition = position;
            var hit = Raycast(position);
            if (hit != hovered)
            {
                var data = new PointerEventData { position = position };
                for (var node = hit ? hit.transform : null; node; node = node.parent)
                    if (!hovered || !hovered.transform.IsChildOf(node))
                        foreach (var handler in Receivers<IPointerEnterHandler>(node.gameObject)) handler.OnPointerEnter(data);
                hovered = hit;
            }
            if (pointer == null) return;
            pointer.position = position;
            if (!dragTarget) return;
            if (!dragging)
            {
                dragging = true;
                foreach (var handler in Receivers<IBeginDragHandler>(dragTarget)) handler.OnBeginDrag(pointer);
            }
            foreach (var handler in Receivers<IDragHandler>(dragTarget)) handler.OnDrag(pointer);
        }

        public static void PointAt(GameObject target) => PointAt(ScreenPoint(target));

        public static void PressPointer(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointAt(position);
            pointer = new PointerEventData { button = button, position = position };
            var hit = Raycast(position);
            var down = Handler<IPointerDownHandler>(hit);
            pressed = down ? down : Handler<IPointerClickHandler>(hit);
            foreach (var handler in Receivers<IPointerDownHandler>(down)) handler.OnPointerDown(pointer);
            dragTarget = Handler<IDragHandler>(hit);
            dragging = false;
        }

        /// <summary>Ends a drag where the pointer is, then clicks when it is released over the object it pressed.</summary>
        public static void ReleasePointer()
        {
            if (pointer == null) return;
            if (dragging) foreach (var handler in Receivers<IEndDragHandler>(dragTarget)) handler.OnEndDrag(pointer);
            var click = Handler<IPointerClickHandler>(Raycast(pointer.position));
            if (click && click == pressed) foreach (var handler in Receivers<IPointerClickHandler>(click)) handler.OnPointerClick(pointer);
            pointer = null;
            pressed = dragTarget = null;
            dragging = false;
        }

        public static void Click(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PressPointer(position, button);
            ReleasePointer();
        }

        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) => Click(ScreenPoint(target), button);

        public static void Drag(Vector2 from, Vector2 to)
        {
            PressPointer(from);
            PointAt(to);
            ReleasePointer();
        }

        public static void Scroll(Vector2 position, float delta)
        {
            PointAt(position);
            var data = new PointerEventData { position = position, scrollDelta = new Vector2(0, delta) };
            foreach (var handler in Receivers<IScrollHandler>(Handler<IScrollHandler>(Raycast(position)))) handler.OnScroll(data);
        }

        /// <summary>Types into the selected input field; focusing selects its text, so typing replaces it.</summary>
        public static void Type(string text) => EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>().text = text;
    }
}
