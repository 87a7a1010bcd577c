/*
 * A non-button preview icon that shows an item's sprite, describes the item on hover and forwards
 * scroll to the owner's preview. Refresh and hover do nothing while item is unset.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueueRemastered.Game {
internal sealed class QueuePreviewIcon : MonoBehaviour, IPointerEnterHandler, IScrollHandler {
    private ScoreboardQueueUI owner;
    private RoR2.ItemDef item;
    private Image image;
    internal void Initialize(ScoreboardQueueUI ui, RoR2.ItemDef definition, Image graphic) { owner = ui; item = definition; image = graphic; Refresh(); }
    internal void Refresh() { if (item) image.sprite = owner.Sprite(item); }
    public void OnPointerEnter(PointerEventData data) { if (item) owner.Describe(item); }
    public void OnScroll(PointerEventData data) { owner.ScrollPreview(data); data.Use(); }
}
}
