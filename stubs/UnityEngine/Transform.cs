// Stand-in for Unity's engine, written from this project's calls: Transform hierarchy and RectTransform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent => _parent;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var go = _gameObject;
            bool was = go.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;

            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);

            // Only position and rotation are restored. Local scale stays unchanged, whereas Unity
            // also adjusts localScale to keep the world scale when worldPositionStays is true.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }

            bool now = go.activeInHierarchy;
            if (was != now) Engine.ActiveChanged(go, now);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(v.x / _localScale.x, v.y / _localScale.y, v.z / _localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) =>
            _localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        internal void CopyLocal(Transform from)
        {
            _localPosition = from._localPosition;
            _localRotation = from._localRotation;
            _localScale = from._localScale;
            if (this is RectTransform rt && from is RectTransform src)
            {
                rt.sizeDelta = src.sizeDelta;
                rt.anchoredPosition = src.anchoredPosition;
            }
        }

        internal RectTransform ReplaceWithRect()
        {
            var go = _gameObject;
            var rt = new RectTransform();
            rt.CopyLocal(this);
            rt._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = rt;
            rt._children = _children;
            foreach (var child in _children) child._parent = rt;
            rt._gameObject = go;
            go._components[go._components.IndexOf(this)] = rt;
            go._transform = rt;
            _destroyed = true;
            return rt;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// This stub treats sizeDelta as the full size, with the pivot in the middle. In Unity the
        /// rect also depends on anchors and pivot, and it matches this only when the anchors meet
        /// at one point and the pivot is centred.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * 0.5f, -sizeDelta.y * 0.5f, sizeDelta.x, sizeDelta.y);
    }
}
