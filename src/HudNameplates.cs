/*
 * Enemy nameplates over the world. Only its frame so far: it takes the calls HUD makes and shows
 * nothing yet; its content is still to be written.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Nameplates over enemies near the player, and the boss plate at the top.</summary>
    public class HudNameplates
    {
        public HudNameplates(HUD hud, RectTransform worldRoot, RectTransform hudSafe, WorldToCanvasFn project) { }

        /// <summary>Distance from the safe-area top to the bottom of the top-centre plate; 0 with none.</summary>
        public float TopCentreBottom => 0f;

        public void Clear() { }
        public void Update(float dt, PlayerController p) { }
        public void SetAvoid(Rect? rect) { }
        public void SetBannerScreenRect(Rect? rect) { }
        public void NotePlayerHit(EnemyController enemy) { }
    }
}
