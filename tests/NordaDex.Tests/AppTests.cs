using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NordaDex.Model;
using Xunit;

namespace NordaDex.Tests
{
    /// <summary>The program's jobs, run as a user runs them: messages on the page console.</summary>
    public class AppTests : IClassFixture<AppProcess>
    {
        private static readonly string Steam = Path.Combine(StandIns.State, "clients", "Steam");
        /// <summary>
        /// This is the one program process for every test here. Connected libraries, the metrics
        /// switch and added local games persist from one test to the next.
        /// </summary>
        private readonly AppProcess app;

        public AppTests(AppProcess app) => this.app = app;

        /// <summary>
        /// Blocks until the started program ends, with no time limit. Its exit code is not checked.
        /// </summary>
        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// A missing log gives an empty array, so Length is 0 as the baseline before the client has
        /// ever been started.
        /// </summary>
        private static string[] Log(string folder) => File.Exists(Path.Combine(folder, "launches.log")) ? File.ReadAllLines(Path.Combine(folder, "launches.log")) : new string[0];

        /// <summary>
        /// Writes a minimal manifest in Steam's KeyValues text form, holding only appid and name.
        /// For example, ("440", "Team Fortress 2") creates appmanifest_440.acf. The tests expect
        /// that game to show Status 2 once the file exists.
        /// </summary>
        private static void SteamManifest(string appId, string name) =>
            File.WriteAllText(Path.Combine(Steam, "steamapps", $"appmanifest_{appId}.acf"), $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n}}\n");

        [Fact]
        public void Start_answers_every_shell_method_writes_the_log_and_reports_the_launch()
        {
            // Only public instance methods ending in FromShellAsync count as shell methods.
            // SelectFile is left out because its answer waits on an Open dialog, which only the
            // SelectFile test drives.
            var methods = typeof(ShellMethodWrapper).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => m.Name).Where(n => n.EndsWith("FromShellAsync") && n != "SelectFileFromShellAsync").ToList();
            // Pins the number of shell methods, so adding or removing one fails here until this
            // count is changed.
            Assert.Equal(20, methods.Count);
            foreach (var method in methods)
            {
                // Each method is called by its shell name, for example
                // GetMachineInfoFromShellAsync becomes GetMachineInfo, with an empty object as its
                // parameter. Errors caused by the empty parameter are accepted.
                var answer = app.Call(method.Replace("FromShellAsync", ""), new { });
                // Only the "No shell method" error means the name went unanswered.
                Assert.False(!answer.Item1 && answer.Item2.StartsWith("No shell method"), method);
            }

            Assert.Equal(Tuple.Create(false, "No shell method named Nope"), app.Call("Nope"));

