/*
 * Tests the Steam library plugin against a client folder inside the services' state folder and a
 * second, temporary library folder. xUnit builds a new instance per test, so each test gets a
 * fresh container with the SteamUser and SteamCachedData entries cleared and the plugin registered
 * under steam. Its GameLaunching and GameInstalling handlers run the action at once, and
 * Connecting goes to Ui.Post. The constructor writes app manifests into both folders plus a
 * libraryfolders.vdf listing them, and Dispose deletes those files, so every test starts with only
 * apps 440 and 999 installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NordaDex.Common.Ioc;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Storage;
using NordaDex.SteamPlugin;
using NordaDex.SteamPlugin.Model;
using Xunit;

namespace NordaDex.Tests
{
    public class SteamTests : IDisposable
    {
        /// <summary>
        /// The client folder under the state folder, whose launches.log records the commands sent
        /// to the client.
        /// </summary>
        private static readonly string Client = Path.Combine(StandIns.State, "clients", "Steam");
        /// <summary>
        /// A second library folder in temp, unique to each test instance.
        /// </summary>
        private readonly string library2 = Path.Combine(Path.GetTempPath(), "SteamLibrary-" + Guid.NewGuid().ToString("N"));
        private readonly SimpleContainer container;
        private readonly IGameLibrary library;

        public SteamTests()
        {
            Containers.ClearStorage("SteamUser", "SteamCachedData");
            container = Containers.Plugins();
            container.Register<ISteamAccount, SteamAccount>();
            container.Register<IGameLibrary, SteamLibrary>("steam");
            library = container.GetInstance<IGameLibrary>("steam");
            library.Connecting += Ui.Post;
            // Launch and install handlers run the given action straight away on the calling
            // thread.
            library.GameLaunching += action => action();
            library.GameInstalling += action => action();

            Manifest(Client, "440", "Team Fortress 2");
            Manifest(library2, "999", "Local Only Game");
            // The vdf lists the client folder as library 0 and the temp folder as library 1, so
            // installed games are found in both.
            File.WriteAllText(Path.Combine(Client, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Client}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library2}\"\n\t}}\n}}\n");
        }

        public void Dispose()
        {
            // Only files are deleted, so the steamapps folder stays; the temporary library is
            // removed whole.
            foreach (var file in Directory.GetFiles(Path.Combine(Client, "steamapps")))
            {
                File.Delete(file);
            }

            Directory.Delete(library2, true);
        }

        private static void Manifest(string folder, string appId, string name)
        {
            Directory.CreateDirectory(Path.Combine(folder, "steamapps"));
            File.WriteAllText(Path.Combine(folder, "steamapps", $"appmanifest_{appId}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n");
        }

        /// <summary>
        /// A client that has not been launched has no log, which counts as no launches.
        /// </summary>
        private static string[] Launches() => File.Exists(Path.Combine(Client, "launches.log")) ? File.ReadAllLines(Path.Combine(Client, "launches.log")) : new string[0];

        [Fact]
        public async Task Connect_stores_the_steam_id_and_disconnect_deletes_it()
        {
            // Before connecting, the library reports itself installed but not connected.
            var info = await library.GetInfoAsync();
            Assert.Equal(("steam", true, false), (info.LibraryName, info.IsInstalled, info.IsConnected));

            // Connecting with no parameters stores the steam id under SteamUser; disconnecting
            // removes it, so the later read gives null.
            await library.ConnectAsync(new Dictionary<string, object>());

            Assert.True(await library.IsConnectedAsync());
            Assert.Equal("76561198000000001", await container.GetInstance<IDataProtectionStorage>().ReadAsync<string>("SteamUser"));

            await library.DisconnectAsync();
            Assert.False(await library.IsConnectedAsync());
            Assert.Null(await container.GetInstance<IDataProtectionStorage>().ReadAsync<string>("SteamUser"));
        }

        [Fact]
        public async Task Refreshed_games_join_owned_and_installed_games_and_report_account_errors()
        {
            // Without account info the refresh reports NotAuthenticated but still returns the two
            // games installed from the manifests.
            var signedOut = await library.GetLatestGamesAsync();
            Assert.Equal(GameLibraryExceptionType.NotAuthenticated, signedOut.ErrorType);
            Assert.Equal(new[] { "440", "999" }, signedOut.GamesMetadata.Select(g => g.Id).OrderBy(id => id));

            // The account info is page text whose script assigns g_steamID; setting it signs the
            // library in.
            await container.GetInstance<ISteamAccount>().SetAccountInfoAsync("<script>g_steamID = \"76561198000000001\";</script>");
            var games = (await library.GetLatestGamesAsync()).GamesMetadata.ToDictionary(g => g.Id);

            // Owned games from the services and installed games from the manifests are joined: 440
            // is both, 620 and 730 are only owned, and 999 is only installed.
            Assert.Equal(new[] { "440", "620", "730", "999" }, games.Keys.OrderBy(id => id));
            Assert.Equal((GameStatusType.Installed, true, 45000L), (games["440"].Status.Value, games["440"].Owned, games["440"].Playtime.Value));
            Assert.Equal((GameStatusType.UnInstall, "Portal 2"), (games["620"].Status.Value, games["620"].Name));
            Assert.Equal((GameStatusType.Installed, false), (games["999"].Status.Value, games["999"].Owned));
            // LastActivity is the Unix time from the services, converted to local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1714556400).LocalDateTime, games["440"].LastActivity);
            // The refresh also fills the cache, which then holds all four games.
            Assert.Equal(4, (await library.GetCachedGamesAsync()).GamesMetadata.Count());

            // A private profile yields PrivateAccountProfile and falls back to the installed games
            // only.
            using (StandIns.EditData(data => data["steam"]["private"] = true))
            {
                var hidden = await library.GetLatestGamesAsync();
                Assert.Equal(GameLibraryExceptionType.PrivateAccountProfile, hidden.ErrorType);
                Assert.Equal(new[] { "440", "999" }, hidden.GamesMetadata.Select(g => g.Id).OrderBy(id => id));
            }

            // Changing steamId in the services' data makes the refresh report InvalidResponse.
            using (StandIns.EditData(data => data["steam"]["steamId"] = "1"))
            {
                Assert.Equal(GameLibraryExceptionType.InvalidResponse, (await library.GetLatestGamesAsync()).ErrorType);
            }

            // A name with a semicolon and an apostrophe comes through unchanged.
            using (StandIns.EditData(data => data["steam"]["games"][1]["name"] = "Portal 2; Director's Cut"))
            {
                Assert.Contains((await library.GetLatestGamesAsync()).GamesMetadata, g => g.Name == "Portal 2; Director's Cut");
            }
        }

        [Fact]
        public async Task Launch_and_install_go_to_the_steam_client()
        {
            // Installing may be the library's first call: it loads the (empty) cache itself.
            Assert.Equal(GameLibraryExceptionType.CannotFoundGame, (await Assert.ThrowsAsync<GameLibraryException>(() => library.InstallGameAsync("620"))).Reason);
            // Signing in and refreshing fill the cache, so 440 and 620 are known for launching and
            // installing.
            await container.GetInstance<ISteamAccount>().SetAccountInfoAsync("<script>g_steamID = \"76561198000000001\";</script>");
            await library.GetLatestGamesAsync();
            // The counts taken here let the checks below look only at launches and telemetry
            // written after this point.
            var before = Launches().Length;
            var telemetry = StandIns.Telemetry().Count;

            // The first launch of 440 reports a play count of 1.
            Assert.Equal(1, (await library.LaunchGameAsync("440")).PlayCount);
            // 620 is owned but not installed, so launching it throws PlayGameNotInstalled.
            Assert.Equal(GameLibraryExceptionType.PlayGameNotInstalled, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("620"))).Reason);
            // Both InstallGameAsync and ShowGameInstallingStatusAsync send an install command,
            // hence two install lines for 620 beside one run line for 440. The lines are sorted so
            // the check does not depend on their order.
            Assert.Equal(GameStatusType.Installing, (await library.InstallGameAsync("620")).Status);
            await library.ShowGameInstallingStatusAsync("620");

            Assert.True(StandIns.WaitFor(() => Launches().Skip(before).OrderBy(l => l).SequenceEqual(new[] { "steam.exe steam://install/620", "steam.exe steam://install/620", "steam.exe steam://rungameid/440" })));
            // The launch also sends telemetry whose event data names the game 440.
            Assert.True(StandIns.WaitFor(() => StandIns.Telemetry().Skip(telemetry).Any(m => (string)m["events"][0]["e_data"]["GameIdInLibrary"] == "440")));
            var games = (await library.GetLatestGamesAsync()).GamesMetadata.ToDictionary(g => g.Id);
            // A later refresh keeps both the play count and the Installing status.
            Assert.Equal((1, GameStatusType.Installing), (games["440"].PlayCount, games["620"].Status.Value));
            // An id with extra text after it is refused with GameNotFound.
            Assert.Equal(GameLibraryExceptionType.GameNotFound, (await Assert.ThrowsAsync<GameLibraryException>(() => library.ShowGameInstallingStatusAsync("620 -shutdown"))).Reason);
        }

        [Fact]
        public async Task Scan_reports_an_app_manifest_added_or_removed()
        {
            var changes = new List<GameInfo[]>();
            // Each GamesChanged report is kept as its own array.
            library.GamesChanged += games => changes.Add(games.ToArray());
            // The first scan of a new library loads the cache itself and reports the installed games.
            await library.ScanAsync();
            Assert.Equal(new[] { "440", "999" }, changes.Single().Select(g => g.Id).OrderBy(id => id));
            // Cleared so that only reports after the refresh are counted.
            changes.Clear();

            await library.GetLatestGamesAsync();

            Manifest(library2, "730", "Counter-Strike 2");
            // Adding the 730 manifest gives one Installed report and deleting it one UnInstall
            // report; the last scan, with nothing changed, gives none, hence exactly two.
            await library.ScanAsync();
            File.Delete(Path.Combine(library2, "steamapps", "appmanifest_730.acf"));
            await library.ScanAsync();
            await library.ScanAsync();

            Assert.Equal(2, changes.Count);
            Assert.Equal(("730", GameStatusType.Installed), (changes[0].Single().Id, changes[0].Single().Status.Value));
            Assert.Equal(("730", GameStatusType.UnInstall), (changes[1].Single().Id, changes[1].Single().Status.Value));
        }
    }
}
