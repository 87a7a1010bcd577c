/*
 * An item icon button used both for queued entries (Entry set) and for catalogue items (Entry
 * null). Clicks and submit go to the owner's Click, and submit acts as a left click. Hover,
 * selection and scroll show the item's description. A drag that started on a queued entry
 * suppresses the click that follows.
 */
using CommandQueueRemastered.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueueRemastered.Game {
internal sealed class QueueItemButton : Button, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
	private ScoreboardQueueUI owner;
	private Image iconImage;
	private TextMeshProUGUI count;
	private bool wasDragged;
	internal RoR2.ItemDef Item { get; private set; }
	internal QueueEntry Entry { get; private set; }

	internal void Initialize(ScoreboardQueueUI ui, RoR2.ItemDef item, QueueEntry entry, Image icon, TextMeshProUGUI text) {
		owner = ui; Item = item; Entry = entry; iconImage = icon; count = text; Refresh();
	}
	internal void Refresh() {
		iconImage.sprite = owner.Sprite(Item);
		// A queued entry shows its own count; a catalogue item shows the owner's count for that
		// item.
		count.text = "×" + (Entry?.Count ?? owner.Count(Item));
		// Grey marks a catalogue item the owner counts as zero.
		count.color = Entry == null && owner.Count(Item) == 0 ? Color.gray : Color.white;
	}
	public override void OnPointerEnter(PointerEventData data) {
		base.OnPointerEnter(data);
		owner.Describe(Item);
	}
	public override void OnPointerDown(PointerEventData data) { wasDragged = false; base.OnPointerDown(data); }
	public override void OnPointerClick(PointerEventData data) {
		if (!wasDragged) owner.Click(this, data.button);
		wasDragged = false;
	}
	public override void OnSubmit(BaseEventData data) {
		owner.Click(this, PointerEventData.InputButton.Left);
		data.Use();
	}
	/// <summary>
	/// The description is skipped until both owner and Item are set and test true.
	/// </summary>
	public override void OnSelect(BaseEventData data) { base.OnSelect(data); if (owner && Item) owner.Describe(Item); }
	/// <summary>
	/// Only queued entries can be dragged, and only with the left button; catalogue buttons and
	/// other buttons never set wasDragged, so their click still fires.
	/// </summary>
	public void OnBeginDrag(PointerEventData data) { if (Entry != null && data.button == PointerEventData.InputButton.Left) { wasDragged = true; owner.BeginDrag(this, data); } }
	public void OnDrag(PointerEventData data) { owner.UpdateDrag(data.position); }
	public void OnEndDrag(PointerEventData data) { owner.EndDrag(data); }
	/// <summary>
	/// The flag tells the owner whether the scroll came from a queued entry or from the catalogue.
	/// </summary>
	public void OnScroll(PointerEventData data) { owner.Describe(Item); owner.ScrollDescription(data, Entry != null); data.Use(); }
}
}
