// Stand-in for Unity: coroutines and yield instructions. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>An operation a coroutine can wait on; the web request's operation derives from it and sets done.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public virtual bool isDone => done;
    }

    /// <summary>A running routine: a stack of nested enumerators and what it currently waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object wait;
        float until;
        int waitFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal void Stop() { done = true; stack.Clear(); wait = null; }

        bool Ready => Time.frameCount > waitFrame && wait switch
        {
            WaitForSeconds => Time.time >= until,
            WaitForSecondsRealtime => Time.unscaledTime >= until,
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        /// <summary>Advances the routine until it yields something not yet satisfied, or ends.</summary>
        internal void Step()
        {
            while (!done)
            {
                if (!Ready) return;
                wait = null;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); done = stack.Count == 0; continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y;
                waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) until = Time.time + w.seconds;
                else if (y is WaitForSecondsRealtime r) until = Time.unscaledTime + r.waitTime;
                return;
            }
        }
    }
}
