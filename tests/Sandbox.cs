using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Example;
using Xunit.Sdk;

namespace BoxInfo.Tests
{
    // Each test's body runs in a process of its own, so the plug-in's and the stand-ins' statics
    // start fresh as in a newly started game, and the plug-in's search of the loaded assemblies
    // for LobbyCommands finds just one.
    internal static class Sandbox
    {
        /// <summary>
        /// Runs the body, a lambda of the test assembly, in a new process started on this
        /// assembly. With ownFolder that process runs from a copy of the output folder, so the
        /// sounds and textures folders beside the plug-in's dll are the test's own.
        /// </summary>
        internal static void Run(Action body, bool ownFolder = false)
        {
            string dir = AppContext.BaseDirectory;
            if (ownFolder)
            {
                string copy = Directory.CreateTempSubdirectory("boxinfo").FullName;
                foreach (string f in Directory.GetFiles(dir)) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
                dir = copy;
            }
            var start = new ProcessStartInfo(Environment.ProcessPath.EndsWith("dotnet") ? Environment.ProcessPath : "dotnet")
            {
                ArgumentList = { Path.Combine(dir, "BoxInfo.Tests.dll"), body.Method.MetadataToken.ToString() },
                RedirectStandardOutput = true,
            };
            using Process child = Process.Start(start);
            string said = child.StandardOutput.ReadToEnd();
            child.WaitForExit();
            if (ownFolder) Directory.Delete(dir, true);
            if (child.ExitCode != 0) throw new XunitException(said);
        }

        // The start of that process: the body named by its token, run on a new instance.
        private static int Main(string[] args)
        {
            MethodBase body = typeof(Sandbox).Module.ResolveMethod(int.Parse(args[0]));
            try { body.Invoke(body.IsStatic ? null : Activator.CreateInstance(body.DeclaringType, true), null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); return 1; }
            return 0;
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
