// Stand-in for the Unity engine's Transform and RectTransform: a parent/child hierarchy with local
// position, rotation and scale, and the world-space views the game's scripts read and write.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;
        [System.NonSerialized] internal Transform parentValue;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => parentValue == null ? m_LocalPosition : parentValue.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? m_LocalRotation : parentValue.rotation * m_LocalRotation;
            set => m_LocalRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? m_LocalScale : Vector3.Scale(parentValue.lossyScale, m_LocalScale);
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasLive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
            if (gameObject.activeInHierarchy != wasLive) Host.EngineLoop.OnLiveChanged(gameObject, !wasLive);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// A root transform gives 0 here; in Unity it gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here; Unity reorders it among the scene's root
            // objects.
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Mathf.Clamp(index, 0, parentValue.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) m_LocalRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_SizeDelta;
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Built from sizeDelta and pivot alone, with no anchors. In Unity this matches rect only
        /// when the anchors coincide, because stretched anchors add part of the parent's size.
        /// </summary>
        public Rect rect => new Rect(-m_SizeDelta.x * m_Pivot.x, -m_SizeDelta.y * m_Pivot.y, m_SizeDelta.x, m_SizeDelta.y);

        // Where this widget lies on the screen: its position (screen space, as UI objects are laid out)
        // and its size; a zero size covers nothing.
        internal Rect ScreenRect
        {
            get
            {
                Vector3 p = position;
                Rect r = rect;
                return new Rect(p.x + r.x, p.y + r.y, r.width, r.height);
            }
        }
    }
}
