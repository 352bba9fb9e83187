// Stand-in for Unity's Transform and RectTransform: a parent/child tree with names, and rectangles worked out
// from anchors, pivot and size against the parent (a 1920x1080 screen at the root). Rotation is kept but not
// applied to points.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        internal IEnumerable<Transform> Children => m_children;
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        /// <summary>
        /// Turns the forward axis by the local rotation only; Unity's forward uses the world
        /// rotation, which includes every parent's rotation.
        /// </summary>
        public Vector3 forward => localRotation * new Vector3(0, 0, 1);

        /// <summary>
        /// Empty here, so the transform keeps its rotation; Unity's LookAt turns the transform to
        /// face the given world point.
        /// </summary>
        public void LookAt(Vector3 worldPosition) { }

        public Vector3 TransformPoint(Vector3 p)
        {
            // Offsets by local position and scale alone, without the rotation that Unity also
            // applies; each parent then maps the result the same way up to the root.
            Vector3 local = localPosition + Vector3.Scale(localScale, p);
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            Vector3 d = p - localPosition;
            return new Vector3(Div(d.x, localScale.x), Div(d.y, localScale.y), Div(d.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept, so the world position moves
        /// with the new parent; in Unity, true keeps the world position by changing the local one.
        /// The parent setter passes true and behaves the same way.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            DetachFromParent();
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        internal void DetachFromParent()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        internal virtual void CopyLayout(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }

        internal void TakeOver(Transform old)
        {
            CopyLayout(old);
            Transform parent = old.m_parent;
            old.DetachFromParent();
            SetParent(parent, false);
            foreach (Transform child in old.m_children.ToList()) child.SetParent(this, false);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float m_z;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(-960f, -540f, 1920f, 1080f);

        private (Vector2 min, Vector2 max) AnchorCorners()
        {
            Rect r = ParentRect;
            var min = new Vector2(r.x + r.width * anchorMin.x, r.y + r.height * anchorMin.y);
            var max = new Vector2(r.x + r.width * anchorMax.x, r.y + r.height * anchorMax.y);
            return (min, max);
        }

        public Rect rect
        {
            get
            {
                var (min, max) = AnchorCorners();
                float w = max.x - min.x + sizeDelta.x, h = max.y - min.y + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var (min, max) = AnchorCorners();
                return new Vector3(min.x + (max.x - min.x) * pivot.x + anchoredPosition.x,
                    min.y + (max.y - min.y) * pivot.y + anchoredPosition.y, m_z);
            }
            set
            {
                Vector3 now = localPosition;
                anchoredPosition = new Vector2(anchoredPosition.x + value.x - now.x, anchoredPosition.y + value.y - now.y);
                m_z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta = sizeDelta - d;
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * (1f - pivot.x), anchoredPosition.y + d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta = sizeDelta + d;
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * pivot.x, anchoredPosition.y + d.y * pivot.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.y, 0));
        }

        internal override void CopyLayout(Transform source)
        {
            base.CopyLayout(source);
            if (source is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
                sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; m_z = r.m_z;
            }
        }
    }
}
