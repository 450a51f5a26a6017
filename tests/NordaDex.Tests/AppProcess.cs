using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using NordaDex.Common.Registry;

namespace NordaDex.Tests
{
    /// <summary>
    /// The program started as a user starts it, in its own process: its standard input and output
    /// are the page console, where the tests send the page's messages and read the shell's calls.
    /// It runs in a working folder of its own, whose Programs folder holds the local shortcuts.
    /// </summary>
    public sealed class AppProcess : IDisposable
    {
        private const string Root = @"SOFTWARE\Evritra\NordaDex\";
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        private int nextId;

        public AppProcess()
        {
            WorkingFolder = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(WorkingFolder, "Programs"));

            // The program reads these at start: the log switch (machine-wide, so it is put back once
            // the program answers) and the metrics opt-in (in the tests' own home).
            var registry = new Registry32();
            registry.Write(RegistryHive.LocalMachine, Root, "log", true);
            registry.Write(RegistryHive.LocalMachine, Root, "logseverity", 0);
            registry.Write(RegistryHive.CurrentUser, Root, "metrics", true);
            TelemetryBefore = StandIns.Telemetry().Count;
            process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(StandIns.RepositoryRoot, "NordaDex/bin/Debug/NordaDex.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = WorkingFolder
            });
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    if (e.Data != null)
                    {
                        lines.Add(e.Data);
                    }

                    System.Threading.Monitor.PulseAll(lines);
                }
            };
            process.BeginOutputReadLine();
            Call("GetMachineInfo", null, 60);
            registry.Delete(RegistryHive.LocalMachine, Root, "log");
            registry.Delete(RegistryHive.LocalMachine, Root, "logseverity");
        }

        public string WorkingFolder { get; }

        public int TelemetryBefore { get; }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Calls a shell method as the page does: (true, result JSON) or (false, error message).</summary>
        public Tuple<bool, string> Call(string name, object param = null, int seconds = 20)
        {
            var id = System.Threading.Interlocked.Increment(ref nextId).ToString();
            Send(JsonConvert.SerializeObject(new { id = int.Parse(id), name, param }));
            var answer = WaitForLine(l => l.StartsWith($"onShellResult({id}, ") || l.StartsWith($"onShellError({id}, "), seconds)
                ?? throw new TimeoutException($"No answer to {name}");
            return Tuple.Create(answer.StartsWith("onShellResult"), Arguments(answer));
        }

        public T Result<T>(string name, object param = null, int seconds = 20)
        {
            var answer = Call(name, param, seconds);
            return answer.Item1 ? JsonConvert.DeserializeObject<T>(answer.Item2) : throw new InvalidOperationException($"{name}: {answer.Item2}");
        }

        /// <summary>The first notice of that name that satisfies the condition, or null after the wait.</summary>
        public string Notice(string name, Func<string, bool> condition, int seconds)
        {
            var line = WaitForLine(l => l.StartsWith($"onShellNotify({name}, ") && condition(Arguments(l)), seconds);
            return line == null ? null : Arguments(line);
        }

        /// <summary>Whether the program ends by itself within the wait.</summary>
        public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);

        /// <summary>The page's end: the window closes and the program ends.</summary>
        public bool Close()
        {
            process.StandardInput.Close();
            return process.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!process.HasExited && !Close())
            {
                process.Kill();
            }

            Directory.Delete(WorkingFolder, true);
        }

        private static string Arguments(string line) => line.Substring(line.IndexOf(", ") + 2).TrimEnd(')');

        private string WaitForLine(Func<string, bool> match, int seconds)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                string line;
                while ((line = lines.FirstOrDefault(match)) == null && DateTime.Now < deadline && !process.HasExited)
                {
                    System.Threading.Monitor.Wait(lines, 200);
                }

                return line;
            }
        }
    }
}
