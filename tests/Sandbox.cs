using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Example;
using Xunit;

// One world at a time: the stand-ins print to the one console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoxInfo.Tests
{
    // Each test runs in a load context of its own, so the plug-in's and the stand-ins' statics
    // start fresh, as in a newly started game.
    internal static class Sandbox
    {
        /// <summary>
        /// True when it ran the calling test in a fresh context, and the caller then stops; inside
        /// that context false, and the test goes on. With ownFolder the plug-in's dll sits in a new
        /// folder, so the sounds and textures folders beside it are the test's own.
        /// </summary>
        internal static bool Ran(object test, bool ownFolder = false, [CallerMemberName] string name = null)
        {
            if (AssemblyLoadContext.GetLoadContext(typeof(Sandbox).Assembly) != AssemblyLoadContext.Default) return false;
            string dir = AppContext.BaseDirectory, plugin = null;
            if (ownFolder)
            {
                plugin = Directory.CreateTempSubdirectory("boxinfo").FullName;
                File.Copy(Path.Combine(dir, "BoxInfo.dll"), Path.Combine(plugin, "BoxInfo.dll"));
            }
            var context = new Context(dir, plugin);
            Type type = context.LoadFromAssemblyPath(typeof(Sandbox).Assembly.Location).GetType(test.GetType().FullName);
            try { type.GetMethod(name).Invoke(Activator.CreateInstance(type), null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally { if (plugin != null) Directory.Delete(plugin, true); }
            return true;
        }

        private class Context : AssemblyLoadContext
        {
            private readonly string dir, plugin;
            public Context(string dir, string plugin) { this.dir = dir; this.plugin = plugin; }

            protected override Assembly Load(AssemblyName name)
            {
                // The test framework stays shared, so its asserts reach the runner.
                if (name.Name.StartsWith("xunit")) return null;
                if (plugin != null && name.Name == "BoxInfo") return LoadFromAssemblyPath(Path.Combine(plugin, "BoxInfo.dll"));
                string path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }

    // The example's world with the plug-in loaded, and what it prints.
    internal class Session
    {
        internal World World { get; private set; }
        private readonly StringWriter log = new StringWriter();

        internal Session() => Capture(() => World = new World());

        internal string Log => log.ToString();

        // Runs the actions, one a line, and gives back what they printed.
        internal string Do(string script)
        {
            int from = log.GetStringBuilder().Length;
            Capture(() => World.Run(new StringReader(script)));
            return Log.Substring(from);
        }

        private void Capture(Action act)
        {
            TextWriter was = Console.Out;
            Console.SetOut(log);
            try { act(); }
            finally { Console.SetOut(was); }
        }
    }
}
