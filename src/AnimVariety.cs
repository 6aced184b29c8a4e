/*
 * Gives animated characters idle variety. At start it randomizes the animator speed, the starting
 * phase of the current state and an IdleVariant value from the pool. If the controller has that
 * parameter and the pool holds at least two values, Update picks a new value after each random
 * hold and damps the parameter toward it over blendTime.
 */
using UnityEngine;

namespace MMO
{
    /// <summary>Boşta/hareket varyasyonu: açılışta havuzdan bir <b>IdleVariant</b> değeri seçilir,
    /// ardından belirli aralıklarla başka bir değere yumuşakça geçilir. Animator hızı ve başlangıç
    /// fazı da rastgele verilir; parametre yoksa ya da havuzda tek değer varsa bileşen kapanır.</summary>
    [RequireComponent(typeof(Animator))]
    public class AnimVariety : MonoBehaviour
    {
        private static readonly int VariantHash = Animator.StringToHash("IdleVariant");

        public float[] pool = { 1f };
        /// <summary>
        /// x and y are the minimum and maximum seconds between switches; speedRange likewise bounds
        /// the animator speed.
        /// </summary>
        public Vector2 holdSeconds = new Vector2(6f, 14f);
        public Vector2 speedRange = new Vector2(0.92f, 1.08f);
        public float blendTime = 0.45f;

        private Animator anim;
        private bool hasParam;
        private float target, nextSwitch;

        private void Start()
        {
            anim = GetComponent<Animator>();
            if (anim == null || anim.runtimeAnimatorController == null) { enabled = false; return; }
            // The parameter is looked up by hash first, because setting a missing parameter would
            // only log warnings.
            foreach (var p in anim.parameters) if (p.nameHash == VariantHash) { hasParam = true; break; }
            anim.speed = Random.Range(speedRange.x, speedRange.y);
            if (pool != null && pool.Length > 0) target = pool[Random.Range(0, pool.Length)];
            if (hasParam) anim.SetFloat(VariantHash, target);
            // Mevcut state'i rastgele bir fazdan başlat (klonlar senkron oynamasın)
            var st = anim.GetCurrentAnimatorStateInfo(0);
            anim.Play(st.fullPathHash, 0, Random.value);
            nextSwitch = Time.time + Random.Range(holdSeconds.x, holdSeconds.y);
            // Parametre yoksa ya da tek varyant varsa Update gereksiz
            bool pooled = pool != null && pool.Length >= 2;
            // Speed and phase still apply once; only the switching done in Update stops.
            if (!hasParam || !pooled) enabled = false;
        }

        private void Update()
        {
            if (Time.time >= nextSwitch)
            {
                nextSwitch = Time.time + Random.Range(holdSeconds.x, holdSeconds.y);
                float v = pool[Random.Range(0, pool.Length)];
                // A repeated pick moves to the entry after the first matching one, wrapping to
                // index 0, so the value usually changes.
                if (Mathf.Approximately(v, target) && pool.Length > 1)
                    v = pool[(System.Array.IndexOf(pool, v) + 1) % pool.Length];
                target = v;
            }
            // Runs every frame: the damped SetFloat moves the parameter toward target gradually,
            // so it can't be set just once per switch.
            anim.SetFloat(VariantHash, target, blendTime, Time.deltaTime);
        }
    }
}
