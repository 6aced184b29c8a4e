/*
 * Keeps an arrow object lined up between the drawing hand and the bow hand each frame after
 * animation. It hides the arrow once its short life runs out, or at once when no hand is assigned.
 */
using UnityEngine;

namespace MMO
{
    public class NockedArrow : MonoBehaviour
    {
        public Transform hand;
        public Transform bowHand;
        public Transform body;
        public float life = 0.4f;

        const float Length = 0.75f;

        void LateUpdate()
        {
            if (hand == null)
            {
                // Bağlı değilse nesneyi gizle
                gameObject.SetActive(false);
                return;
            }
            Place(transform, hand, bowHand, body);
            life -= Time.deltaTime;
            if (life <= 0f) gameObject.SetActive(false);
        }

        public static void Place(Transform arrow, Transform hand, Transform bowHand, Transform body)
        {
            if (arrow == null || hand == null) return;
            Vector3 dir = Vector3.forward;
            if (bowHand != null)
            {
                Vector3 d = bowHand.position - hand.position;
                // Hands closer than 0.2 units give an unreliable direction, so the body's forward
                // is used instead, or world forward if there is no body.
                if (d.sqrMagnitude > 0.04f) dir = d.normalized;
                else if (body != null) dir = body.forward;
            }
            else if (body != null)
            {
                dir = body.forward;
            }
            arrow.position = hand.position + dir * (Length * 0.5f);
            // Turns the object's local down axis to point along the chosen direction.
            arrow.rotation = Quaternion.FromToRotation(Vector3.down, dir);
        }

        public static void Place(Transform arrow, Transform hand, Transform body)
        {
            Place(arrow, hand, null, body);
        }
    }
}
