// Stand-in for UnityEngine's Transform and RectTransform (Unity can't be had here): a parent/child tree with
// local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => new List<Transform>(Children).GetEnumerator();
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (_parent != null) _parent.Children.Remove(this);
            else if (gameObject != null) Frame.Roots.Remove(gameObject);
            _parent = p;
            if (p != null) p.Children.Add(this);
            else if (gameObject != null && !gameObject.Destroyed) Frame.Roots.Add(gameObject);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (p != null && gameObject != null && gameObject.activeInHierarchy) Frame.AwakeTree(gameObject);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                var d = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                var s = _parent.lossyScale;
                localPosition = new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found here. Unity's Find also takes a
        /// slash-separated path such as a/b.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in Children) if (c.name == n) return c;
            return null;
        }

        internal virtual void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        /// <summary>
        /// These are plain, independent fields here. In Unity, anchoredPosition, sizeDelta,
        /// offsetMin and offsetMax are views of the same layout, so setting one changes the others.
        /// </summary>
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
                anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; offsetMin = r.offsetMin; offsetMax = r.offsetMax;
            }
        }
    }
}
