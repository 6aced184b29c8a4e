// Stand-in for Unity: MonoBehaviour with coroutines. Written from the game's calls and Unity's documented behaviour.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield; the loop resumes it after Update each frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("routine is null");
            if (destroyed || !go.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.routines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in EngineLoop.routines.ToArray()) if (c.owner == this && c.root == routine) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in EngineLoop.routines.ToArray()) if (c.owner == this) c.Stop();
        }
    }
}