            // Takes the most recently written log file. "Launching NordaDex" appears in it because
            // AppProcess set the machine-wide log switch before the program started.
            var log = new DirectoryInfo(StandIns.LocalData("Evritra", "NordaDex", "Log")).GetFiles("log_*.log").OrderBy(f => f.LastWriteTime).Last();
            Assert.Contains("Launching NordaDex", File.ReadAllText(log.FullName));
            // Counts only telemetry sent after this fixture's process began.
            Assert.Contains(StandIns.Telemetry().Skip(app.TelemetryBefore), m => (string)m["events"][0]["e_name"] == "Launches");
        }

        [Fact]
        public void Machine_and_app_info_with_the_run_once_flag()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\NordaDex", true))
            {
                // With no key, the key is null and this is skipped. When the key exists, a missing
                // runonce value does not throw, because the second argument is false.
                key?.DeleteValue("runonce", false);
            }

            // Asks twice, so the answer must be the same on repeated calls.
            Assert.Equal(("US", "en"), (app.Result<MachineInfo>("GetMachineInfo").Region, app.Result<MachineInfo>("GetMachineInfo").Language));
            var info = app.Result<AppInfo>("GetAppInfo");
            Assert.Equal(("1.0.0.0", true, false), (info.AppVersion, info.IsFirstRun, info.IsRelaunchAfterUpdated));
            Assert.True(app.Result<bool>("SetRunOnce"));
            // After SetRunOnce, the same process reports the run as no longer first.
            Assert.False(app.Result<AppInfo>("GetAppInfo").IsFirstRun);
        }

        [Fact]
        public void Network_status_and_its_change_notice()
        {
            Assert.True(app.Result<bool>("IsNetworkConnected"));

            // Adding an address to the loopback device changes the machine's network setup, which
            // should raise the notice. This needs the rights to run ip addr.
            Run("ip", "addr add 192.0.2.77/32 dev lo");
            try
            {
                Assert.Equal("true", app.Notice("NetworkChanged", _ => true, 10));
            }
            finally
            {
                // Removes the address again even when the assertion fails, so later tests see the
                // usual network.
                Run("ip", "addr del 192.0.2.77/32 dev lo");
            }
        }

        [Fact]
        public void The_metrics_switch_governs_ui_metrics()
        {
            // Random markers let each event be found among all telemetry, including events from
            // earlier tests.
            var off = Guid.NewGuid().ToString();
            var on = Guid.NewGuid().ToString();

            Assert.True(app.Result<bool>("SetMetricsEnable", new { metricsEnable = false }));
            app.Call("CollectMetrics", new { type = "PageView", marker = off });
            Assert.True(app.Result<bool>("SetMetricsEnable", new { metricsEnable = true }));
            app.Call("CollectMetrics", new { type = "PageView", marker = on });

            Assert.True(StandIns.WaitFor(() => StandIns.EventsWith(on).Count == 1));
            var pageView = StandIns.EventsWith(on).Single();
            Assert.Equal("PageView", (string)pageView["e_name"]);
            // The page's type appears as e_name, not as a field in e_data.
            Assert.Null(pageView["e_data"]["type"]);
            Assert.Empty(StandIns.EventsWith(off));
            var optIns = StandIns.Telemetry().Skip(app.TelemetryBefore).Where(m => (string)m["events"][0]["e_name"] == "Opt-in").Select(m => (string)m["events"][0]["e_data"]["Value"]).ToList();
            // Earlier tests may have toggled the switch too, so only the last two Opt-in values
            // are compared.
            Assert.Equal(new[] { "off", "on" }, optIns.Skip(optIns.Count - 2));
        }

        [Fact]
        public void Libraries_connect_and_disconnect_through_the_manager()
        {
            // Sorted, because the order the program lists libraries in is not relied on.
            Assert.Equal(new[] { "battle", "epic", "steam", "xbox" }, app.Result<JArray>("GetLibraryInfos").Select(l => (string)l["LibraryName"]).OrderBy(n => n));

            Assert.True(app.Result<GameLibraryResponse>("Connect", new { name = "steam" }).Success);
            Assert.True((bool)app.Result<JArray>("GetLibraryInfos").Single(l => (string)l["LibraryName"] == "steam")["IsConnected"]);
            Assert.True(app.Result<GameLibraryResponse>("Disconnect", new { name = "steam" }).Success);
            Assert.False((bool)app.Result<JArray>("GetLibraryInfos").Single(l => (string)l["LibraryName"] == "steam")["IsConnected"]);
            // An unknown library name fails with LibraryFailed rather than an error from the
            // shell.
            Assert.Equal("LibraryFailed", app.Result<GameLibraryResponse>("Connect", new { name = "nope" }).FailureReason);
        }

        [Fact]
        public void A_store_librarys_games_launch_and_install()
        {
            SteamManifest("440", "Team Fortress 2");
            try
            {
                // The log baseline is taken before any launch, so only this test's client starts
                // are compared.
                var before = Log(Steam).Length;
                // Connect's answer is not checked; steam may already be connected from an earlier
                // test.
                app.Call("Connect", new { name = "steam" });
                var refreshed = app.Result<GameLibraryResponse<List<JObject>>>("RefreshGameList", new { name = "steam" });
                Assert.True(refreshed.Success);
                Assert.Equal(2, (int)refreshed.Data.Single(g => (string)g["Id"] == "440")["Status"]);
                var cached = app.Result<GameLibraryResponse<List<JObject>>>("GetGameList", new { name = "steam" }).Data;
                Assert.Equal(3, cached.Count);

                // Launch answers the game with PlayCount one higher than the cached list showed.
                Assert.Equal((int)cached.Single(g => (string)g["Id"] == "440")["PlayCount"] + 1, (int)app.Result<GameLibraryResponse<JObject>>("Launch", new { name = "steam", appId = "440" }).Data["PlayCount"]);
                Assert.Equal(1, (int)app.Result<GameLibraryResponse<JObject>>("Install", new { name = "steam", appId = "620" }).Data["Status"]);
                Assert.True(app.Result<GameLibraryResponse>("Installing", new { name = "steam", appId = "620" }).Success);
                Assert.True(StandIns.WaitFor(() => Log(Steam).Skip(before).OrderBy(l => l).SequenceEqual(new[] { "steam.exe steam://install/620", "steam.exe steam://install/620", "steam.exe steam://rungameid/440" })));
                Assert.Equal("LibraryFailed", app.Result<GameLibraryResponse>("GetGameList", new { name = "nope" }).FailureReason);
            }
            finally
            {
                // Removes the manifest so later tests do not find 440 installed.
                File.Delete(Path.Combine(Steam, "steamapps", "appmanifest_440.acf"));
            }
        }

        private string LocalProgram(string name)
        {
            var exe = Path.Combine(app.WorkingFolder, "games", name, name + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(StandIns.RepositoryRoot, "stubs/clients/bin/Debug/StandInClient.exe"), exe);
            return exe;
        }

        [Fact]
        public void Local_programs_are_listed_added_launched_ranked_and_removed()
        {
            // The random suffix keeps names unique across tests that share the one process and its
            // working folder.
            var name = "Tool" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var tool = LocalProgram(name);
            // The shortcut in the Programs folder is what GetLocalGameList finds. Its --play
            // argument should reach the program on every launch.
            ShellLink.Write(Path.Combine(app.WorkingFolder, "Programs", name + ".lnk"), tool, "--play");
            var other = LocalProgram("Other" + name);
            var devices = StandIns.Lines("services/devices.jsonl").Count;

            var listed = app.Result<GameLibraryResponse<List<JObject>>>("GetLocalGameList").Data.Single(g => (string)g["Name"] == name);
            var added = app.Result<GameLibraryResponse<JObject>>("AddLocalGame", new { appId = (string)listed["Id"] });
            // The second game has no shortcut and is added by its path instead.
            var byPath = app.Result<GameLibraryResponse<JObject>>("AddLocalGame", new { appPath = other });
            Assert.True(added.Success && byPath.Success);
            // Giving neither appId nor appPath is refused with BadRequest.
            Assert.Equal("BadRequest", app.Result<GameLibraryResponse>("AddLocalGame", new { }).FailureReason);
            var local = app.Result<GameLibraryResponse<List<JObject>>>("GetGameList", new { name = "local" }).Data.Select(g => (string)g["Id"]).ToList();
            Assert.Contains((string)listed["Id"], local);
            Assert.Contains((string)byPath.Data["Id"], local);

            app.Call("Launch", new { name = "local", appId = (string)listed["Id"] });
            // The first launch's answer is not checked. The second must report a PlayCount of 2.
            Assert.Equal(2, (int)app.Result<GameLibraryResponse<JObject>>("Launch", new { name = "local", appId = (string)listed["Id"] }).Data["PlayCount"]);
            // Each launch through the shortcut writes "<name>.exe --play" to the tool's own
            // launches.log.
            Assert.True(StandIns.WaitFor(() => Log(Path.GetDirectoryName(tool)).Count(l => l == name + ".exe --play") == 2));
            Assert.True(StandIns.WaitFor(() => StandIns.EventsWith(name).Count == 2));

            // The first ranking call registers the device (the service answers 401 before that).
            foreach (var isGlobal in new[] { true, false })
            {
                // A wait of up to 120 seconds leaves time for the device to be registered on the
                // first call.
                var ranking = app.Result<GameLibraryResponse<List<GameRankInfo>>>("GetGameRankList", new { isGlobal }, 120);
                Assert.True(ranking.Success);
                var rank = ranking.Data.Single(r => r.Name == name);
                Assert.Equal((2, "local"), (rank.LaunchesCount, rank.Libraries.Single().LibraryName));
                Assert.Equal(isGlobal ? "GLOBAL" : "NA", rank.Region);
            }

            // Exactly one new device across both calls shows that registration happens only once.
            Assert.Equal(devices + 1, StandIns.Lines("services/devices.jsonl").Count);

            Assert.True(app.Result<GameLibraryResponse>("RemoveGame", new { name = "local", appId = (string)byPath.Data["Id"] }).Success);
            Assert.DoesNotContain((string)byPath.Data["Id"], app.Result<GameLibraryResponse<List<JObject>>>("GetGameList", new { name = "local" }).Data.Select(g => (string)g["Id"]));
            // Removing a game is only supported for local games; steam answers
            // UnsupportedOperation.
            Assert.Equal("UnsupportedOperation", app.Result<GameLibraryResponse>("RemoveGame", new { name = "steam", appId = "440" }).FailureReason);
        }

        [Fact]
        public void The_mandatory_upgrade_starts_the_signed_installer_and_ends_the_program()
        {
            var installer = StandIns.LocalData("Evritra", "NordaDex", "Installer");
            var before = Log(installer).Length;
            // A second program instance, kept apart from the shared fixture, because this test
            // ends it.
            using (var upgrading = new AppProcess())
            {
                var info = upgrading.Result<NordaDex.UpgradeLibrary.UpgradeInfo>("GetAppUpgradeInfo");
                Assert.Equal((true, "99.1.0.0"), (info.Mandatory.HasUpgrade, info.Mandatory.Version));
                // Sent raw rather than through Call, since the program exits without answering. Id
                // 0 cannot collide with Call's ids, which start at 1.
                upgrading.Send(Newtonsoft.Json.JsonConvert.SerializeObject(new { id = 0, name = "AppUpgrade", param = new { mandatory = true } }));

                Assert.True(upgrading.Exited(20));
            }

            Assert.True(StandIns.WaitFor(() => Log(installer).Skip(before).Contains("NordaDexSetup.exe /silent")));
        }

        [Fact]
        public async Task Select_file_answers_the_chosen_file_or_cancel()
        {
            // Call blocks until the answer, so it runs on a pool thread while Dialog drives the
            // window.
            Task<Tuple<bool, string>> Select() => Task.Run(() => app.Call("SelectFile", null, 30));
            // xdotool waits for a window titled exactly "Open" and pauses one second before
            // sending keys.
            void Dialog(string keys) => Run("bash", $"-c \"xdotool search --sync --name '^Open$' >/dev/null && sleep 1 && xdotool {keys}\"");

            var chosen = Select();
            Dialog("type --delay 20 /etc/hostname && xdotool key Return");
            // The result JSON is read whatever the success flag; a cancel also comes back as a
            // result.
            var answer = Newtonsoft.Json.JsonConvert.DeserializeObject<GameLibraryResponse<string>>((await chosen).Item2);
            Assert.Equal((true, "/etc/hostname"), (answer.Success, answer.Data));

            var cancelled = Select();
            Dialog("key Escape");
            answer = Newtonsoft.Json.JsonConvert.DeserializeObject<GameLibraryResponse<string>>((await cancelled).Item2);
            Assert.Equal((false, "Cancel"), (answer.Success, answer.FailureReason));
        }

        [Fact]
        public void The_monitors_scan_reaches_the_page_as_GamesChanged()
        {
            SteamManifest("730", "Counter-Strike 2");
            try
            {
                // No call is made here. The notice has to come from the program's own scan
                // noticing the new manifest within 40 seconds.
                var notice = app.Notice("GamesChanged", games => JArray.Parse(games).Any(g => (string)g["Id"] == "730" && (int)g["Status"] == 2), 40);
                Assert.NotNull(notice);
            }
            finally
            {
                File.Delete(Path.Combine(Steam, "steamapps", "appmanifest_730.acf"));
            }
        }

        [Fact]
        public void A_new_window_request_opens_web_links_outside_and_ignores_others()
        {
            // These are raw console lines, not JSON calls.
            app.Send("window.open https://example.org/news");
            app.Send("window.open mailto:player@example.org");
            // A round trip on the same console before the log is read.
            app.Call("IsNetworkConnected");

            var log = new DirectoryInfo(StandIns.LocalData("Evritra", "NordaDex", "Log")).GetFiles("log_*.log").OrderBy(f => f.LastWriteTime).Last();
            Assert.True(StandIns.WaitFor(() => File.ReadAllText(log.FullName).Contains("Launching https://example.org/news")));
            // Checked without waiting, once the web link's line is already there.
            Assert.Contains("Ignoring new window request for mailto:player@example.org", File.ReadAllText(log.FullName));
        }
    }
}
