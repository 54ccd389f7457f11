// Stand-in for the Unity engine's Transform (UnityEngine): parent, local and world pose, scale and
// matrices, computed from the local values up the parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Transform. World pose and matrices are computed each time by walking up
    /// parent_, and parent changes keep the children lists in step.
    /// </summary>
    public class Transform : Component
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        Quaternion local = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value); }
        public Quaternion localRotation { get => local; set => local = value.normalized; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent_?.children.Remove(this);
            parent_ = newParent;
            newParent?.children.Add(this);
            // Keeps world position and rotation but not world scale, which Unity's SetParent also
            // preserves by adjusting localScale.
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public Quaternion rotation
        {
            get => parent_ == null ? local : parent_.rotation * local;
            set => local = (parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value).normalized;
        }
        public Vector3 position
        {
            get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition);
            set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix =>
            parent_ == null ? Matrix4x4.TRS(localPosition, local, localScale) : parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, local, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent_) if (t == other) return true;
            return false;
        }

        /// <summary>The first transform of that name at or below this one, depth first.</summary>
        internal Transform FindDeep(string childName)
        {
            if (name == childName) return this;
            foreach (Transform child in children) { Transform found = child.FindDeep(childName); if (found != null) return found; }
            return null;
        }
    }
}
