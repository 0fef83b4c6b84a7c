// Stand-in for the Unity engine (UnityEngine): the Transform hierarchy with real world/local math, for running the mod outside the game.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Position, rotation and scale relative to the parent. World values are worked out through the
    /// parent chain each time they are read, so they are always current.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        internal Transform parentRaw;
        readonly List<Transform> children = new List<Transform>();

        internal List<Transform> ChildList => children;

        // ---- local ----

        public Vector3 localPosition { get => localPos; set => localPos = value; }

        public Quaternion localRotation { get => localRot; set => localRot = Quaternion.Normalize(value); }

        public Vector3 localScale { get => localScl; set => localScl = value; }

        /// <summary>
        /// Getter only in this stub; Unity's Transform.localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles => localRot.eulerAngles;

        // ---- world ----

        public Vector3 position
        {
            get => parentRaw != null ? parentRaw.TransformPoint(localPos) : localPos;
            set => localPos = parentRaw != null ? parentRaw.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentRaw != null ? parentRaw.rotation * localRot : localRot;
            set => localRotation = parentRaw != null ? Quaternion.Inverse(parentRaw.rotation) * value : value;
        }

        /// <summary>
        /// Read-only here, unlike Unity's Transform.eulerAngles, which also has a setter.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => parentRaw != null ? Vector3.Scale(parentRaw.lossyScale, localScl) : localScl;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentRaw != null ? parentRaw.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPos + localRot * Vector3.Scale(localScl, p);
            return parentRaw != null ? parentRaw.TransformPoint(inParent) : inParent;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentRaw != null ? parentRaw.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }

        static float Div(float a, float b) => b != 0f ? a / b : 0f;

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // ---- motion ----

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = localRot * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => parentRaw;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRaw != null) t = t.parentRaw;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRaw) return;
            for (Transform a = p; a != null; a = a.parentRaw)
                if (a == this) return; // would make a loop
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            DetachFromParent();
            if (p != null && !p.destroyed)
            {
                parentRaw = p;
                p.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = parentRaw != null ? parentRaw.lossyScale : Vector3.one;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }

        internal void DetachFromParent()
        {
            if (parentRaw != null) parentRaw.children.Remove(this);
            parentRaw = null;
        }

        internal void MarkDead() => base.OnDestroyed();

        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (Transform t = this; t != null; t = t.parentRaw)
                if (t == p) return true;
            return false;
        }

        /// <summary>Finds a descendant by name or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        /// <summary>Enumerates the direct children (over a copy, so children may be moved while enumerating).</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
