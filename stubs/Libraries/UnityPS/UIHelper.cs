// Replacement for the outside library UnityPS (written from its callers): UI navigation and scroll helpers, and a button that reports its selection state.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityPS
{
    public static class UIHelper
    {
        public static void SetExplicitNavigation(Selectable target, Selectable up = null, Selectable down = null, Selectable left = null, Selectable right = null)
        {
            Navigation nav = target.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = up;
            nav.selectOnDown = down;
            nav.selectOnLeft = left;
            nav.selectOnRight = right;
            target.navigation = nav;
        }

        public static void ScrollItemIntoView(ScrollRect scrollRect, RectTransform item)
            => scrollRect.normalizedPosition = TargetPosition(scrollRect, item, scrollRect.normalizedPosition, Vector2.zero, 0f, Vector2.zero);

        public static void ScrollItemIntoViewNew(ScrollRect scrollRect, RectTransform item, Vector2 startNormPos, Vector2 offset, float margin, Vector2 padding)
            => scrollRect.normalizedPosition = TargetPosition(scrollRect, item, startNormPos, offset, margin, padding);

        // Moves from startNormPos towards the position that shows the item, over duration seconds from startTime.
        public static void LerpItemIntoViewNew(ScrollRect scrollRect, RectTransform item, Vector2 startNormPos, float startTime, Vector2 offset, float margin, float duration, Vector2 padding)
        {
            Vector2 target = TargetPosition(scrollRect, item, startNormPos, offset, margin, padding);
            float t = duration > 0f ? Mathf.Clamp01((Time.time - startTime) / duration) : 1f;
            scrollRect.normalizedPosition = new Vector2(startNormPos.x + (target.x - startNormPos.x) * t, startNormPos.y + (target.y - startNormPos.y) * t);
        }

        // The normalized scroll position nearest to startNormPos at which the item (moved by offset, widened by
        // margin on each side) lies inside the viewport less padding on each side; centred if it cannot fit.
        static Vector2 TargetPosition(ScrollRect scrollRect, RectTransform item, Vector2 startNormPos, Vector2 offset, float margin, Vector2 padding)
        {
            RectTransform content = scrollRect.content;
            RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
            if (content == null || viewport == null || item == null) return startNormPos;

            // The item's origin in the content's local space.
            Vector3 pos = Vector3.zero;
            for (Transform t = item; t != null && t != content; t = t.parent) pos += t.localPosition;

            Rect c = content.rect, v = viewport.rect, r = item.rect;
            float x = Axis(startNormPos.x, c.xMin, c.width, v.width, pos.x + r.xMin + offset.x - margin, pos.x + r.xMax + offset.x + margin, padding.x);
            float y = Axis(startNormPos.y, c.yMin, c.height, v.height, pos.y + r.yMin + offset.y - margin, pos.y + r.yMax + offset.y + margin, padding.y);
            return new Vector2(x, y);
        }

        // Along one axis the viewport shows [contentMin + n * scrollable, ... + viewSize].
        static float Axis(float start, float contentMin, float contentSize, float viewSize, float itemMin, float itemMax, float padding)
        {
            float scrollable = contentSize - viewSize;
            if (scrollable <= 0f) return start;
            float lo = itemMax + padding - viewSize, hi = itemMin - padding;
            float viewMin = lo > hi ? (itemMin + itemMax - viewSize) * 0.5f : Mathf.Clamp(contentMin + start * scrollable, lo, hi);
            return Mathf.Clamp01((viewMin - contentMin) / scrollable);
        }
    }

    // A Button that reports each change of its visual selection state.
    public class ButtonSelectionState : Button
    {
        public enum ButtonSelectionStateEnum { Normal, Highlighted, Pressed, Selected, Disabled }

        public UnityEvent<ButtonSelectionStateEnum> ButtonSelectionStateChanged = new UnityEvent<ButtonSelectionStateEnum>();

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            ButtonSelectionStateChanged.Invoke((ButtonSelectionStateEnum)Enum.Parse(typeof(ButtonSelectionStateEnum), state.ToString()));
        }
    }
}
