// Stand-in for the Unity engine (not the real engine): Transform (hierarchy and pose) and RectTransform (anchored UI rects).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// Unlike Unity, this stub sends no OnTransformParentChanged or OnTransformChildrenChanged
        /// messages when the parent changes.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == (object)m_Parent) return;
            for (Transform p = parent; p != null; p = p.m_Parent)
                if (p == (object)this) { Debug.LogError("SetParent: cannot parent a transform under itself"); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = m_GameObject.activeInHierarchy;
            SceneManagement.SceneData scene = root.m_GameObject.m_Scene;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (parent == null) m_GameObject.m_Scene = scene;
            if (worldPositionStays)
            {
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                rotation = rot;
                position = pos;
            }
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) PlayerLoop.ActivationChanged(m_GameObject, nowActive);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>
        /// Here a root always reports index 0 and ignores SetSiblingIndex, whereas in Unity root
        /// objects keep an order among the scene's roots that these methods read and change.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == (object)parent) return true;
            return false;
        }

        // Finds a child by name or "a/b/c" path (inactive children included).
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.m_GameObject.m_Name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        // ---- pose ----
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation, whereas Unity derives
        /// lossyScale from the world matrix, so the results differ under rotated, non-uniformly
        /// scaled parents.
        /// </summary>
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            p = m_LocalRotation * Vector3.Scale(m_LocalScale, p) + localPosition;
            return m_Parent != null ? m_Parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_LocalRotation) * (p - localPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void Rotate(Vector3 axis, float angle) => m_LocalRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(Vector3 eulers) => m_LocalRotation = m_LocalRotation * Quaternion.Euler(eulers);
        public void Translate(Vector3 translation) => position = position + TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));

        // AddComponent<RectTransform>: replaces this Transform by a RectTransform in place.
        internal RectTransform SwapToRect()
        {
            var rt = new RectTransform { m_GameObject = m_GameObject, m_Parent = m_Parent, m_Children = m_Children };
            rt.m_LocalRotation = m_LocalRotation;
            rt.m_LocalScale = m_LocalScale;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = rt;
            foreach (Transform c in m_Children) c.m_Parent = rt;
            m_GameObject.m_Components[0] = rt;
            rt.localPosition = m_LocalPosition;
            m_Children = new List<Transform>();
            m_Parent = null;
            m_Destroyed = true;
            return rt;
        }

        internal virtual void CopyPoseTo(Transform t)
        {
            t.m_LocalPosition = m_LocalPosition;
            t.m_LocalRotation = m_LocalRotation;
            t.m_LocalScale = m_LocalScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// These setters only store the value, whereas Unity also refreshes the layout and calls
        /// OnRectTransformDimensionsChange on components when the rect changes.
        /// </summary>
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; }
        }

        // The parent's rect; a root (or a child of a plain Transform) sits in the screen rect.
        Rect ParentRect() => m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        Vector2 Size()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        public Rect rect
        {
            get { Vector2 s = Size(); return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y); }
        }

        // The point anchoredPosition is measured from, in the parent's local space.
        Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                               pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 r = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
            m_LocalPosition.z = value.z;
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect();
            if (axis == Axis.Horizontal) m_SizeDelta.x = size - pr.width * (m_AnchorMax.x - m_AnchorMin.x);
            else m_SizeDelta.y = size - pr.height * (m_AnchorMax.y - m_AnchorMin.y);
        }

        /// <summary>
        /// A null array or one shorter than four throws here, whereas Unity logs an error and
        /// returns.
        /// </summary>
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        internal override void CopyPoseTo(Transform t)
        {
            base.CopyPoseTo(t);
            if (t is RectTransform r)
            {
                r.m_AnchorMin = m_AnchorMin; r.m_AnchorMax = m_AnchorMax; r.m_AnchoredPosition = m_AnchoredPosition;
                r.m_SizeDelta = m_SizeDelta; r.m_Pivot = m_Pivot;
            }
        }
    }
}
