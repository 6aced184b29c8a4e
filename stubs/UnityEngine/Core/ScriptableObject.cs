// Stand-in for Unity: ScriptableObject. Written from the game's calls and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>A new instance with its field initialisers run, then Awake and OnEnable as Unity sends them.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }
}
