/*
 * Every test plays a new launch of the game. A launch starts with the game's static state fresh,
 * as a new process would; tests get that by running in their own load context, which loads the
 * game, the engine stand-in, the host and these tests anew.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace MMO.Tests
{
    static class Fresh
    {
        sealed class Launch : AssemblyLoadContext
        {
            static readonly string Dir = Path.GetDirectoryName(typeof(Fresh).Assembly.Location);
            public Launch() : base(isCollectible: true) { }
            protected override Assembly Load(AssemblyName name)
            {
                string file = Path.Combine(Dir, name.Name + ".dll");
                bool ours = name.Name == "MMO" || name.Name == "UnityEngine" || name.Name == "MMO.Host" || name.Name == "MMO.Tests";
                return ours && File.Exists(file) ? LoadFromAssemblyPath(file) : null;
            }
        }

        /// <summary>True inside a launch; false in the test runner's own context.</summary>
        static bool InLaunch => AssemblyLoadContext.GetLoadContext(typeof(Fresh).Assembly) != AssemblyLoadContext.Default;

        /// <summary>
        /// Call first in a test: outside a launch it runs the calling test in a new launch and returns
        /// true (the caller then returns); inside one it returns false and the test goes on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Redirect()
        {
            if (InLaunch) return false;
            var m = new StackFrame(1).GetMethod();
            Call(m.DeclaringType, m.Name, null);
            return true;
        }

        /// <summary>Runs static method <paramref name="name"/> of <typeparamref name="T"/> in a new launch.</summary>
        public static void Call<T>(string name, params object[] args) => Call(typeof(T), name, args);

        static void Call(Type type, string name, object[] args)
        {
            var ctx = new Launch();
            try
            {
                var t = ctx.LoadFromAssemblyName(typeof(Fresh).Assembly.GetName()).GetType(type.FullName);
                var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                m.Invoke(m.IsStatic ? null : Activator.CreateInstance(t), args);
            }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally { ctx.Unload(); }
        }
    }
}
