/*
 * The hit counter and callout rail above the skill cluster. Only its frame so far: it takes the
 * calls HUD makes and shows nothing yet; its content is still to be written.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Combo hit counter and the callout rail.</summary>
    public class HudComboBadge
    {
        public HudComboBadge(RectTransform hudSafe) { }

        public void Punch() { }
        public void Callout(string text, Color color) { }
        public void ClearCallouts() { }
        public void Layout(float safeHeight, float minBottomY) { }
        public void Update(float dt, PlayerController p) { }
    }
}
