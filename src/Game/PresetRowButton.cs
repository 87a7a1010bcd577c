/*
 * A preset list row that forwards drag and scroll events to its ScoreboardQueueUI owner.
 * Initialize must set the owner and id first. A left-button drag sets wasDragged so the click that
 * ends it is ignored.
 */
using CommandQueueRemastered.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueueRemastered.Game {
internal sealed class PresetRowButton : Button, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
    private ScoreboardQueueUI owner;
    private bool wasDragged;
    internal string PresetId { get; private set; }

    internal void Initialize(ScoreboardQueueUI ui, string id) { owner = ui; PresetId = id; }
    public override void OnPointerDown(PointerEventData data) { wasDragged = false; base.OnPointerDown(data); }
    /// <summary>
    /// The flag is cleared after each click so the next plain click works.
    /// </summary>
    public override void OnPointerClick(PointerEventData data) { if (!wasDragged) base.OnPointerClick(data); wasDragged = false; }
    public void OnBeginDrag(PointerEventData data) {
        if (data.button != PointerEventData.InputButton.Left) return;
        wasDragged = true;
        owner.BeginPresetDrag(this, data);
    }
    public void OnDrag(PointerEventData data) { owner.UpdatePresetDrag(data.position); }
    public void OnEndDrag(PointerEventData data) { owner.EndPresetDrag(data); }
    /// <summary>
    /// Use marks the scroll event as consumed after the owner scrolls the list.
    /// </summary>
    public void OnScroll(PointerEventData data) { owner.ScrollPresets(data); data.Use(); }
}
}
