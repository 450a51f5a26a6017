using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NordaDex.BattleNetPlugin;
using NordaDex.BattleNetPlugin.Model;
using NordaDex.BattleNetPlugin.View;
using NordaDex.Common.Ioc;
using NordaDex.Core.GameLibrary;
using Xunit;

namespace NordaDex.Tests
{
    public class BattleNetTests : IDisposable
    {
        private static readonly string Client = Path.Combine(StandIns.State, "clients", "Battle.net");
        /// <summary>
        /// Unique per instance. It serves as the install location of the uninstall entries.
        /// </summary>
        private readonly string gameFolder = Path.Combine(Path.GetTempPath(), "wow-" + Guid.NewGuid().ToString("N"));
        private readonly SimpleContainer container;
        private readonly IGameLibrary library;

        public BattleNetTests()
        {
            // Without this, a sign-in from an earlier test would carry over. Tests expect to start
            // signed out, for example with CredentialsExpired.
            Containers.ClearStorage("BattleNetUser", "BattleNetCachedData");
            container = Containers.Plugins();
            container.Register<IBattleNetAccount, BattleNetAccount>();
            container.Register<IGameLibrary, BattleNetLibrary>("battle.net");
            library = container.GetInstance<IGameLibrary>("battle.net");
            // The connect window is opened through Ui.Post, the same way a test later closes it.
            library.Connecting += Ui.Post;
            // The launch and install actions run at once on the raising thread, so the client is
            // started before the call returns.
            library.GameLaunching += action => action();
            library.GameInstalling += action => action();
            Directory.CreateDirectory(gameFolder);
            // The entry's uid=wow is what makes wow count as installed.
            Uninstall.Add("World of Warcraft", gameFolder, @"C:\ProgramData\Battle.net\Agent\Blizzard Uninstaller.exe --lang=enUS --uid=wow --displayname=""World of Warcraft""");
        }

        public void Dispose()
        {
            Uninstall.Remove("World of Warcraft");
            Directory.Delete(gameFolder, true);
        }

        /// <summary>
        /// A missing log gives an empty array, so a baseline of 0.
        /// </summary>
        private static string[] Launches() => File.Exists(Path.Combine(Client, "launches.log")) ? File.ReadAllLines(Path.Combine(Client, "launches.log")) : new string[0];

        [Fact]
        public async Task Connect_signs_in_through_the_window_and_disconnect_keeps_installed_games()
        {
            var info = await library.GetInfoAsync();
            // Before any sign-in, the library is installed, not connected, and in the default
            // region US.
            Assert.Equal(("battle", true, false, "US"), (info.LibraryName, info.IsInstalled, info.IsConnected, info.Region));

            var requests = StandIns.Lines("services/requests.log").Count;
            // The region passed to connect replaces the default.
            await library.ConnectAsync(new System.Collections.Generic.Dictionary<string, object> { { "region", "EU" } });

            var code = (string)Newtonsoft.Json.Linq.JObject.Parse(StandIns.Lines("services/tokens.jsonl").Last(line => line.Contains("\"battle-code\"")))["token"];
            info = await library.GetInfoAsync();
            Assert.True(info.IsConnected);
            Assert.Equal("EU", info.Region);
            var stored = await container.GetInstance<Core.Storage.IDataProtectionStorage>().ReadAsync<BattleNetAccountInfo>("BattleNetUser");
            Assert.Equal((code, "EU"), (stored.AccessCode, stored.Region));
            // Connecting ends with a logout request to the account site. Only requests made after
            // the count are checked.
            Assert.True(StandIns.WaitFor(() => StandIns.Lines("services/requests.log").Skip(requests).Any(line => line.StartsWith("GET account.battle.net/api/logout"))));

            Assert.Equal(17, (await library.GetLatestGamesAsync()).GamesMetadata.Count());
            await library.DisconnectAsync();

            Assert.False(await library.IsConnectedAsync());
            // After disconnect, the cache keeps just the installed game, wow.
            Assert.Equal(new[] { "wow" }, (await library.GetCachedGamesAsync()).GamesMetadata.Select(g => g.Id));
        }

        [Fact]
        public async Task A_sign_in_page_without_a_code_stays_open_and_closing_it_fails_the_connect()
        {
            using (StandIns.EditData(data => data["battle"]["account"] = null))
            {
                var connect = library.ConnectAsync(new System.Collections.Generic.Dictionary<string, object>());
                var form = Ui.WaitForForm<LoginForm>();
                // After 1.5 seconds, the connect must still be pending while the window is open.
                await Task.Delay(1500);
                Assert.False(connect.IsCompleted);

                Ui.Post(form.Close);
                var error = await Assert.ThrowsAsync<GameLibraryException>(() => connect);
                // Closing the window fails the connect with LoginLibraryFailed and leaves the
                // library signed out.
                Assert.Equal(GameLibraryExceptionType.LoginLibraryFailed, error.Reason);
                Assert.False(await library.IsConnectedAsync());
            }
        }

