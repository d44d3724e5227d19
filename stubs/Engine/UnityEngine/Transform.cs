// Stand-in for Unity's Transform and RectTransform (UnityEngine): a real parent/child hierarchy with world and local maths
// (world = parent.localToWorldMatrix * TRS(local)).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentNode;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        protected Transform() { }

        public Transform parent { get { return parentNode; } }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentNode != null) t = t.parentNode;
                return t;
            }
        }

        public int childCount { get { return Children.Count; } }
        /// <summary>
        /// An index outside the children throws ArgumentOutOfRangeException from the list in this
        /// stub, unlike Unity, which throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return Children[index]; }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null; // a destroyed parent counts as none
            if (ReferenceEquals(p, parentNode)) return;
            for (Transform a = p; a != null; a = a.parentNode)
            {
                if (a == this)
                {
                    Debug.LogError("Cannot make '" + name + "' a child of its own descendant '" + p.name + "'.");
                    return;
                }
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            bool was = go.activeInHierarchy;
            Detach();
            parentNode = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was != go.activeInHierarchy) go.Propagate(!was);
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        internal void Detach()
        {
            if (parentNode != null) parentNode.Children.Remove(this);
            parentNode = null;
        }

        // Takes the place of `old` in the hierarchy (a RectTransform replacing a plain Transform).
        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            parentNode = old.parentNode;
            if (parentNode != null) parentNode.Children[parentNode.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (Transform c in Children) c.parentNode = this;
            old.Children.Clear();
            old.parentNode = null;
        }

        // Root objects keep no sibling order here, so moving one is a no-op.
        public void SetSiblingIndex(int index)
        {
            if (parentNode == null) return;
            List<Transform> list = parentNode.Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentNode) if (t == p) return true;
            return false;
        }

        // Finds a descendant by a path of child names such as "a/b"; inactive children count.
        public Transform Find(string n)
        {
            // A null name fails here with a NullReferenceException from Split, unlike Unity, which
            // throws an ArgumentNullException.
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value.normalized; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        public Vector3 position
        {
            get { return parentNode == null ? _localPosition : parentNode.localToWorldMatrix.MultiplyPoint3x4(_localPosition); }
            set { _localPosition = parentNode == null ? value : parentNode.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentNode == null ? _localRotation : parentNode.rotation * _localRotation; }
            set { _localRotation = (parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value).normalized; }
        }

        // The world scale along the object's own axes: the diagonal of inverse(rotation) * the world matrix.
        public Vector3 lossyScale
        {
            get
            {
                if (parentNode == null) return _localScale;
                Matrix4x4 m = localToWorldMatrix;
                Quaternion inv = Quaternion.Inverse(rotation);
                return new Vector3((inv * m.MultiplyVector(Vector3.right)).x, (inv * m.MultiplyVector(Vector3.up)).y,
                    (inv * m.MultiplyVector(Vector3.forward)).z);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return parentNode == null ? local : parentNode.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }

    // UI layout state; the anchored position is the local x/y (anchors meeting at the parent's pivot).
    public class RectTransform : Transform
    {
        protected RectTransform() { }

        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
    }
}
