// Stand-in for Unity: Transform (hierarchy and local/world maths). Written from the game's calls and Unity's documented behaviour.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform parentField;
        internal List<Transform> children = new();

        protected Transform() { }

        /// <summary>Local position and scale as stored; RectTransform derives them from its layout.</summary>
        internal virtual Vector3 LP { get => lp; set => lp = value; }
        internal virtual Vector3 LS { get => ls; set => ls = value; }

        public Vector3 localPosition { get => LP; set => LP = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => LS; set => LS = value; }

        public Vector3 position
        {
            get => parentField is null ? LP : parentField.TransformPoint(LP);
            set => LP = parentField is null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField is null ? lr : parentField.rotation * lr;
            set => lr = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentField is null ? LS : Vector3.Scale(parentField.lossyScale, LS);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(LP, lr, LS);
                return parentField is null ? m : parentField.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = LP + lr * Vector3.Scale(LS, p);
            return parentField is null ? v : parentField.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentField is not null) p = parentField.InverseTransformPoint(p);
            var s = LS;
            var v = Quaternion.Inverse(lr) * (p - LP);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) lr = lr * q; else rotation = q * rotation;
        }

        // ---- hierarchy ----------------------------------------------------------------------

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField is not null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.parentField) if (ReferenceEquals(t, p)) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentField) || destroyed || (p is not null && p.IsChildOf(this))) return;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentField?.children.Remove(this);
            parentField = p;
            if (p is not null) { p.children.Add(this); go.sceneHandle = p.root.go.sceneHandle; }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                LS = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
            }
            if (wasActive != go.activeInHierarchy) go.Propagate(!wasActive);
        }

        /// <summary>Finds a descendant by a name path such as "Frame/Title" (inactive ones too).</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (!c.destroyed && c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A transform with no parent always reports sibling index 0 in this stub, whereas Unity
        /// gives a root object its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentField is null ? 0 : parentField.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this stub does nothing, whereas Unity moves a root
            // object within the scene's root order; SetAsFirstSibling and SetAsLastSibling
            // therefore also do nothing for roots here.
            if (parentField is null) return;
            var l = parentField.children;
            l.Remove(this);
            l.Insert(System.Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Swaps this Transform for a RectTransform in place (a UI component was added).</summary>
        internal void ReplaceWithRect()
        {
            var rt = (RectTransform)go.CreateComponent(typeof(RectTransform));
            go.components.Remove(rt);
            go.components[0] = rt;
            rt.parentField = parentField;
            rt.lr = lr; rt.ls = ls; rt.LP = lp;
            if (parentField is not null) parentField.children[parentField.children.IndexOf(this)] = rt;
            rt.children = children;
            foreach (var c in children) c.parentField = rt;
            children = new List<Transform>();
            parentField = null;
            destroyed = true;
        }
    }
}
