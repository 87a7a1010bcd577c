/*
 * Adds a second view to the game's scoreboard that switches between the untouched player list and
 * a command-queue editor drawn on its own sorting canvas. Initialize must run first: it snapshots
 * the scoreboard's children and builds every widget. After that, Update runs each frame to apply
 * visibility, scale the root, auto-scroll during drags and, at most five times a second, rebuild
 * tiles and preset rows when the shared queue raises Changed or an action marks the view dirty.
 * Tiles and preset rows receive this instance and reach it through the internal Click, Describe,
 * scroll and drag methods, and every queue or preset change goes through Act. Hiding the player
 * view records active and enabled states so RestorePlayers can put them back, and one cursor
 * opener is taken on showing and returned in ReleaseCursor. An exception in Update disables the
 * view and restores the player list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandQueueRemastered.Core;
using CommandQueueRemastered.Integrations;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueueRemastered.Game;

internal sealed class ScoreboardQueueUI : MonoBehaviour
{
    /// <summary>
    /// Button fills: neutral for idle actions, green when the group repeats, red for destructive
    /// clears, amber while the group is paused.
    /// </summary>
    private static readonly Color NeutralActionColor = new(0.16f, 0.19f, 0.24f, 1);
    private static readonly Color RepeatActionColor = new(0.19f, 0.32f, 0.23f, 1);
    private static readonly Color ClearActionColor = new(0.34f, 0.19f, 0.20f, 1);
    private static readonly Color PauseActionColor = new(0.72f, 0.46f, 0.08f, 1);
    /// <summary>
    /// The Load, Preview, Rename and Delete buttons, in creation order; Rebuild makes them
    /// interactable only while a preset is selected.
    /// </summary>
    private readonly List<Button> selectedSaveActions = new();
    /// <summary>
    /// Icons in the preset preview grid; each refresh tick calls Refresh on them, and UpdatePreview
    /// clears the list when it destroys them.
    /// </summary>
    private readonly List<QueuePreviewIcon> previewIcons = new();
    private readonly List<PresetRowButton> presetRows = new();
    /// <summary>
    /// Insertion index among preset rows during a preset drag, from 0 to the row count, or -1 when
    /// the pointer is not over the list.
    /// </summary>
    private int presetBoundary = -1;
    /// <summary>
    /// Frame on which Escape closed the clear dialog or cancelled a drag, so SuppressPauseShortcut
    /// can swallow that key press for the rest of the frame.
    /// </summary>
    private int confirmationEscapeFrame = -1;
    /// <summary>
    /// Every item tile in both grids; queuedTiles holds only the queue grid's tiles in display
    /// order, which UpdateDrag maps back to queue indices.
    /// </summary>
    private readonly List<QueueItemButton> tiles = new();
    private readonly List<QueueItemButton> queuedTiles = new();
    /// <summary>
    /// Parallel lists: originalActive[i] is the active flag that RestorePlayers gives back to
    /// originalChildren[i].
    /// </summary>
    private readonly List<GameObject> originalChildren = new();
    private readonly List<bool> originalActive = new();
    /// <summary>
    /// Graphics that HidePlayers disabled, each with the enabled state it had when first seen.
    /// </summary>
    private readonly Dictionary<Graphic, bool> originalGraphics = new();
    private readonly Dictionary<string, Button> groupButtons = new();
    private RemasteredPlugin? plugin;
    private HUD? hud;
    private ScoreboardController? scoreboard;
    private RectTransform? root;
    private RectTransform? panel;
    private RectTransform? queueContent;
    private RectTransform? itemContent;
    private RectTransform? saveContent;
    private RectTransform? marker;
    private RectTransform? ghost;
    private RectTransform? previewContent;
    private RectTransform? previewHeader;
    private RectTransform? saveActions;
    private RectTransform? shortcutHelp;
    private ScrollRect? queueScroll;
    private ScrollRect? itemScroll;
    private ScrollRect? descriptionScroll;
    private ScrollRect? saveScroll;
    private ScrollRect? previewScroll;
    private TMP_Text? shortcutClickHelp;
    private TMP_Text? description;
    private TMP_Text? previewTitle;
    private TMP_Text? ghostCount;
    private TMP_Text? repeatLabel;
    private TMP_StyleSheet? styleSheet;
    private Image? ghostImage;
    private Image? ghostVoidMarker;
    private Image? repeatImage;
    private Image? pauseImage;
    private RectTransform? presetMarker;
    private RectTransform? presetGhost;
    private TMP_Text? presetGhostLabel;
    private PresetRowButton? draggedPreset;
    private RectTransform? clearConfirmation;
    private Button? cancelClearButton;
    private CanvasGroup? panelInput;
    private CanvasGroup? toolbarInput;
    private GameObject? selectionBeforeConfirmation;
    private TMP_InputField? nameInput;
    private TMP_FontAsset? font;
    private ItemIconCache? icons;
    private ItemDescriptions? descriptions;
    private MPEventSystem? cursorSystem;
    private bool hiddenOriginals;
    /// <summary>
    /// Starts true so the first refresh tick builds the tiles and preset rows.
    /// </summary>
    private bool dirty = true;
    private bool queueView;
    /// <summary>
    /// True only while this instance holds one increment of cursorSystem.cursorOpenerCount, so
    /// ReleaseCursor never returns an increment it did not take.
    /// </summary>
    private bool cursorOwned;
    private bool failed;
    /// <summary>
    /// When set, Save renames the preset with this id instead of adding a new one.
    /// </summary>
    private string? renameId;
    private string? selectedSaveId;
    /// <summary>
    /// Item group shown in the grids. Rebuild replaces it with the first enabled group, or with an
    /// empty string when no group is enabled.
    /// </summary>
    private string group = "White";
    /// <summary>
    /// Enabled group names plus item scale from the last check; a change forces a rebuild.
    /// </summary>
    private string? settingsSignature;
    private ItemDef? described;
    private QueuePreset? previewPreset;
    private QueueItemButton? dragged;
    /// <summary>
    /// Queue-wide index where the dragged entry would be inserted, or -1 when the pointer is not
    /// over a valid drop position.
    /// </summary>
    private int dropBoundary = -1;
    /// <summary>
    /// Unscaled time at which the next throttled refresh may run.
    /// </summary>
    private float nextRefresh;
    /// <summary>
    /// Design size of the root in canvas units; Update scales it to fit the screen.
    /// </summary>
    private const float Width = 1280, Height = 720;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true on the frame Escape was consumed, or while
    /// the clear dialog is open and Escape went down this frame.
    /// </summary>
    internal bool SuppressPauseShortcut
        => confirmationEscapeFrame == Time.frameCount || clearConfirmation != null && clearConfirmation.gameObject.activeInHierarchy &&
            Input.GetKeyDown(KeyCode.Escape);

    private LocalUser? User => hud == null ? null : hud.localUserViewer;

    /// <summary>
    /// The first argument is true only when the asking user is this HUD's viewer, the view has not
    /// failed, the component is enabled and the scoreboard is open. The policy also receives the
    /// gameplay-blocking setting, the current view and whether the user has a pause screen.
    /// </summary>
    public MenuInputMode InputMode(LocalUser? user) => MenuInputPolicy.Resolve(
        user != null && ReferenceEquals(user, User) && !failed && isActiveAndEnabled && HUD.IsScoreboardActive(user),
        plugin!.BlockGameplayInput.Value,
        queueView,
        user?.pauseScreenController != null);

    /// <summary>
    /// Camera used for every screen-to-local conversion in the drag code; it reads root, so it
    /// needs Initialize to have run.
    /// </summary>
    private Camera? EventCamera => root!.GetComponentInParent<Canvas>().rootCanvas.worldCamera;

    private static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    private static bool Control => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    /// <summary>
    /// Builds the whole hierarchy under the scoreboard and hooks queue changes. It throws when no
    /// font can be found, so the caller sees the failure before any partial UI is used.
    /// </summary>
    public void Initialize(RemasteredPlugin owner, HUD ownerHud, ScoreboardController controller)
    {
        plugin = owner;
        hud = ownerHud;
        scoreboard = controller;
        // Snapshot is taken before the root is created, so the queue root is never among the
        // children that HidePlayers and RestorePlayers handle.
        foreach (Transform child in controller.transform)
        {
            originalChildren.Add(child.gameObject);
            originalActive.Add(child.gameObject.activeSelf);
        }

        // Unity's implicit bool skips null font assets. The first scoreboard text that has a font
        // supplies it, with TMP's default as the fallback.
        font = controller.GetComponentsInChildren<TextMeshProUGUI>(true)
            .Select(text => text.font)
            .FirstOrDefault(asset => asset);
        font ??= TMP_Settings.defaultFontAsset;
        if (!font)
            throw new InvalidOperationException("No scoreboard font is available.");
        styleSheet = controller.GetComponentsInChildren<TextMeshProUGUI>(true)
            .Select(text => text.styleSheet)
            .FirstOrDefault(sheet => sheet);
        styleSheet ??= TMP_Settings.defaultStyleSheet;
        icons = new(plugin);
        descriptions = new(plugin);
        // Root ignores the scoreboard's layout group and stays a centred 1280×720 box. Update
        // changes only its scale.
        root = Rect("CommandQueueRemastered", controller.transform);
        root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        root.anchorMin = root.anchorMax = new Vector2(.5f, .5f);
        root.pivot = new(.5f, .5f);
        root.sizeDelta = new(Width, Height);
        // Its own canvas with overrideSorting draws the view above the scoreboard. A nested canvas
        // needs its own GraphicRaycaster for its buttons to receive pointer events.
        var canvas = root.gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 40;
        root.gameObject.AddComponent<GraphicRaycaster>();

        // Toolbar fills the top 4% of the root. Its CanvasGroup lets the clear dialog block it.
        var toolbar = Box("Views", root, new(0, .96f), Vector2.one);
        toolbarInput = toolbar.gameObject.AddComponent<CanvasGroup>();
        Place(Button(toolbar, "Players", () =>
        {
            queueView = false;
            ApplyVisibility();
        }), 0, 0, .16f, 1);
        Place(Button(toolbar, "Command Queue", () =>
        {
            queueView = true;
            ApplyVisibility();
        }), .17f, 0, .42f, 1);
        var title = Label(toolbar, RemasteredPlugin.Name + " " + RemasteredPlugin.Version, 18);
        title.alignment = TextAlignmentOptions.MidlineLeft;
        Place(title.rectTransform, .44f, 0, 1, 1);

        // Panel takes the root below the toolbar, 0 to .95 of 720, which is 684 units tall.
        // UpdateQueueLayout relies on that height.
        panel = Box("Queue panel", root, Vector2.zero, new(1, .95f));
        panelInput = panel.gameObject.AddComponent<CanvasGroup>();
        var groups = Rect("Groups", panel);
        Place(groups, .010f, .947f, .990f, .989f);
        // Group buttons sit in nine equal columns, each .94 of a column wide to leave a gap. Index
        // 2, for example, spans 2/9 to 2.94/9 of the row.
        for (var index = 0; index < ItemGroups.Names.Length; index++)
        {
            // Local copy, so each lambda captures its own group name rather than the shared loop
            // variable.
            string name = ItemGroups.Names[index];
            var button = Button(groups, name, () =>
            {
                group = name;
                described = null;
                dirty = true;
                CancelDrag();
            });
            Place(button, index / 9f, 0, (index + .94f) / 9f, 1);
            groupButtons.Add(name, button.GetComponent<Button>());
        }

        var actions = Rect("Queue actions", panel);
        Place(actions, .010f, .895f, .68f, .937f);
        // Label and image are kept so Rebuild can show whether the current group repeats.
        var repeat = Button(actions, "Repeat", ToggleRepeat);
        repeatLabel = repeat.GetComponentInChildren<TextMeshProUGUI>();
        repeatImage = repeat.GetComponent<Image>();
        Place(repeat, 0, 0, .22f, 1);
        // The empty-string check covers the case where Rebuild found no enabled group.
        var pause = Button(actions, "Pause", () => Act(() => { if (!string.IsNullOrEmpty(group)) plugin.Queue.TogglePause(group); }));
        pauseImage = pause.GetComponent<Image>();
        Place(pause, .23f, 0, .45f, 1);
        // Replaces the queue with copies of every entry outside the current group, keeping the
        // repeated tiers as they are. Only this group's items leave the queue.
        Place(Button(actions, "Clear group", () => Act(() => plugin.Queue.Replace(
            plugin.Queue.Entries
                .Where(entry => ItemGroups.GroupOf(entry.Pickup) != group)
                .Select(entry => entry.Copy())
                .ToList(),
            plugin.Queue.RepeatedTiers.ToArray()))), .46f, 0, .72f, 1);
        // Clear all opens a confirmation dialog instead of acting at once.
        var clear = Button(actions, "Clear all", OpenClearConfirmation);
        clear.GetComponent<Image>().color = ClearActionColor;
        Place(clear, .73f, 0, .99f, 1);

        // Queue grid: Rebuild sets its column count and cell size, and the vertical fitter grows
        // the content so it can scroll.
        queueScroll = Scroll(panel, "Queued items", .010f, .72f, .68f, .88f, out queueContent);
        var queueGrid = queueContent.gameObject.AddComponent<GridLayoutGroup>();
        queueGrid.spacing = new(7, 7);
        queueGrid.padding = new(8, 8, 8, 8);
        queueGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        Fit(queueContent, false);
        queueScroll.horizontalScrollbar.gameObject.SetActive(false);
        // Scroll reserves 16 units at the bottom for a horizontal bar. With that bar hidden, the
        // viewport takes the space back; the right inset stays for the vertical bar.
        queueScroll.viewport.offsetMin = Vector2.zero;

        // Help text sits between the queue and item grids. UpdateQueueLayout places it each frame
        // because the queue grid's height follows item scale.
        shortcutHelp = Rect("Queue shortcuts", panel);
        var clickHelp = Label(shortcutHelp, QueueInteraction.ClickHelp + "\n" + QueueInteraction.RemoveHelp, 14);
        shortcutClickHelp = clickHelp;
        Place(clickHelp.rectTransform, 0, 0, .6f, 1);
        clickHelp.enableWordWrapping = false;
        clickHelp.enableAutoSizing = true;
        clickHelp.fontSizeMin = 12;
        clickHelp.fontSizeMax = 14;
        var dragHelp = Label(shortcutHelp, QueueInteraction.DragHelp, 14);
        Place(dragHelp.rectTransform, .61f, .5f, 1, 1);
        dragHelp.alignment = TextAlignmentOptions.TopRight;
        dragHelp.enableWordWrapping = false;
        dragHelp.enableAutoSizing = true;
        dragHelp.fontSizeMin = 12;
        dragHelp.fontSizeMax = 14;

        itemScroll = Scroll(panel, "Available items", .010f, .26f, .68f, .70f, out itemContent);
        itemScroll.horizontalScrollbar.gameObject.SetActive(false);
        itemScroll.viewport.offsetMin = Vector2.zero;
        var itemGrid = itemContent.gameObject.AddComponent<GridLayoutGroup>();
        itemGrid.spacing = new(7, 7);
        itemGrid.padding = new(8, 8, 8, 8);
        itemGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        Fit(itemContent, false);

        // The LayoutElement's flexible width and the group's width control make the text wrap to
        // the viewport width. The fitter then grows the content to the text's preferred height so
        // long descriptions scroll.
        descriptionScroll = Scroll(panel, "Description", .010f, .015f, .68f, .24f, out RectTransform descriptionContent);
        description = Label(descriptionContent, "Hover an item for its description.", 17);
        description.enableWordWrapping = true;
        description.overflowMode = TextOverflowModes.Overflow;
        var descriptionSize = description.gameObject.AddComponent<LayoutElement>();
        descriptionSize.minWidth = 0;
        descriptionSize.preferredWidth = 0;
        descriptionSize.flexibleWidth = 1;
        var descriptionLayout = descriptionContent.gameObject.AddComponent<VerticalLayoutGroup>();
        descriptionLayout.padding = new(8, 8, 8, 8);
        descriptionLayout.childControlWidth = true;
        descriptionLayout.childForceExpandWidth = true;
        descriptionLayout.childControlHeight = true;
        descriptionLayout.childForceExpandHeight = false;
        Fit(descriptionContent, false);

        var inputs = Rect("Preset input", panel);
        Place(inputs, .700f, .895f, .990f, .937f);
        nameInput = InputField(inputs);
        Place(nameInput.GetComponent<RectTransform>(), 0f, 0, .65f, 1);
        // One button either adds or renames, depending on renameId.
        Place(Button(inputs, "Save / Rename", Save), .67f, 0, 1, 1);

        saveScroll = Scroll(panel, "Presets", .700f, .075f, .990f, .88f, out saveContent);
        var presetLayout = saveContent.gameObject.AddComponent<VerticalLayoutGroup>();
        presetLayout.spacing = 4;
        presetLayout.padding = new(6, 6, 6, 6);
        presetLayout.childControlHeight = true;
        presetLayout.childForceExpandHeight = false;
        Fit(saveContent, false);

        // AddSaveAction lays these four out in quarters and runs each only while a preset is
        // selected.
        saveActions = Rect("Selected preset actions", panel);
        // Applies the selected preset's stored document to the live queue, using ItemGroups'
        // pickup-to-group and tier-to-group mappings.
        AddSaveAction("Load", () => Act(() => SelectedSave!.Document.ApplyGroups(plugin.Queue, ItemGroups.GroupOf, ItemGroups.GroupOfTier)));
        AddSaveAction("Preview", () => { previewPreset = SelectedSave; UpdatePreview(); });
        // Arms rename mode, puts the current name in the field and focuses it, so the next Save
        // renames the preset.
        AddSaveAction("Rename", () => { renameId = SelectedSave!.Id; nameInput.text = SelectedSave.Name; nameInput.Select(); nameInput.ActivateInputField(); });
        // Delete is refused after a preset read failure. The throw is caught and logged by Act,
        // and the selection is kept.
        AddSaveAction("Delete", () => Act(() =>
        {
            if (plugin.presetsReadFailed)
                throw new InvalidOperationException("Preset writes are disabled after a read failure.");
            plugin.Presets.Delete(SelectedSave!.Id);
            selectedSaveId = null;
            renameId = null;
            nameInput.text = "";
            UpdatePreview();
        }));

        // Header and grid are hidden until a preview is open; UpdatePreview moves the preset list
        // and action row to make room.
        previewHeader = Rect("Preview header", panel);
        Place(previewHeader, .700f, .335f, .990f, .377f);
        previewTitle = Label(previewHeader, "", 16);
        Place(previewTitle.rectTransform, 0, 0, .720f, 1);
        Place(Button(previewHeader, "Close", () => { previewPreset = null; UpdatePreview(); }), .74f, 0, 1, 1);

        previewScroll = Scroll(panel, "Preset preview", .700f, .015f, .990f, .325f, out previewContent);
        Fit(previewContent, false);
        var previewGrid = previewContent.gameObject.AddComponent<GridLayoutGroup>();
        previewGrid.spacing = new(6, 6);
        previewGrid.padding = new(6, 6, 6, 6);
        previewGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // Starts with no preview, so this hides the preview area and lays the preset list out at
        // full height.
        UpdatePreview();

        // The insertion marker lives in the queue content so it scrolls with the tiles.
        // ignoreLayout keeps the grid from placing it, and UpdateDrag positions it by hand.
        marker = Rect("Insertion marker", queueContent);
        marker.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        marker.gameObject.AddComponent<Image>().color = new(.8f, .55f, 1);
        marker.GetComponent<Image>().raycastTarget = false;
        marker.gameObject.SetActive(false);

        // Ghost hangs from its top-left corner at the pointer. It receives no raycasts, so pointer
        // events still reach the tiles under it.
        ghost = Rect("Dragged item", root);
        ghost.anchorMin = ghost.anchorMax = new(.5f, .5f);
        ghost.pivot = new(0, 1);
        ghost.sizeDelta = new(76, 76);
        ghostImage = ghost.gameObject.AddComponent<Image>();
        ghostImage.raycastTarget = false;
        var ghostVoid = Rect("Void tier color", ghost);
        Place(ghostVoid, 0, .96f, 1, 1);
        ghostVoidMarker = ghostVoid.gameObject.AddComponent<Image>();
        ghostVoidMarker.raycastTarget = false;
        ghostCount = Label(ghost, "", 20);
        Place(ghostCount.rectTransform, 0, 0, 1, .33f);
        ghostCount.alignment = TextAlignmentOptions.Center;
        ghost.gameObject.SetActive(false);

        presetMarker = Rect("Preset insertion marker", saveContent);
        presetMarker.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var presetMarkerRender = presetMarker.gameObject.AddComponent<Image>();
        presetMarkerRender.color = new(.8f, .55f, 1);
        presetMarkerRender.raycastTarget = false;
        presetMarker.gameObject.SetActive(false);
        // Dragged-preset ghost: a 300×48 box that, like the item ghost, ignores raycasts.
        presetGhost = Box("Dragged preset", root, Vector2.zero, Vector2.zero);
        presetGhost.anchorMin = presetGhost.anchorMax = new(.5f, .5f);
        presetGhost.pivot = new(0, 1);
        presetGhost.sizeDelta = new(300, 48);
        presetGhost.GetComponent<Image>().raycastTarget = false;
        presetGhostLabel = Label(presetGhost, "", 17);
        Stretch(presetGhostLabel.rectTransform);
        presetGhostLabel.alignment = TextAlignmentOptions.MidlineLeft;
        presetGhost.gameObject.SetActive(false);
        BuildClearConfirmation();

        // Any queue change schedules a rebuild; OnDestroy removes this handler.
        plugin.Queue.Changed += MarkDirty;
        // queueView starts false, so the view opens on the player list.
        ApplyVisibility();
        plugin.LogInfo("Native queue UI attached to scoreboard; UI layer=" + root.gameObject.layer + ", canvas=" + root.GetComponentInParent<Canvas>().rootCanvas.renderMode + ", initial view=Players.");
    }

    /// <summary>
    /// Puts the scoreboard back in its player view for good. failed keeps ApplyVisibility and
    /// InputMode reporting the view as inactive, and disabling the component stops Update.
    /// </summary>
    internal void DisableAfterFailure()
    {
        failed = true;
        CancelDrag();
        ReleaseCursor();
        RestorePlayers();
        if (root)
            root.gameObject.SetActive(false);
        enabled = false;
    }

    private void MarkDirty() => dirty = true;
    /// <summary>
    /// plugin is still unset when Unity enables the component before Initialize runs, so this waits
    /// for it.
    /// </summary>
    private void OnEnable()
    {
        if (plugin)
        {
            dirty = true;
            ApplyVisibility();
        }
    }

    /// <summary>
    /// Teardown order: close the dialog, drop any drag, return the cursor, then show the player
    /// list again.
    /// </summary>
    private void OnDisable()
    {
        CloseClearConfirmation();
        CancelDrag();
        ReleaseCursor();
        RestorePlayers();
    }

    /// <summary>
    /// Besides the OnDisable teardown, removes the queue handler, disposes the icon cache and
    /// destroys the built hierarchy under the scoreboard.
    /// </summary>
    private void OnDestroy()
    {
        if (plugin) plugin.Queue.Changed -= MarkDirty;
        ReleaseCursor();
        RestorePlayers();
        icons?.Dispose();
        if (root)
            Destroy(root.gameObject);
    }

    /// <summary>
    /// Does nothing unless HidePlayers ran. Re-enables graphics to their recorded states and
    /// reactivates children to the flags in originalActive, skipping any that were destroyed.
    /// </summary>
    private void RestorePlayers()
    {
        if (!hiddenOriginals) return;
        foreach (var graphic in originalGraphics)
            if (graphic.Key) graphic.Key.enabled = graphic.Value;
        originalGraphics.Clear();
        for (var index = 0; index < originalChildren.Count; index++)
            if (originalChildren[index]) originalChildren[index].SetActive(originalActive[index]);
        hiddenOriginals = false;
    }

    /// <summary>
    /// Disables drawing of the player view while keeping its objects active. Graphics with a blur
    /// shader, or with a blur-named ancestor up to the scoreboard, are left alone so the backdrop
    /// stays. This runs every frame, so graphics created later are hidden as well.
    /// </summary>
    private void HidePlayers()
    {
        foreach (var child in originalChildren)
        {
            if (!child) continue;

            foreach (var graphic in child.GetComponentsInChildren<Graphic>(true))
            {
                var material = graphic.material;
                var blur = material && material.shader && material.shader.name.IndexOf("blur", StringComparison.OrdinalIgnoreCase) >= 0;
                for (Transform parent = graphic.transform; parent && parent != scoreboard!.transform; parent = parent.parent)
                    blur |= parent.name.IndexOf("blur", StringComparison.OrdinalIgnoreCase) >= 0;
                if (blur) continue;
                // Only the first sighting is recorded. Later frames see the graphic already
                // disabled and would otherwise store false.
                if (!originalGraphics.ContainsKey(graphic)) originalGraphics.Add(graphic, graphic.enabled);
                graphic.enabled = false;
            }
        }
    }

    /// <summary>
    /// Returns the cursor opener only if this instance took one. Focus is dropped if it is inactive
    /// or inside the scoreboard, which includes the queue root. The count is decremented but never
    /// below zero, and an active input module is restarted before the selection is applied again.
    /// </summary>
    private void ReleaseCursor()
    {
        if (cursorOwned && cursorSystem)
        {
            nameInput?.DeactivateInputField(false);
            var selected = cursorSystem.currentSelectedGameObject;
            if (selected && (!selected.activeInHierarchy || scoreboard && selected.transform.IsChildOf(scoreboard!.transform)))
                selected = null;
            cursorSystem.SetSelectedGameObject(selected);
            cursorSystem.cursorOpenerCount = Math.Max(0, cursorSystem.cursorOpenerCount - 1);
            var module = cursorSystem.currentInputModule;
            if (module && module.isActiveAndEnabled)
            {
                module.DeactivateModule();
                module.ActivateModule();
            }
            cursorSystem.SetSelectedGameObject(selected);
        }
        // Always cleared, so a later ApplyVisibility can take a new opener from whichever event
        // system the user has then.
        cursorOwned = false;
        cursorSystem = null;
    }

    /// <summary>
    /// Runs every frame from Update. The root shows only while not failed, the viewer exists, their
    /// scoreboard is open and this object is active. Hiding tears down the dialog, drag, panel,
    /// player hiding and cursor. Showing takes one cursor opener, then shows either the player list
    /// or the queue panel.
    /// </summary>
    private void ApplyVisibility()
    {
        if (!root) return;
        var active = !failed && User is { } user && HUD.IsScoreboardActive(user) && gameObject.activeInHierarchy;
        var rootWasActive = root.gameObject.activeSelf;
        root.gameObject.SetActive(active);
        // Reopening the scoreboard forces a rebuild on the next tick.
        if (active && !rootWasActive) dirty = true;
        if (!active)
        {
            CloseClearConfirmation();
            CancelDrag();
            panel!.gameObject.SetActive(false);
            RestorePlayers();
            ReleaseCursor();
            return;
        }

        if (!cursorOwned && User!.eventSystem)
        {
            cursorSystem = User!.eventSystem;
            cursorSystem.cursorOpenerCount++;
            cursorOwned = true;
        }

        // The original scoreboard remains a fully functional "Players" view.  Hide
        // it only while the native queue canvas is visible, with no timer or
        // scoreboard-state side effects.
        if (!queueView)
        {
            CloseClearConfirmation();
            panel!.gameObject.SetActive(false);
            RestorePlayers();
            CancelDrag();
            return;
        }

        panel!.gameObject.SetActive(true);
        // Records the children's current active flags when hiding starts, so RestorePlayers
        // returns to this state rather than the one captured in Initialize.
        if (!hiddenOriginals)
        {
            for (var index = 0; index < originalChildren.Count; index++)
                if (originalChildren[index]) originalActive[index] = originalChildren[index].activeSelf;
            hiddenOriginals = true;
        }
        HidePlayers();
    }

    /// <summary>
    /// Each frame: apply visibility, handle Escape, scale to the screen, lay out the queue area,
    /// detect settings changes and run drags. The rebuild and tile refresh are throttled to every
    /// 0.2 s of unscaled time.
    /// </summary>
    private void Update()
    {
        if (!plugin || failed) return;
        try
        {
            ApplyVisibility();
            if (!root!.gameObject.activeInHierarchy) return;
            // The dialog takes Escape before the drag check below, and the frame is recorded so
            // the pause shortcut ignores this press.
            if (clearConfirmation!.gameObject.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            {
                confirmationEscapeFrame = Time.frameCount;
                CloseClearConfirmation();
            }

            var canvas = root.GetComponentInParent<Canvas>().rootCanvas.GetComponent<RectTransform>();
            // Scale is the configured menu scale, capped so 1280×720 fits with 10 units to spare
            // on each side, and never below .1. On a 1280×720 canvas with menu scale 1: min(1,
            // 1260/1280=.984, 700/720=.972) gives .972.
            var scale = Mathf.Max(.1f, Mathf.Min(plugin.MenuScale.Value, (canvas.rect.width - 20) / Width, (canvas.rect.height - 20) / Height));
            root.localScale = Vector3.one * scale;
            if (!panel!.gameObject.activeSelf) return;
            if ((dragged || draggedPreset) && Input.GetKeyDown(KeyCode.Escape))
            {
                confirmationEscapeFrame = Time.frameCount;
                CancelDrag();
            }
            UpdateQueueLayout();
            // With White and Green enabled at scale 1 the signature reads "White,Green:1".
            // Toggling a group or changing scale alters it and forces a rebuild.
            var signature = string.Join(",", Array.FindAll(ItemGroups.Names, plugin.GroupEnabled)) + ":" + plugin.ItemScale.Value;
            if (signature != settingsSignature) { dirty = true; settingsSignature = signature; }
            // Auto-scrolls the queue only when its content is taller than the viewport. The edge
            // zone is 24 units, or a quarter of the viewport if that is smaller: 100 tall gives
            // 24, 60 tall gives 15. Near the top the position rises, near the bottom it falls, by
            // one full range per second.
            if (dragged && RectTransformUtility.RectangleContainsScreenPoint(queueScroll!.viewport, Input.mousePosition, EventCamera) &&
                queueContent!.rect.height > queueScroll.viewport.rect.height)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(queueScroll.viewport, Input.mousePosition, EventCamera, out var pointer);
                var zone = Mathf.Min(24f, queueScroll.viewport.rect.height / 4f);
                var direction = pointer.y > queueScroll.viewport.rect.yMax - zone ? 1 : pointer.y < queueScroll.viewport.rect.yMin + zone ? -1 : 0;
                queueScroll.verticalNormalizedPosition = Mathf.Clamp01(queueScroll.verticalNormalizedPosition + direction * Time.unscaledDeltaTime);
            }
            if (dragged) UpdateDrag(Input.mousePosition);
            if (draggedPreset)
            {
                AutoScrollPresets(Input.mousePosition);
                UpdatePresetDrag(Input.mousePosition);
            }

            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .2f;
            // Rebuild destroys and recreates the tiles and rows, so it waits until no drag holds a
            // reference to one.
            if (dirty && !dragged && !draggedPreset) { Rebuild(); dirty = false; }
            foreach (var tile in tiles.ToArray())
                if (tile && tile.Item) tile.Refresh();
            foreach (var icon in previewIcons)
                if (icon) icon.Refresh();
            UpdateDescription();
        }
        catch (Exception exception)
        {
            failed = true;
            CancelDrag();
            ReleaseCursor();
            RestorePlayers();
            // Prevent repeated UI exceptions without stopping RoR2's normal shutdown:
            // the vanilla scoreboard can continue to respond and close normally.
            if (root)
                root.gameObject.SetActive(false);
            plugin.LogError("Native scoreboard queue failed; queue view disabled and player overview restored", exception);
        }
    }

    /// <summary>
    /// Recreates the group buttons' state, both item grids and the preset rows from current data.
    /// It also updates the repeat and pause colours and gives navigation a starting selection.
    /// </summary>
    private void Rebuild()
    {
        // Forces layout so the viewport widths used for column counts are current.
        Canvas.ForceUpdateCanvases();
        if (!plugin!.GroupEnabled(group))
            group = ItemGroups.Names.FirstOrDefault(plugin.GroupEnabled) ?? "";
        foreach (var entry in groupButtons)
        {
            entry.Value.gameObject.SetActive(plugin!.GroupEnabled(entry.Key));
            entry.Value.interactable = entry.Key != group;
        }

        foreach (var tile in tiles)
            if (tile)
            {
                // Destroy takes effect at the end of the frame; deactivating first removes the old
                // tiles from view and layout at once.
                tile.gameObject.SetActive(false);
                Destroy(tile.gameObject);
            }
        tiles.Clear();
        queuedTiles.Clear();

        // Queue tiles follow queue order and include only this group's entries, so queuedTiles is
        // a filtered, ordered view of the whole queue.
        foreach (var entry in plugin.Queue.Entries)
        {
            var item = ItemGroups.Definition(entry.Pickup);
            if (item && ItemGroups.Group(item) == group)
                queuedTiles.Add(CreateTile(queueContent!, item, entry));
        }

        var itemGrid = itemContent!.GetComponent<GridLayoutGroup>();
        var itemSize = RemasteredPlugin.ItemIconBaseSize * plugin.ItemScale.Value;
        itemGrid.cellSize = Vector2.one * itemSize;
        // Columns are what fit after 16 units of padding with 7 units of spacing. With a 64-unit
        // item and an 800-unit viewport: (800-16)/(64+7) = 11.04, so 11 columns. The queue grid
        // copies both values so its tiles line up.
        itemGrid.constraintCount = Math.Max(1, (int)((itemScroll!.viewport.rect.width - 16) / (itemSize + 7)));
        var queueGrid = queueContent!.GetComponent<GridLayoutGroup>();
        queueGrid.cellSize = itemGrid.cellSize;
        queueGrid.constraintCount = itemGrid.constraintCount;
        foreach (var item in ItemGroups.Available(group))
            CreateTile(itemContent!, item, null);

        foreach (var row in presetRows)
            if (row) { row.gameObject.SetActive(false); Destroy(row.gameObject); }
        presetRows.Clear();
        // Forgets the selection if that preset no longer exists.
        if (SelectedSave == null) selectedSaveId = null;
        foreach (var preset in plugin.Presets.Presets)
        {
            var rowRect = Button(saveContent!, "", () => SelectSave(preset.Id), true);
            var row = rowRect.GetComponent<PresetRowButton>();
            row.Initialize(this, preset.Id);
            presetRows.Add(row);
            rowRect.name = "Preset " + preset.Name;
            rowRect.gameObject.AddComponent<LayoutElement>().preferredHeight = 48;
            rowRect.GetComponent<Image>().color = preset.Id == selectedSaveId ? new(.27f, .32f, .42f, 1) : new(.12f, .15f, .21f, 1);
            var text = rowRect.GetComponentInChildren<TextMeshProUGUI>();
            // noparse shows rich-text tags in a preset name literally. The smaller second line
            // carries the per-group totals.
            text.text = "<noparse>" + preset.Name + "</noparse>\n<size=13>" + PresetTotals(preset) + "</size>";
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.rectTransform.offsetMin = new(6, 0);
            text.rectTransform.offsetMax = new(-6, 0);
        }
        foreach (var button in selectedSaveActions)
            button.interactable = SelectedSave != null;
        UpdatePreview();

        // Repeat shows on only when every tier among the group's available items repeats; a group
        // with no items shows off.
        var repeatTiers = ItemGroups.Available(group).Select(item => item.tier.ToString()).Distinct().ToArray();
        var repeated = repeatTiers.Length != 0 && repeatTiers.All(plugin.Queue.IsRepeated);
        repeatLabel!.text = repeated ? "Repeat: on" : "Repeat: off";
        repeatImage!.color = repeated ? RepeatActionColor : NeutralActionColor;
        pauseImage!.color = plugin.Queue.IsGroupPaused(group) ? PauseActionColor : NeutralActionColor;
        // Gives controller and keyboard navigation a start: if nothing inside the root is
        // selected, select the first tile. Skipped while the dialog is open so its Cancel focus is
        // kept.
        if (!clearConfirmation!.gameObject.activeSelf && User?.eventSystem && tiles.Count > 0)
        {
            var current = User!.eventSystem.currentSelectedGameObject;
            if (!current || !current.transform.IsChildOf(root!))
                User.eventSystem.SetSelectedGameObject(tiles[0].gameObject);
        }
    }

    /// <summary>
    /// Sizes the queue grid to exactly two rows and stacks the help text and item grid below it, in
    /// fractions of panel height. With 64-unit items and the 684-unit panel: (128+7+16)/684 ≈ .221,
    /// so queueMin ≈ .659.
    /// </summary>
    private void UpdateQueueLayout()
    {
        var itemSize = RemasteredPlugin.ItemIconBaseSize * plugin!.ItemScale.Value;
        var queueMin = .880f - (2 * itemSize + 7 + 16) / panel!.rect.height;
        Place(queueScroll!.GetComponent<RectTransform>(), .010f, queueMin, .680f, .880f);
        var helpHeight = Mathf.Ceil(shortcutClickHelp!.preferredHeight);
        // Help sits 4 units below the queue grid, and the item grid ends 4 units below the help,
        // which gives the 8 + helpHeight offset.
        Place(shortcutHelp!, .015f, queueMin - (4 + helpHeight) / panel.rect.height, .680f, queueMin - 4 / panel.rect.height);
        Place(itemScroll!.GetComponent<RectTransform>(), .010f, .26f, .680f, queueMin - (8 + helpHeight) / panel.rect.height);
    }

    /// <summary>
    /// Builds one tile. entry is null for tiles in the available-items grid, and non-null for
    /// queued tiles, which are the only ones that can be dragged.
    /// </summary>
    private QueueItemButton CreateTile(RectTransform parent, ItemDef item, QueueEntry? entry)
    {
        var rect = Rect("Item " + item.name, parent);
        rect.sizeDelta = Vector2.one * (RemasteredPlugin.ItemIconBaseSize * plugin!.ItemScale.Value);
        var background = rect.gameObject.AddComponent<Image>();
        background.color = new(.12f, .15f, .21f, 1);
        var tile = rect.gameObject.AddComponent<QueueItemButton>();
        tile.targetGraphic = background;

        var iconRect = Rect("Icon", rect);
        Stretch(iconRect);
        iconRect.offsetMin = new(4, 4);
        iconRect.offsetMax = new(-4, -4);
        var icon = iconRect.gameObject.AddComponent<Image>();
        icon.raycastTarget = false;
        icon.preserveAspect = true;

        AddVoidMarker(rect, item);

        // Keep the icon and quantity from overlapping. The label is the lower
        // third of this separate child, leaving the entire top area for art.
        var count = Label(rect, "", 18);
        Place(count.rectTransform, 0, 0, 1, .32f);
        count.alignment = TextAlignmentOptions.BottomRight;
        tile.Initialize(this, item, entry, icon, count);
        tiles.Add(tile);
        return tile;
    }

    /// <summary>
    /// Adds a preset named from the input field holding the current queue, or renames the preset
    /// chosen by Rename. It is refused after a preset read failure, and the field and rename state
    /// are cleared only on success.
    /// </summary>
    private void Save()
    {
        Act(() =>
        {
            if (plugin!.presetsReadFailed)
                throw new InvalidOperationException("Preset writes are disabled after a read failure.");
            if (renameId == null) plugin.Presets.Add(nameInput!.text, plugin.Queue);
            else plugin.Presets.Rename(renameId, nameInput!.text);
            renameId = null;
            nameInput!.text = "";
        });
    }

    /// <summary>
    /// A 65% black cover over the whole root with a centred dialog. Its Image takes raycasts, so
    /// nothing under it can be clicked while it shows.
    /// </summary>
    private void BuildClearConfirmation()
    {
        clearConfirmation = Box("Clear all confirmation", root!, Vector2.zero, Vector2.one);
        clearConfirmation.GetComponent<Image>().color = new(0, 0, 0, .65f);
        var dialog = Box("Confirmation", clearConfirmation, new(.28f, .36f), new(.72f, .64f));
        var title = Label(dialog, "Clear all queues?", 22);
        title.alignment = TextAlignmentOptions.Center;
        Place(title.rectTransform, .04f, .65f, .96f, .93f);
        var message = Label(dialog, "All queued items will be removed.", 17);
        message.alignment = TextAlignmentOptions.Center;
        Place(message.rectTransform, .04f, .39f, .96f, .64f);

        var cancelRect = Button(dialog, "Cancel", CloseClearConfirmation);
        cancelClearButton = cancelRect.GetComponent<Button>();
        Place(cancelRect, .53f, .08f, .94f, .30f);
        var clearRect = Button(dialog, "Clear all", () =>
        {
            // Closing first gives input back to the panel before the clear runs; Act logs any
            // failure from Clear.
            CloseClearConfirmation();
            Act(plugin!.Queue.Clear);
        });
        clearRect.GetComponent<Image>().color = ClearActionColor;
        Place(clearRect, .06f, .08f, .47f, .30f);
        clearConfirmation.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the dialog modally: ends drags, stores the current selection, takes focus from the
    /// name field and turns off interaction and raycasts on the panel and toolbar. Focus moves to
    /// Cancel, so a confirm press does not clear by default.
    /// </summary>
    private void OpenClearConfirmation()
    {
        CancelDrag();
        selectionBeforeConfirmation = User?.eventSystem ? User!.eventSystem.currentSelectedGameObject : null;
        nameInput!.DeactivateInputField(false);
        panelInput!.interactable = toolbarInput!.interactable = false;
        panelInput.blocksRaycasts = toolbarInput.blocksRaycasts = false;
        clearConfirmation!.SetAsLastSibling();
        clearConfirmation.gameObject.SetActive(true);
        if (User?.eventSystem)
            User.eventSystem.SetSelectedGameObject(cancelClearButton!.gameObject);
    }

    /// <summary>
    /// Does nothing when already closed, since every teardown path calls it. Restores input and
    /// returns focus to the earlier selection if that is still active.
    /// </summary>
    private void CloseClearConfirmation()
    {
        if (!clearConfirmation || !clearConfirmation.gameObject.activeSelf) return;
        clearConfirmation.gameObject.SetActive(false);
        panelInput!.interactable = toolbarInput!.interactable = true;
        panelInput.blocksRaycasts = toolbarInput.blocksRaycasts = true;
        if (User?.eventSystem)
            User.eventSystem.SetSelectedGameObject(selectionBeforeConfirmation && selectionBeforeConfirmation!.activeInHierarchy ? selectionBeforeConfirmation : null);
        selectionBeforeConfirmation = null;
    }

    /// <summary>
    /// If every tier in the group repeats, each is toggled off. Otherwise only the tiers that do
    /// not repeat are toggled, so all end up on. With tier A on and B off, only B is toggled.
    /// </summary>
    private void ToggleRepeat() => Act(() =>
    {
        var tiers = ItemGroups.Available(group).Select(item => item.tier.ToString()).Distinct().ToArray();
        var currentlyRepeated = tiers.Length != 0 && tiers.All(plugin!.Queue.IsRepeated);
        foreach (var tier in tiers)
            if (plugin!.Queue.IsRepeated(tier) == currentlyRepeated)
                plugin.Queue.ToggleRepeat(tier);
    });

    /// <summary>
    /// Runs a change, marks the view dirty only on success and logs exceptions instead of letting
    /// them reach Update's failure handler.
    /// </summary>
    private void Act(Action action)
    {
        try { action(); dirty = true; }
        catch (Exception exception) { plugin!.LogError("Scoreboard queue action failed", exception); }
    }

    /// <summary>
    /// Looks the previewed preset up again by id, so a deleted preset closes the preview and a
    /// renamed one shows its new name. Then it relays out the side column, destroys old icons and
    /// builds one icon per stored entry.
    /// </summary>
    private void UpdatePreview()
    {
        if (previewPreset != null)
            previewPreset = plugin!.Presets.Presets.FirstOrDefault(preset => preset.Id == previewPreset.Id);

        var open = previewPreset != null;
        previewHeader!.gameObject.SetActive(open);
        previewScroll!.gameObject.SetActive(open);
        Place(saveScroll!.GetComponent<RectTransform>(), .700f, open ? .445f : .075f, .990f, .880f);
        Place(saveActions!, .700f, open ? .393f : .023f, .990f, open ? .435f : .065f);
        foreach (Transform child in previewContent!)
        {
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
        previewIcons.Clear();

        if (!open) return;

        previewTitle!.text = "<noparse>" + previewPreset!.Name + "</noparse>";
        previewScroll!.verticalNormalizedPosition = 1;
        var grid = previewContent!.GetComponent<GridLayoutGroup>();
        var itemSize = 38.4f * plugin!.ItemScale.Value;
        grid.cellSize = Vector2.one * itemSize;
        // Cells are 38.4 units times item scale, with columns fitted after 12 units of padding and
        // 6 of spacing. At scale 1 and a 300-wide viewport: 288/44.4 = 6.49, so 6 columns.
        grid.constraintCount = Math.Max(1, (int)((previewScroll!.viewport.rect.width - 12) / (itemSize + 6)));

        foreach (var entry in previewPreset.Document.Queue)
        {
            var tile = Box("Preview item " + entry.Pickup, previewContent, Vector2.zero, Vector2.one);
            var iconRect = Rect("Icon", tile);
            Stretch(iconRect);
            iconRect.offsetMin = new(3, 3);
            iconRect.offsetMax = new(-3, -3);
            var icon = iconRect.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            AddVoidMarker(tile, ItemGroups.Definition(entry.Pickup));
            var count = Label(tile, "×" + entry.Count, 16);
            Place(count.rectTransform, 0, 0, 1, .35f);
            count.alignment = TextAlignmentOptions.BottomRight;
            var preview = tile.gameObject.AddComponent<QueuePreviewIcon>();
            preview.Initialize(this, ItemGroups.Definition(entry.Pickup), icon);
            previewIcons.Add(preview);
            // Entries whose pickup has no item definition get a "?" over the blank icon.
            if (!ItemGroups.Definition(entry.Pickup))
            {
                var unknown = Label(tile, "?", 24);
                Stretch(unknown.rectTransform);
                unknown.alignment = TextAlignmentOptions.Center;
            }
        }
    }

    /// <summary>
    /// Null when nothing is selected or the selected id is no longer in the list.
    /// </summary>
    private QueuePreset? SelectedSave => plugin!.Presets.Presets.FirstOrDefault(preset => preset.Id == selectedSaveId);

    private void AddSaveAction(string text, Action action)
    {
        var index = selectedSaveActions.Count;
        var button = Button(saveActions!, text, () => { if (SelectedSave != null) action(); });
        Place(button, index / 4f, 0, (index + .96f) / 4f, 1);
        selectedSaveActions.Add(button.GetComponent<Button>());
    }

    /// <summary>
    /// Selecting a preset leaves rename mode, and an open preview follows the new selection.
    /// </summary>
    private void SelectSave(string id)
    {
        selectedSaveId = id;
        renameId = null;
        nameInput!.text = "";
        dirty = true;
        if (previewPreset != null)
        {
            previewPreset = SelectedSave;
            UpdatePreview();
        }
    }

    /// <summary>
    /// Builds one coloured number per group that has queued items, then an overall total, for
    /// example "3  2  Total 5". Counts are summed as long, and the colour comes from the tier of
    /// the group's first entry, with white if the tier is not found. An empty preset gives an empty
    /// string.
    /// </summary>
    private static string PresetTotals(QueuePreset preset)
    {
        var queue = preset.Document.Queue;
        var pieces = new List<string>();
        foreach (var group in ItemGroups.Names)
        {
            var entries = queue.Where(entry => ItemGroups.GroupOf(entry.Pickup) == group).ToArray();
            var total = entries.Sum(entry => (long)entry.Count);
            if (total == 0) continue;

            var tier = ItemTierCatalog.GetItemTierDef(ItemGroups.Definition(entries[0].Pickup).tier);
            var color = tier ? ColorCatalog.GetColorHexString(tier.colorIndex) : "FFFFFF";
            pieces.Add("<color=#" + color + ">" + total + "</color>");
        }

        var all = queue.Sum(entry => (long)entry.Count);
        if (all > 0) pieces.Add("Total " + all);
        return string.Join("  ", pieces);
    }

    /// <summary>
    /// Scroll resets to the top only when a different item is described; hovering the same item
    /// again keeps the reader's place.
    /// </summary>
    internal void Describe(ItemDef item)
    {
        if (!ReferenceEquals(described, item))
        {
            described = item;
            descriptionScroll!.verticalNormalizedPosition = 1;
        }
        UpdateDescription();
    }

    /// <summary>
    /// Runs on every refresh tick as well as on hover, so text built from the viewer's master,
    /// which may be null, stays current.
    /// </summary>
    private void UpdateDescription()
    {
        if (!described) return;
        description!.text = "<b>" + Language.GetString(described!.nameToken) + "</b>\n" +
            DescriptionFormatting.ForTmp(descriptions!.Get(described, User?.cachedMaster));
    }

    internal void ScrollDescription(PointerEventData data, bool queued)
    {
        // Height changes while hovering tiles; re-evaluate scroll availability
        // immediately instead of waiting for the next periodic refresh.
        Canvas.ForceUpdateCanvases();
        if (descriptionScroll!.content.rect.height > descriptionScroll.viewport.rect.height)
        {
            descriptionScroll.OnScroll(data);
            return;
        }

        // The description has no internal scroll range. Forward wheel input to the
        // item grid containing the pointer so its own ScrollRect can scroll normally.
        if (queued) queueScroll!.OnScroll(data);
        else itemScroll!.OnScroll(data);
    }

    /// <summary>
    /// Describes the item, then changes the queue. Right click removes a modifier-dependent amount
    /// from a queued entry. Left click adds to that entry unless Control is held; otherwise, and
    /// for available-item tiles whose null entry is not found, it enqueues the item with Control
    /// passed through.
    /// </summary>
    internal void Click(QueueItemButton tile, PointerEventData.InputButton button)
    {
        Describe(tile.Item);
        Act(() =>
        {
            var index = plugin!.Queue.Entries.ToList().IndexOf(tile.Entry!);
            if (button == PointerEventData.InputButton.Right)
            {
                if (index >= 0)
                    plugin.Queue.RemoveQuantity(index, QueueInteraction.DecreaseCount(tile.Entry!.Count, Shift, Control));
            }
            else if (button == PointerEventData.InputButton.Left)
            {
                if (index >= 0 && !Control)
                    plugin.Queue.Increase(index, QueueInteraction.ClickCount(Shift));
                else
                    plugin.Queue.Enqueue(ItemGroups.PickupName(tile.Item), QueueInteraction.ClickCount(Shift), Control);
            }
        });
    }

    internal Sprite? Sprite(ItemDef item) => icons!.Get(item);

    internal void ScrollPreview(PointerEventData data) => previewScroll!.OnScroll(data);

    /// <summary>
    /// Permanent inventory count for the viewer; 0 when there is no master or inventory.
    /// </summary>
    internal int Count(ItemDef item)
    {
        if (User?.cachedMaster is not { } master || !master.inventory) return 0;
        return master.inventory.GetItemCountPermanent(item.itemIndex);
    }

    /// <summary>
    /// Only queued tiles drag, and only with the left button.
    /// </summary>
    internal void BeginDrag(QueueItemButton tile, PointerEventData data)
    {
        if (tile.Entry == null || data.button != PointerEventData.InputButton.Left) return;
        dragged = tile;
        ghostImage!.sprite = icons!.Get(tile.Item);
        ghost!.gameObject.SetActive(true);
        UpdateDrag(data.position);
    }

    /// <summary>
    /// Moves the ghost to sit below-right of the pointer, shows the amount the modifiers select and
    /// recomputes the drop position. The boundary and marker are reset first, so they stay off
    /// unless the pointer is over a non-empty queue grid.
    /// </summary>
    internal void UpdateDrag(Vector2 pointer)
    {
        if (!dragged) return;
        ghostImage!.sprite = icons!.Get(dragged.Item);
        bool hasVoidMarker = ItemGroups.TryVoidMarkerColor(dragged.Item, out var markerColor);
        ghostVoidMarker!.gameObject.SetActive(hasVoidMarker);
        if (hasVoidMarker)
            ghostVoidMarker.color = markerColor;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, pointer, EventCamera, out var local);
        ghost!.anchoredPosition = local + new Vector2(18, -18);
        ghostCount!.text = "×" + QueueInteraction.DragCount(dragged.Entry!.Count, Shift, Control);
        dropBoundary = -1;
        marker!.gameObject.SetActive(false);
        if (!RectTransformUtility.RectangleContainsScreenPoint(queueScroll!.viewport, pointer, EventCamera)) return;
        // Measured from the content's left edge and downward from its top, which is the content
        // pivot.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(queueContent!, pointer, EventCamera, out var position);
        if (queuedTiles.Count == 0) return;
        var grid = queueContent!.GetComponent<GridLayoutGroup>();
        var boundary = QueueInteraction.GridBoundary(queuedTiles.Count, grid.constraintCount,
            grid.cellSize.x, grid.spacing.x, grid.padding.left, position.x - queueContent.rect.xMin, -position.y);

        // A boundary below the tile count means inserting before that tile; the end boundary means
        // after the last tile. It becomes a queue-wide index because queuedTiles shows one group:
        // with queue [A white, B green, C white], boundary 1 sits before C at index 2, and the end
        // boundary gives 3.
        var upper = boundary < queuedTiles.Count;
        var tile = queuedTiles[upper ? boundary : boundary - 1];
        var tileRect = (RectTransform)tile.transform;
        var queueIndex = plugin!.Queue.Entries.ToList().IndexOf(tile.Entry!);
        if (queueIndex < 0) return;
        dropBoundary = queueIndex + (upper ? 0 : 1);
        // Marker anchor and content pivot are both the top centre, so the tile's local position
        // serves as the anchored position. The 3-unit bar spans the tile's height at its left or
        // right edge.
        marker!.anchorMin = marker.anchorMax = new(.5f, 1);
        marker.pivot = new(.5f, 1);
        marker.sizeDelta = new(3, tileRect.rect.height);
        marker.anchoredPosition = new(
            tileRect.localPosition.x + (upper ? -tileRect.rect.width / 2 : tileRect.rect.width / 2),
            tileRect.localPosition.y + tileRect.rect.height / 2);
        marker.gameObject.SetActive(dropBoundary >= 0);
    }

    /// <summary>
    /// Recomputes the drop at the release point. It reads source and amount before CancelDrag
    /// clears the dragged tile, and moves only when source, boundary and amount are all valid.
    /// </summary>
    internal void EndDrag(PointerEventData data)
    {
        if (!dragged) return;
        UpdateDrag(data.position);
        var source = plugin!.Queue.Entries.ToList().IndexOf(dragged.Entry!);
        var amount = QueueInteraction.DragCount(dragged.Entry!.Count, Shift, Control);
        var boundary = dropBoundary;
        CancelDrag();
        if (source >= 0 && boundary >= 0 && amount > 0)
            Act(() => plugin!.Queue.MoveToBoundary(source, boundary, amount));
    }

    /// <summary>
    /// Ends both kinds of drag. Each visual is checked for existence because teardown paths call
    /// this during destruction.
    /// </summary>
    private void CancelDrag()
    {
        dragged = null;
        dropBoundary = -1;
        draggedPreset = null;
        presetBoundary = -1;
        if (presetGhost) presetGhost!.gameObject.SetActive(false);
        if (presetMarker) presetMarker!.gameObject.SetActive(false);
        if (ghost) ghost!.gameObject.SetActive(false);
        if (marker) marker!.gameObject.SetActive(false);
    }

    /// <summary>
    /// Refused after a preset read failure or while the dialog is open. StopMovement halts the
    /// list's scroll inertia so rows do not drift during the drag.
    /// </summary>
    internal void BeginPresetDrag(PresetRowButton row, PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left || plugin!.presetsReadFailed ||
            clearConfirmation!.gameObject.activeSelf) return;
        CancelDrag();
        draggedPreset = row;
        saveScroll!.StopMovement();
        var preset = plugin.Presets.Presets.FirstOrDefault(candidate => candidate.Id == row.PresetId);
        if (preset == null) { CancelDrag(); return; }
        presetGhostLabel!.text = "<noparse>" + preset.Name + "</noparse>";
        presetGhost!.gameObject.SetActive(true);
        presetGhost!.SetAsLastSibling();
        UpdatePresetDrag(data.position);
    }

    private void AutoScrollPresets(Vector2 pointer)
    {
        // Only when the list is taller than its viewport; it uses the same edge-zone rule as the
        // queue grid.
        if (!RectTransformUtility.RectangleContainsScreenPoint(saveScroll!.viewport, pointer, EventCamera) ||
            saveContent!.rect.height <= saveScroll.viewport.rect.height) return;

        // Match queue inventory scrolling: moving within its boundary region
        // advances at a fixed rate after the pointer stops moving.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(saveScroll.viewport, pointer, EventCamera, out var local);
        var boundary = Mathf.Min(24f, saveScroll.viewport.rect.height / 4f);
        var direction = local.y > saveScroll.viewport.rect.yMax - boundary ? 1 :
            local.y < saveScroll.viewport.rect.yMin + boundary ? -1 : 0;
        saveScroll.verticalNormalizedPosition = Mathf.Clamp01(saveScroll.verticalNormalizedPosition + direction * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// The boundary counts the rows whose vertical centre lies above the pointer. With three rows
    /// and the pointer between the centres of rows 1 and 2, it is 1. The marker goes at the top of
    /// that row, or at the bottom of the last row for the end boundary.
    /// </summary>
    internal void UpdatePresetDrag(Vector2 pointer)
    {
        if (!draggedPreset) return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, pointer, EventCamera, out var local);
        presetGhost!.anchoredPosition = local + new Vector2(18, -18);
        presetBoundary = -1;
        presetMarker!.gameObject.SetActive(false);
        if (!RectTransformUtility.RectangleContainsScreenPoint(saveScroll!.viewport, pointer, EventCamera) || presetRows.Count == 0) return;
        // Forces layout so row positions match the current list before hit-testing.
        Canvas.ForceUpdateCanvases();
        RectTransformUtility.ScreenPointToLocalPointInRectangle(saveContent!, pointer, EventCamera, out var position);
        var boundary = 0;
        foreach (var row in presetRows)
        {
            var rect = (RectTransform)row.transform;
            if (position.y > rect.localPosition.y + rect.rect.center.y) break;
            boundary++;
        }

        presetBoundary = boundary;
        var anchor = (RectTransform)presetRows[Math.Min(boundary, presetRows.Count - 1)].transform;
        var y = anchor.localPosition.y + (boundary < presetRows.Count ? anchor.rect.yMax : anchor.rect.yMin);
        presetMarker!.anchorMin = presetMarker.anchorMax = new(0, 1);
        presetMarker.pivot = new(0, .5f);
        // Spans the content width inside the 6-unit list padding. y is converted from pivot space
        // to top-anchored space.
        presetMarker.sizeDelta = new(saveContent.rect.width - 12f, 3);
        presetMarker.anchoredPosition = new(6, y - saveContent.rect.yMax);
        presetMarker.SetAsLastSibling();
        presetMarker.gameObject.SetActive(true);
    }

    /// <summary>
    /// Drops the dragged preset at the last computed boundary. Id and boundary are read before
    /// CancelDrag resets them, and the move is refused after a preset read failure.
    /// </summary>
    internal void EndPresetDrag(PointerEventData data)
    {
        if (!draggedPreset) return;
        UpdatePresetDrag(data.position);
        var id = draggedPreset!.PresetId;
        var boundary = presetBoundary;
        CancelDrag();
        if (boundary >= 0)
            Act(() =>
            {
                if (plugin!.presetsReadFailed)
                    throw new InvalidOperationException("Preset writes are disabled after a read failure.");
                plugin.Presets.MoveToBoundary(id, boundary);
            });
    }

    internal void ScrollPresets(PointerEventData data) => saveScroll!.OnScroll(data);

    /// <summary>
    /// Copies the parent's layer so the object renders with the rest of the UI, and parents without
    /// keeping world position so local values start at their defaults.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        return rect;
    }

    private static void Stretch(RectTransform rect) => Place(rect, 0, 0, 1, 1);
    /// <summary>
    /// Anchors are fractions of the parent, and zero offsets make the edges match the anchors
    /// exactly.
    /// </summary>
    private static void Place(RectTransform rect, float x0, float y0, float x1, float y1)
    {
        rect.anchorMin = new(x0, y0);
        rect.anchorMax = new(x1, y1);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Creates a dark, nearly opaque panel stretched between the given anchors.
    /// </summary>
    private static RectTransform Box(string name, Transform parent, Vector2 min, Vector2 max)
    {
        var rect = Rect(name, parent);
        Place(rect, min.x, min.y, max.x, max.y);
        rect.gameObject.AddComponent<Image>().color = new(.035f, .045f, .065f, .96f);
        return rect;
    }

    /// <summary>
    /// Adds a thin strip across the top 4% only for items that have a void marker colour.
    /// </summary>
    private static void AddVoidMarker(Transform parent, ItemDef? item)
    {
        if (!ItemGroups.TryVoidMarkerColor(item, out var color)) return;

        var rect = Rect("Void tier color", parent);
        Place(rect, 0, .96f, 1, 1);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Labels take no raycasts, so clicks and hovers pass to the button or tile behind them.
    /// </summary>
    private TextMeshProUGUI Label(Transform parent, string text, float size)
    {
        var label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font!;
        label.styleSheet = styleSheet!;
        label.richText = true;
        label.fontSize = size;
        label.enableAutoSizing = false;
        label.text = text;
        label.color = Color.white;
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.TopLeft;
        return label;
    }

    /// <summary>
    /// Preset rows use PresetRowButton instead of a plain Button; the conditional expression needs
    /// it to be usable as a Button. The object and label are both named after the text.
    /// </summary>
    private RectTransform Button(Transform parent, string text, Action action, bool presetRow = false)
    {
        var rect = Rect(text, parent);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = NeutralActionColor;
        var button = presetRow ? rect.gameObject.AddComponent<PresetRowButton>() : rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() => action());
        var label = Label(rect, text, 17);
        Stretch(label.rectTransform);
        label.alignment = TextAlignmentOptions.Center;
        return rect;
    }

    /// <summary>
    /// Text and placeholder share a clipped viewport, and the placeholder shows gray while the
    /// field is empty.
    /// </summary>
    private TMP_InputField InputField(Transform parent)
    {
        var background = Rect("Preset name", parent);
        background.gameObject.AddComponent<Image>().color = new(.10f, .12f, .16f);
        var input = background.gameObject.AddComponent<TMP_InputField>();
        var viewport = Rect("Viewport", background);
        Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Label(viewport, "", 18);
        Stretch(text.rectTransform);
        var placeholder = Label(viewport, "Preset name", 18);
        Stretch(placeholder.rectTransform);
        placeholder.color = Color.gray;
        text.alignment = placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        input.textViewport = viewport;
        input.textComponent = text;
        input.placeholder = placeholder;
        return input;
    }

    /// <summary>
    /// Content is anchored across the top with a top pivot, so the fitter grows it downward. The
    /// viewport leaves 16 units on the right and bottom for the auto-hiding scrollbars, and
    /// scrolling is clamped.
    /// </summary>
    private ScrollRect Scroll(Transform parent, string name, float x0, float y0, float x1, float y1, out RectTransform content)
    {
        var rect = Box(name, parent, new(x0, y0), new(x1, y1));
        var scroll = rect.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 25;

        var viewport = Rect("Viewport", rect);
        Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        // RectMask2D clips drawing only. An explicit input image makes the
        // viewport post-clip hit-testing and wheel forwarding.
        viewport.gameObject.AddComponent<Image>().color = new(0, 0, 0, .01f);
        content = Rect("Content", viewport);
        content.anchorMin = new(0, 1);
        content.anchorMax = new(1, 1);
        content.pivot = new(.5f, 1);
        content.sizeDelta = Vector2.zero;
        viewport.offsetMin = new(0, 16);
        viewport.offsetMax = new(-16, 0);
        scroll.verticalScrollbar = Scrollbar(rect, false);
        scroll.horizontalScrollbar = Scrollbar(rect, true);
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        return scroll;
    }

    /// <summary>
    /// The horizontal bar runs along the bottom, 14 tall, 16 shorter and shifted 8 left to stop
    /// before the vertical bar. The vertical bar runs down the right side, 16 shorter and shifted 8
    /// up to clear that corner.
    /// </summary>
    private static Scrollbar Scrollbar(Transform parent, bool horizontal)
    {
        var bar = Rect(horizontal ? "Horizontal scrollbar" : "Vertical scrollbar", parent);
        if (horizontal)
        {
            bar.anchorMin = Vector2.zero;
            bar.anchorMax = new(1, 0);
            bar.pivot = new(.5f, 0);
            bar.sizeDelta = new(-16, 14);
            bar.anchoredPosition = new(-8, 0);
        }
        else
        {
            bar.anchorMin = new(1, 0);
            bar.anchorMax = Vector2.one;
            bar.pivot = new(1, .5f);
            bar.sizeDelta = new(14, -16);
            bar.anchoredPosition = new(0, 8);
        }
        bar.gameObject.AddComponent<Image>().color = new(.08f, .10f, .14f);

        var handle = Rect("Handle", bar);
        Stretch(handle);
        var image = handle.gameObject.AddComponent<Image>();
        image.color = new(.55f, .45f, .70f);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = image;
        scrollbar.direction = horizontal ? UnityEngine.UI.Scrollbar.Direction.LeftToRight : UnityEngine.UI.Scrollbar.Direction.BottomToTop;
        return scrollbar;
    }

    /// <summary>
    /// Sizes the content to its preferred size along one axis only.
    /// </summary>
    private static void Fit(RectTransform content, bool horizontal)
    {
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        if (horizontal) fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        else fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }
}
