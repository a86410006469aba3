// Stand-in for the Unity engine (not the real engine): ScrollRect (normalized position <-> content.anchoredPosition), layout components as data.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub handles no drag or scroll-wheel events and never reads velocity, inertia,
    /// elasticity, movementType or scrollSensitivity, which drive Unity's ScrollRect movement.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        bool m_LayoutDirty;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set => SetScrollbar(ref m_HorizontalScrollbar, value, SetHorizontalNormalizedPosition);
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set => SetScrollbar(ref m_VerticalScrollbar, value, SetVerticalNormalizedPosition);
        }

        static void SetScrollbar(ref Scrollbar field, Scrollbar value, UnityAction<float> listener)
        {
            if (field != null) field.onValueChanged.RemoveListener(listener);
            field = value;
            if (field != null) field.onValueChanged.AddListener(listener);
        }

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        // The content's lower-left corner in the view's space, from its anchors, pivot and anchoredPosition.
        Vector2 ContentMin(Rect view)
        {
            // Unity takes the content bounds from the content's corners in view space, so scale
            // and rotation count there; this stub ignores them.
            Vector2 anchorRef = view.min + Vector2.Scale(new Vector2(
                content.anchorMin.x + (content.anchorMax.x - content.anchorMin.x) * content.pivot.x,
                content.anchorMin.y + (content.anchorMax.y - content.anchorMin.y) * content.pivot.y), view.size);
            return anchorRef + content.anchoredPosition - Vector2.Scale(content.pivot, content.rect.size);
        }

        static float At(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        float GetNormalizedPosition(int axis)
        {
            if (content == null) return 0f;
            Rect view = viewRect.rect;
            float contentMin = At(ContentMin(view), axis);
            float hidden = At(content.rect.size, axis) - At(view.size, axis);
            if (hidden <= 0f) return At(view.min, axis) > contentMin ? 1f : 0f;
            return (At(view.min, axis) - contentMin) / hidden;
        }

        public void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            Rect view = viewRect.rect;
            float hidden = At(content.rect.size, axis) - At(view.size, axis);
            float delta = At(view.min, axis) - value * hidden - At(ContentMin(view), axis);
            if (Mathf.Abs(delta) <= 0.01f) return;
            // Unity also zeroes the velocity on this axis and raises onValueChanged from
            // LateUpdate once the position has moved. This stub keeps the velocity and raises the
            // event at once for each axis, so setting normalizedPosition can raise it twice.
            content.anchoredPosition += axis == 0 ? new Vector2(delta, 0f) : new Vector2(0f, delta);
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        void UpdateScrollbars()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(GetNormalizedPosition(0));
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(GetNormalizedPosition(1));
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        public void StopMovement() => velocity = Vector2.zero;

        // Marks the scroll rect for a layout pass; LayoutComplete runs once that pass is done (this frame's LateUpdate).
        public void SetLayoutDirty() => m_LayoutDirty = true;
        public virtual void LayoutComplete() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_LayoutDirty = true;
        }

        protected virtual void LateUpdate()
        {
            if (!m_LayoutDirty) return;
            m_LayoutDirty = false;
            UpdateScrollbars();
            LayoutComplete();
        }
    }

    // Layout is not computed: these hold their settings. Rebuilding the layout only marks the scroll rects above for a pass.
    public static class LayoutRebuilder
    {
        /// <summary>
        /// This only marks the ScrollRects up the parent chain, while Unity queues a layout
        /// rebuild.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            for (Transform t = rect; t != null; t = t.parent)
            {
                ScrollRect s = t.GetComponent<ScrollRect>();
                if (s != null) s.SetLayoutDirty();
            }
        }

        /// <summary>
        /// This does nothing here, while Unity computes and applies the layout at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }
}
