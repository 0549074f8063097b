// Stand-in for the Unity engine (UnityEngine: Transform, RectTransform, RectTransformUtility).
// Hierarchy with parents, sibling order and Find; RectTransform computes its rect from anchors, sizeDelta and the
// parent's rect; a root RectTransform holding a Canvas has the screen size divided by the canvas scale factor.
// Positions ignore rotation and scale (nothing is drawn).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public virtual Vector3 position
        {
            get => parentValue != null ? parentValue.position + localPosition : localPosition;
            set => localPosition = parentValue != null ? value - parentValue.position : value;
        }

        public Transform parent { get => parentValue; set => SetParent(value); }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            for (Transform t = p; t != null; t = t.parentValue)
                if (t == this) throw new InvalidOperationException("A transform can't be its own ancestor.");
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 world = position;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            // A RectTransform keeps its anchoredPosition here even when worldPositionStays is
            // true, unlike Unity, which adjusts it so the rect stays where it was on screen.
            if (worldPositionStays && !(this is RectTransform)) position = world;
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Engine.Propagate(gameObject, nowActive);
        }

        /// <summary>
        /// A root transform always gives 0 in this stub, where Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : 0;
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // Root transforms are left unmoved in this stub, unlike Unity, which reorders them
            // among the scene's root objects.
            if (parentValue == null) return;
            List<Transform> list = parentValue.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        /// <summary>Child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal void TakeOver(Transform old)
        {
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentValue = this;
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>The rectangle in its own space: size from anchors and sizeDelta, origin at -pivot * size.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public override Vector3 position
        {
            get { Rect r = ScreenRect(); return new Vector3(r.x + pivot.x * r.width, r.y + pivot.y * r.height, 0f); }
            set
            {
                Vector3 d = value - position;
                float s = CanvasScale();
                anchoredPosition += new Vector2(d.x / s, d.y / s);
            }
        }

        private Vector2 Size()
        {
            if (!(parent is RectTransform p))
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas != null)
                {
                    float s = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                    return new Vector2(Screen.width / s, Screen.height / s);
                }
                return sizeDelta;
            }
            Vector2 ps = p.Size();
            return new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
        }

        /// <summary>Scale from canvas units to screen pixels: the root canvas's scale factor.</summary>
        internal float CanvasScale()
        {
            RectTransform top = this;
            while (top.parent is RectTransform p) top = p;
            Canvas canvas = top.GetComponent<Canvas>();
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        /// <summary>The rectangle in screen pixels (origin bottom left), as an overlay canvas places it.</summary>
        internal Rect ScreenRect()
        {
            float s = CanvasScale();
            Vector2 size = Size() * s;
            if (!(parent is RectTransform p)) return new Rect(0f, 0f, size.x, size.y);
            Rect pr = p.ScreenRect();
            Vector2 anchorRefMin = new Vector2(pr.x + pr.width * anchorMin.x, pr.y + pr.height * anchorMin.y);
            Vector2 anchorRefMax = new Vector2(pr.x + pr.width * anchorMax.x, pr.y + pr.height * anchorMax.y);
            Vector2 pivotPos = anchorRefMin + Vector2.Scale(anchorRefMax - anchorRefMin, pivot) + anchoredPosition * s;
            return new Rect(pivotPos.x - pivot.x * size.x, pivotPos.y - pivot.y * size.y, size.x, size.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rect's local space (origin at its pivot); true when the point is inside.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Rect r = rect.ScreenRect();
            float s = rect.CanvasScale();
            Vector2 pivotPos = new Vector2(r.x + rect.pivot.x * r.width, r.y + rect.pivot.y * r.height);
            localPoint = (screenPoint - pivotPos) / s;
            return true;
        }
    }
}
