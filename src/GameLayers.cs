/*
 * Names the physics layers and gives their indices and raycast masks. The indices and masks are
 * looked up on every access, so a layer missing from the project settings yields -1 or an empty
 * mask instead of an error.
 */
using UnityEngine;

namespace MMO
{
    public static class GameLayers
    {
        public const string Player = "Player";
        public const string Enemy = "Enemy";
        public const string Ground = "Ground";
        public const string Loot = "Loot";
        public const string Obstacle = "Obstacle";

        public static int PlayerLayer => LayerMask.NameToLayer(Player);
        public static int EnemyLayer => LayerMask.NameToLayer(Enemy);
        public static int GroundLayer => LayerMask.NameToLayer(Ground);
        public static int LootLayer => LayerMask.NameToLayer(Loot);
        public static int ObstacleLayer => LayerMask.NameToLayer(Obstacle);

        public static int EnemyMask => LayerMask.GetMask(Enemy);
        public static int PlayerMask => LayerMask.GetMask(Player);
        /// <summary>
        /// Ground queries also hit obstacles and anything on Default.
        /// </summary>
        public static int GroundMask => LayerMask.GetMask(Ground, Obstacle, "Default");

        /// <summary>
        /// Recurses depth first through every descendant, including inactive ones, giving the whole
        /// hierarchy one layer.
        /// </summary>
        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }
    }
}
