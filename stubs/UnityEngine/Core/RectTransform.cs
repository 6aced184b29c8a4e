// Stand-in for Unity: RectTransform (rect from anchors, offsets, pivot and the parent rect). Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    /// <summary>
    /// Derives rect size from the canvas root size when Canvas.RootSizeOf gives one, otherwise from
    /// the parent rect scaled by the anchor span plus sizeDelta; the pivot offsets the rect, and
    /// local position is anchoredPosition from the anchored pivot point.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        RectTransform() { }

        public Rect rect
        {
            get
            {
                var root = Canvas.RootSizeOf(this);
                Vector2 size = root.HasValue ? root.Value
                    : parentField is RectTransform p ? Vector2.Scale(Size(p.rect), anchorMax - anchorMin) + sizeDelta : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the anchors put the pivot before anchoredPosition, in the parent's local space.</summary>
        Vector2 AnchorRef
        {
            get
            {
                if (!(parentField is RectTransform p)) return Vector2.zero;
                var pr = p.rect;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(pr.x, pr.y) + Vector2.Scale(Size(pr), a);
            }
        }

        static Vector2 Size(Rect r) => new(r.width, r.height);

        internal override Vector3 LP
        {
            get { var v = AnchorRef + anchoredPosition; return new Vector3(v.x, v.y, lp.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorRef; lp.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
