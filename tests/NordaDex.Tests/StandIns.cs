/*
 * Locates the services' state folder and the repository root once, when the class loads, and reads
 * or changes files there for the tests. Telemetry and EventsWith parse the JSON-lines log on every
 * call, so they see the file as it is at that moment. EditData rewrites data.json and returns an
 * object whose disposal writes back the earlier text. Services runs setup.sh and blocks until it
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace NordaDex.Tests
{
    /// <summary>
    /// What the tests read and change of the stand-ins that stubs/setup.sh runs: the services'
    /// data file and logs, the client stand-ins' launch logs, starting and stopping the services.
    /// </summary>
    internal static class StandIns
    {
        public static readonly string State = Environment.GetEnvironmentVariable("NORDADEX_STATE") ?? "/var/lib/nordadex-stubs";

        public static readonly string RepositoryRoot = FindRoot();

        /// <summary>
        /// Walks up from the folder of the test assembly to the first one that holds NordaDex.slnx.
        /// </summary>
        private static string FindRoot()
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(typeof(StandIns).Assembly.Location));
            while (!File.Exists(Path.Combine(directory.FullName, "NordaDex.slnx")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }

        /// <summary>
        /// Joins the parts under the local application data folder; with no parts it returns that
        /// folder itself.
        /// </summary>
        public static string LocalData(params string[] parts) =>
            Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Concat(parts).ToArray());

        /// <summary>
        /// Each line of the log is one JSON message; a missing log yields an empty list through
        /// Lines.
        /// </summary>
        public static List<JObject> Telemetry() => Lines("services/telemetry.jsonl").Select(JObject.Parse).ToList();

        /// <summary>The telemetry events whose data holds the given value.</summary>
        public static List<JObject> EventsWith(string value) =>
            Telemetry().SelectMany(m => m["events"].Select(e => (JObject)e)).Where(e => e["e_data"].Values().Any(v => (string)v == value)).ToList();

        /// <summary>
        /// Paths are relative to the state folder, and a missing file gives an empty list instead
        /// of throwing.
        /// </summary>
        public static List<string> Lines(string relativePath)
        {
            var path = Path.Combine(State, relativePath);
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        /// <summary>Changes the services' data file until the result is disposed.</summary>
        public static IDisposable EditData(Action<JObject> edit)
        {
            var path = Path.Combine(State, "data.json");
            // The untouched text is kept so the restore writes back exactly what was there, not a
            // reformatted copy.
            var original = File.ReadAllText(path);
            var data = JObject.Parse(original);
            edit(data);
            File.WriteAllText(path, data.ToString());
            return new Restore(() => File.WriteAllText(path, original));
        }

        public static void Services(string command)
        {
            // The script path is quoted so a repository path with spaces stays one argument.
            using (var process = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(RepositoryRoot, "stubs/setup.sh")}\" {command}") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, sleeping 100 ms after each miss, then once more. The result
            // is the condition's state after the last sleep, or true as soon as it holds.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        /// <summary>
        /// Runs the given action each time it is disposed.
        /// </summary>
        private class Restore : IDisposable
        {
            private readonly Action action;

            public Restore(Action action) => this.action = action;

            public void Dispose() => action();
        }
    }
}
