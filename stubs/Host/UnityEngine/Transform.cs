// Stand-in for Unity's Transform: local pose, parent and children, world pose and point/direction conversion.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the local pose plus a parent link and child list, and composes world values up the
    /// parent chain on every read. SetParent with worldPositionStays rewrites the local values so
    /// the world pose stays put, with scale recovered by per-axis division.
    /// </summary>
    public class Transform : Component
    {
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        Transform p;
        internal readonly List<Transform> kids = new List<Transform>();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p == null ? lp : p.TransformPoint(lp); set => lp = p == null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p == null ? lr : p.rotation * lr; set => lr = (p == null ? value : Quaternion.Inverse(p.rotation) * value).normalized; }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => p == null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.p != null) t = t.p; return t; } }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.p) if (t == parent) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.kids) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == p) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                ls = p == null ? ws : Div(ws, p.lossyScale);
            }
            EngineLoop.Sync(gameObject);
        }
        internal void SetParentRaw(Transform parent)
        {
            p?.kids.RemoveAll(k => ReferenceEquals(k, this));
            p = parent;
            p?.kids.Add(this);
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public Vector3 TransformPoint(Vector3 v) { Vector3 l = lp + lr * Vector3.Scale(ls, v); return p == null ? l : p.TransformPoint(l); }
        public Vector3 InverseTransformPoint(Vector3 v) => Div(Quaternion.Inverse(lr) * ((p == null ? v : p.InverseTransformPoint(v)) - lp), ls);

        public void Rotate(Vector3 axis, float angle) => localRotation = lr * Quaternion.AngleAxis(angle, axis);
    }
}
