// Stand-in for Unity: TextMeshPro TMP_FontAsset, TMP_Settings, ShaderUtilities and the text enums. Written from the game's calls and Unity's documented behaviour.
using UnityEngine;

namespace TMPro
{
    /// <summary>A font; only its material is used.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        /// <summary>No TMP settings asset exists here, so there is no default font.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }

    /// <summary>Property ids of the TMP distance-field shader.</summary>
    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_WeightBold = Shader.PropertyToID("_WeightBold");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
    }

    /// <summary>Horizontal flag (low byte) | vertical flag (high byte), as in TMP.</summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, TopRight = 260 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1 }
}
