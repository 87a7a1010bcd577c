// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and for
// TextMesh Pro (TMPro): graphics, buttons, scroll views, layout groups, text and input fields, and
// the pointer events that the host's pointer delivers to them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using TMPro;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var listener in listeners.ToArray()) listener(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        /// <summary>
        /// Empty in this stub, so using an event marks nothing; in Unity it sets the event's used
        /// flag.
        /// </summary>
        public void Use() { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; internal set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        private void OnEnable() => current = this;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            // Only the new object gets OnSelect here; Unity also sends a deselect event to the
            // previously selected object.
            currentSelectedGameObject = selected;
            if (!selected) return;
            var data = new BaseEventData();
            foreach (var handler in selected.GetComponentsInChildren<ISelectHandler>(true).Where(handler => ((Component)handler).gameObject == selected))
                handler.OnSelect(data);
        }
    }

    public abstract class BaseInputModule : MonoBehaviour
    {
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        private static readonly Material defaultMaterial = new Material { name = "Default UI", shader = new Shader { name = "UI/Default" } };
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// This is always the default material and has no setter, unlike Unity, where an assigned
        /// material is returned instead.
        /// </summary>
        public virtual Material material => defaultMaterial;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, ISelectHandler
    {
        private bool isInteractable = true;
        public bool interactable { get => isInteractable; set => isInteractable = value; }
        public Graphic targetGraphic { get; set; }

        /// <summary>Interactable while it and every CanvasGroup above it allow interaction.</summary>
        public bool IsInteractable()
        {
            if (!isInteractable) return false;
            // Every CanvasGroup up to the root counts here; Unity stops at a group that ignores
            // parent groups.
            for (var node = transform; node; node = node.parent)
                if (node.gameObject.GetComponent<CanvasGroup>() is { } group && !group.interactable) return false;
            return true;
        }

        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// Any pointer button selects here, while Unity selects only on a left press.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsInteractable()) Select(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnSubmit(BaseEventData eventData) { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        private float normalized = 1;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1;
        public MovementType movementType { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>1 shows the top of the content, 0 its bottom.</summary>
        public float verticalNormalizedPosition { get => normalized; set { normalized = Mathf.Clamp01(value); Layout.PlaceContent(this); } }
        internal float Range => content && viewport ? content.rect.height - viewport.rect.height : 0;
        /// <summary>
        /// Empty here, as the stub keeps no velocity; in Unity it zeroes the scroll velocity.
        /// </summary>
        public void StopMovement() { }

        /// <summary>The wheel moves the content by its sensitivity, only while it is taller than the viewport.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!vertical || Range <= 0) return;
            // The position is always clamped to 0..1 and horizontal scrolling is ignored, whatever
            // the movement type; Unity lets unrestricted and elastic views move past the ends.
            verticalNormalizedPosition += data.scrollDelta.y * scrollSensitivity / Range;
        }
    }

    public class GraphicRaycaster : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        internal IEnumerable<RectTransform> Children => transform.children.OfType<RectTransform>()
            .Where(child => child.gameObject.activeSelf && !(child.gameObject.GetComponent<LayoutElement>() is { ignoreLayout: true }));
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>
    /// Lays out every active rect from the roots down: layout groups place their children from
    /// the top left, fitters give their content its preferred height, and scroll views place
    /// their content by the normalized position.
    /// </summary>
    internal static class Layout
    {
        internal static void Run()
        {
            foreach (var root in Engine.Objects.Where(item => item && !item.transform.parent && item.activeSelf).ToArray())
                Visit(root.transform);
        }

        private static void Visit(Transform node)
        {
            if (node is RectTransform rect)
            {
                if (rect.gameObject.GetComponent<GridLayoutGroup>() is { } grid) PlaceGrid(rect, grid);
                if (rect.gameObject.GetComponent<VerticalLayoutGroup>() is { } stack) PlaceStack(rect, stack);
                // Only a vertical preferred-size fit is applied; a horizontal fit or a min-size
                // fit does nothing here, unlike Unity.
                if (rect.gameObject.GetComponent<ContentSizeFitter>() is { verticalFit: ContentSizeFitter.FitMode.PreferredSize })
                    rect.sizeDelta = new Vector2(rect.sizeDelta.x, PreferredHeight(rect));
            }
            foreach (var child in node.children.ToArray())
                if (child.gameObject.activeSelf) Visit(child);
            // The content is placed once its own size is laid out below.
            if (node.gameObject.GetComponent<ScrollRect>() is { } scroll) PlaceContent(scroll);
        }

        internal static void PlaceContent(ScrollRect scroll)
        {
            if (!scroll.content) return;
            var position = scroll.content.anchoredPosition;
            scroll.content.anchoredPosition = new Vector2(position.x, (1 - scroll.verticalNormalizedPosition) * Math.Max(0, scroll.Range));
        }

        private static void Put(RectTransform child, float x, float y, float width, float height)
        {
            child.anchorMin = child.anchorMax = new Vector2(0, 1);
            child.sizeDelta = new Vector2(width, height);
            child.anchoredPosition = new Vector2(x + width * child.pivot.x, -(y + height * (1 - child.pivot.y)));
        }

        private static void PlaceGrid(RectTransform rect, GridLayoutGroup grid)
        {
            var columns = Columns(rect, grid);
            var index = 0;
            foreach (var child in grid.Children)
            {
                Put(child, grid.padding.left + index % columns * (grid.cellSize.x + grid.spacing.x),
                    grid.padding.top + index / columns * (grid.cellSize.y + grid.spacing.y), grid.cellSize.x, grid.cellSize.y);
                index++;
            }
        }

        /// <summary>
        /// A fixed row count is treated like a flexible grid here, while Unity's grid honors it.
        /// </summary>
        private static int Columns(RectTransform rect, GridLayoutGroup grid) => grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount
            ? Math.Max(1, grid.constraintCount)
            : Math.Max(1, (int)((rect.rect.width - grid.padding.left - grid.padding.right + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x)));

        private static void PlaceStack(RectTransform rect, VerticalLayoutGroup stack)
        {
            // The force-expand flags are ignored and children keep their own heights, whereas
            // Unity can spread spare height over them.
            float y = stack.padding.top;
            foreach (var child in stack.Children)
            {
                var width = stack.childControlWidth ? rect.rect.width - stack.padding.left - stack.padding.right : child.rect.width;
                child.anchorMin = child.anchorMax = new Vector2(0, 1);
                child.sizeDelta = new Vector2(width, child.sizeDelta.y);
                var height = stack.childControlHeight ? PreferredHeight(child) : child.rect.height;
                Put(child, stack.padding.left, y, width, height);
                y += height + stack.spacing;
            }
        }

        internal static float PreferredHeight(RectTransform rect)
        {
            var gameObject = rect.gameObject;
            if (gameObject.GetComponent<LayoutElement>() is { preferredHeight: >= 0 } element) return element.preferredHeight;
            if (gameObject.GetComponent<GridLayoutGroup>() is { } grid)
            {
                var count = grid.Children.Count();
                var rows = (count + Columns(rect, grid) - 1) / Columns(rect, grid);
                return grid.padding.top + grid.padding.bottom + rows * grid.cellSize.y + Math.Max(0, rows - 1) * grid.spacing.y;
            }
            if (gameObject.GetComponent<VerticalLayoutGroup>() is { } stack)
            {
                var heights = stack.Children.Select(child => stack.childControlHeight ? PreferredHeight(child) : child.rect.height).ToArray();
                return stack.padding.top + stack.padding.bottom + heights.Sum() + Math.Max(0, heights.Length - 1) * stack.spacing;
            }
            return gameObject.GetComponent<TMP_Text>() is { } text ? text.preferredHeight : 0;
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_StyleSheet : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; internal set; }
        public static TMP_StyleSheet defaultStyleSheet { get; internal set; }
    }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>
        /// Each line is 1.25 font sizes high; with word wrapping a line holds as many characters
        /// of about half the font size as fit the width.
        /// </summary>
        public virtual float preferredHeight
        {
            get
            {
                var plain = richText ? Tags.Replace(text ?? "", "") : text ?? "";
                // This is a rough estimate from character counts; TextMesh Pro measures the font's
                // real glyphs, and auto sizing is not applied here.
                var perLine = enableWordWrapping && rectTransform.rect.width > 0 ? Math.Max(1, (int)(rectTransform.rect.width / (fontSize * .5f))) : int.MaxValue;
                var lines = plain.Split('\n').Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine));
                return lines * fontSize * 1.25f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        /// <summary>
        /// Empty in this stub; in TextMesh Pro it focuses the field for typing.
        /// </summary>
        public void ActivateInputField() { }
        public void DeactivateInputField(bool clearSelection = false) { }
    }
}
