// Stand-in for Unity: UnityEngine.UI.CanvasScaler and GraphicRaycaster. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine.UI
{
    /// <summary>Gives the root canvas its scale factor; the canvas rect is then Screen size / factor.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0 }

        ScaleMode mode;
        Vector2 reference = new Vector2(800f, 600f);
        float match;
        public ScaleMode uiScaleMode { get => mode; set { mode = value; Changed(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Changed(); } }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get => match; set { match = value; Changed(); } }

        void Changed() { var c = GetComponent<Canvas>(); if (c != null) c.Refresh(); }

        /// <summary>ScaleWithScreenSize + MatchWidthOrHeight: 2^lerp(log2(w/refW), log2(h/refH), match).</summary>
        internal float Factor()
        {
            if (mode != ScaleMode.ScaleWithScreenSize || reference.x <= 0f || reference.y <= 0f) return 1f;
            float lw = Mathf.Log(Mathf.Max(1f, Screen.width) / reference.x, 2f);
            float lh = Mathf.Log(Mathf.Max(1f, Screen.height) / reference.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, match));
        }
    }

    /// <summary>Marks a canvas as taking pointer input (its enabled flag is honoured by the host's pointer).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }
}
