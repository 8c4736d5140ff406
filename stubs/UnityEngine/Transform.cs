// Stand-in for the engine (UnityEngine): Transform, the parent/child tree with local and world pose.
using System.Collections.Generic;

namespace UnityEngine
{
    // Position and rotation only: nothing here is scaled.
    public class Transform : Component
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localEulerAngles => m_localRotation.eulerAngles;

        public Vector3 position
        {
            get => (object)m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = (object)m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Quaternion.Normalize((object)m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                // Scale is always one here, whereas Unity's matrix includes each transform's
                // localScale.
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, Vector3.one);
                return (object)m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localPosition + m_localRotation * p;
            return (object)m_parent == null ? v : m_parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (object)m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return Quaternion.Inverse(m_localRotation) * (v - m_localPosition);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Transform parent => m_parent;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNull(p)) p = null;
            if ((object)p == (object)m_parent) return;
            for (Transform t = p; (object)t != null; t = t.m_parent)
            {
                if ((object)t == this)
                {
                    Debug.LogError($"Cannot make '{name}' a child of its own descendant '{p.name}'");
                    return;
                }
            }
            bool wasActive = m_gameObject.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
            }
            if (wasActive != m_gameObject.activeInHierarchy) Engine.ActivationChanged(m_gameObject);
        }

        // True for the transform itself and for any of its descendants.
        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; (object)t != null; t = t.m_parent)
                if ((object)t == parent) return true;
            return false;
        }
    }
}