        [Fact]
        public async Task Refreshed_games_follow_the_region_the_registry_and_the_sign_in()
        {
            var signedOut = await library.GetLatestGamesAsync();
            Assert.Equal(GameLibraryExceptionType.CredentialsExpired, signedOut.ErrorType);
            // Signed out, the refresh reports CredentialsExpired but still lists the installed
            // game.
            Assert.Equal(new[] { "wow" }, signedOut.GamesMetadata.Select(g => g.Id));

            // The code is read from the callback URL's code parameter. The region CN changes which
            // games are listed and their names.
            await container.GetInstance<IBattleNetAccount>().SetAccountInfoAsync("https://us.battlenet.net/callback/oauth2/code?code=abc", "CN");
            var games = (await library.GetLatestGamesAsync()).GamesMetadata.ToList();

            Assert.Equal(9, games.Count);
            // The CN list gives wow its name for that region.
            Assert.Equal("魔兽世界", games.Single(g => g.Id == "wow").Name);
            Assert.Equal(GameStatusType.Installed, games.Single(g => g.Id == "wow").Status);
            Assert.All(games.Where(g => g.Id != "wow"), g => Assert.Equal(GameStatusType.UnInstall, g.Status));
        }

        [Fact]
        public async Task Launch_and_install_start_the_trusted_client_and_keep_play_counts()
        {
            await container.GetInstance<IBattleNetAccount>().SetAccountInfoAsync("https://us.battlenet.net/callback/oauth2/code?code=abc", "US");
            await library.GetLatestGamesAsync();
            var launchesBefore = StandIns.Telemetry().Count;
            var clientLaunches = Launches().Length;

            var played = await library.LaunchGameAsync("wow");

            // The first launch sets PlayCount to 1 and records a last activity time.
            Assert.Equal(1, played.PlayCount);
            Assert.NotNull(played.LastActivity);
            // The client is asked for WoW, not the library id wow.
            Assert.True(StandIns.WaitFor(() => Launches().Skip(clientLaunches).Contains("Battle.net.exe --exec=launch WoW")));
            Assert.True(StandIns.WaitFor(() => StandIns.Telemetry().Skip(launchesBefore).Any(m => (string)m["events"][0]["e_data"]["GameIdInLibrary"] == "wow")));
            Assert.Equal(1, (await library.GetLatestGamesAsync()).GamesMetadata.Single(g => g.Id == "wow").PlayCount);

            // A known but uninstalled game and an unknown id fail for different reasons.
            Assert.Equal(GameLibraryExceptionType.PlayGameNotInstalled, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("s2"))).Reason);
            Assert.Equal(GameLibraryExceptionType.CannotFoundGame, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("nothing"))).Reason);

            var installing = await library.InstallGameAsync("s2");
            Assert.Equal(GameStatusType.Installing, installing.Status);
            await library.ShowGameInstallingStatusAsync("s2");
            // Installing and showing install status each start the client with the same line, so
            // it appears twice.
            Assert.True(StandIns.WaitFor(() => Launches().Skip(clientLaunches).Count(line => line == "Battle.net.exe --install --game=s2") == 2));
            Assert.Equal(GameStatusType.Installing, (await library.GetLatestGamesAsync()).GamesMetadata.Single(g => g.Id == "s2").Status);
            // An id carrying extra arguments is not a known game and is refused.
            Assert.Equal(GameLibraryExceptionType.GameNotFound, (await Assert.ThrowsAsync<GameLibraryException>(() => library.ShowGameInstallingStatusAsync("s2 --uninstall"))).Reason);

            // An unsigned client is refused.
            var client = Path.Combine(Client, "Battle.net.exe");
            File.Move(client, client + ".signed");
            File.Copy(Path.Combine(StandIns.RepositoryRoot, "stubs/clients/bin/Debug/StandInClient.exe"), client);
            try
            {
                Assert.Equal(GameLibraryExceptionType.FailToStart, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("wow"))).Reason);
            }
            finally
            {
                File.Delete(client);
                // Puts the signed client back even when the assertion fails.
                File.Move(client + ".signed", client);
            }
        }

        [Fact]
        public async Task Scan_reports_a_game_installed_or_removed_once()
        {
            await container.GetInstance<IBattleNetAccount>().SetAccountInfoAsync("https://us.battlenet.net/callback/oauth2/code?code=abc", "US");
            await library.GetLatestGamesAsync();
            var changes = new System.Collections.Generic.List<GameInfo[]>();
            // Each change event is copied at once, since the sequence passed may not stay the
            // same.
            library.GamesChanged += games => changes.Add(games.ToArray());

            Uninstall.Add("StarCraft II", gameFolder, @"C:\ProgramData\Battle.net\Agent\Blizzard Uninstaller.exe --uid=s2 --displayname=SC2");
            try
            {
                // Scanning twice with no change in between must report s2 only once.
                await library.ScanAsync();
                await library.ScanAsync();
            }
            finally
            {
                Uninstall.Remove("StarCraft II");
            }

            // This scan runs after the entry is removed and reports s2 as uninstalled, making two
            // changes in all.
            await library.ScanAsync();

            Assert.Equal(2, changes.Count);
            Assert.Equal(("s2", GameStatusType.Installed), (changes[0].Single().Id, changes[0].Single().Status.Value));
            Assert.Equal(("s2", GameStatusType.UnInstall), (changes[1].Single().Id, changes[1].Single().Status.Value));
        }
    }
}
