/*
 * Tests the Epic library plug-in: signing in and out, merging owned account items with installed
 * manifests, launching and installing through the launcher, and reporting manifest changes on a
 * scan. The constructor clears stored authentication and cache, builds a library and writes three
 * manifest files, one of them an add-on of another; Dispose deletes every manifest. Tests read
 * launches.log in the launcher folder to see which launcher URIs were opened, and the collected
 * telemetry to check play events. NewLibrary can be called again mid-test to get a library that
 * has only saved state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NordaDex.Common.Ioc;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Storage;
using NordaDex.EpicPlugin;
using NordaDex.EpicPlugin.Model;
using Xunit;

namespace NordaDex.Tests
{
    public class EpicTests : IDisposable
    {
        /// <summary>
        /// Folder of the launcher executable; its launches.log holds each launcher command line.
        /// </summary>
        private static readonly string Launcher = Path.Combine(StandIns.State, "clients", "Epic Games", "Launcher", "Portal", "Binaries", "Win32");
        /// <summary>
        /// Folder the plug-in reads installed-game .item manifests from.
        /// </summary>
        private static readonly string Manifests = Path.Combine(StandIns.State, "clients", "Epic", "Data", "Manifests");
        private SimpleContainer container;
        private IGameLibrary library;

        public EpicTests()
        {
            // Clears stored authentication and cached games so each test starts signed out with no
            // cache.
            Containers.ClearStorage("NordaDex.Epic", "EpicCachedData");
            NewLibrary();
            Manifest("Sugar", "Sugar Rush");
            Manifest("Indie", "Indie Game");
            // An add-on of Sugar; no listing in these tests includes it, so only main games are
            // expected.
            Manifest("SugarSoundtrack", "Sugar Rush Soundtrack", mainGame: "Sugar");
        }

        public void Dispose()
        {
            // Deletes every manifest, including any a test wrote itself; the launcher log is kept,
            // so tests count its lines from a starting point.
            foreach (var file in Directory.GetFiles(Manifests))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Replaces both container and library, and the new container becomes the service
        /// locator's. Connecting callbacks are posted to the shared UI thread, while launch and
        /// install actions run at once on the calling thread.
        /// </summary>
        private void NewLibrary()
        {
            container = Containers.Plugins();
            container.Register<IEpicAccount, EpicAccount>();
            container.Register<IGameLibrary, EpicLibrary>("epic");
            library = container.GetInstance<IGameLibrary>("epic");
            library.Connecting += Ui.Post;
            library.GameLaunching += action => action();
            library.GameInstalling += action => action();
        }

        private static void Manifest(string appName, string displayName, string mainGame = null)
        {
            // Serialized as JSON; a main game names itself as MainGameAppName with game
            // categories, an add-on names its main game with addon categories.
            File.WriteAllText(Path.Combine(Manifests, appName + ".item"), Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FormatVersion = 0,
                AppName = appName,
                DisplayName = displayName,
                MainGameAppName = mainGame ?? appName,
                AppCategories = mainGame == null ? new[] { "public", "games", "applications" } : new[] { "public", "addons" },
                InstallLocation = "/games/" + appName
            }));
        }

        /// <summary>
        /// Empty array until the launcher has been started at least once.
        /// </summary>
        private static string[] Launches() => File.Exists(Path.Combine(Launcher, "launches.log")) ? File.ReadAllLines(Path.Combine(Launcher, "launches.log")) : new string[0];

        [Fact]
        public async Task Connect_keeps_the_refresh_token_and_disconnect_signs_out()
        {
            var info = await library.GetInfoAsync();
            // Before connecting, the plug-in reports the launcher as installed but not connected.
            Assert.Equal(("epic", true, false), (info.LibraryName, info.IsInstalled, info.IsConnected));

            await library.ConnectAsync(new Dictionary<string, object>());

            Assert.True(await library.IsConnectedAsync());
            // Connecting saves a non-empty refresh token in protected storage under the plug-in's
            // key.
            Assert.NotEmpty((await container.GetInstance<IDataProtectionStorage>().ReadAsync<EpicAuthentication>("NordaDex.Epic")).RefreshToken);
            Assert.Equal(3, (await library.GetLatestGamesAsync()).GamesMetadata.Count());
            await library.DisconnectAsync();
            Assert.False(await library.IsConnectedAsync());
            // After sign-out the cached list holds only the two main games that have manifests.
            Assert.Equal(new[] { "Indie", "Sugar" }, (await library.GetCachedGamesAsync()).GamesMetadata.Select(g => g.Id).OrderBy(id => id));
        }

        [Fact]
        public async Task Refreshed_games_join_owned_items_with_details_and_play_time_and_installed_manifests()
        {
            var signedOut = await library.GetLatestGamesAsync();
            // Signed out, the refresh still returns the installed main games, flagged with
            // UserNotLoggedIn.
            Assert.Equal(GameLibraryExceptionType.UserNotLoggedIn, signedOut.ErrorType);
            Assert.Equal(new[] { "Indie", "Sugar" }, signedOut.GamesMetadata.Select(g => g.Id).OrderBy(id => id));

            await library.ConnectAsync(new Dictionary<string, object>());
            var games = (await library.GetLatestGamesAsync()).GamesMetadata.ToDictionary(g => g.Id);

            // Orchid is owned but has no manifest, and Indie has a manifest but is not owned; both
            // are listed with Sugar.
            Assert.Equal(new[] { "Indie", "Orchid", "Sugar" }, games.Keys.OrderBy(id => id));
            var sugar = games["Sugar"];
            // Sugar combines manifest install state with account ownership and play time.
            Assert.Equal(("Sugar Rush", GameStatusType.Installed, 7200L, true), (sugar.Name, sugar.Status.Value, sugar.Playtime.Value, sugar.Owned));
            Assert.Equal(("Race through a world of candy.", "Candy Works", new DateTime(2020, 9, 17)), (sugar.Description, sugar.Developers.Single(), sugar.ReleaseDate.Value.Date));
            Assert.Equal(new[] { "Racing", "Action" }, sugar.Genres);
            Assert.Equal("https://cdn.example/epic/sugar-rush/logo.png", sugar.Icon);
            Assert.Equal("https://cdn.example/epic/sugar-rush/hero.jpg", sugar.BackgroundImage);
            Assert.Equal(2, sugar.Images.Count);
            // Orchid is listed as not installed, with no release date and null play time.
            Assert.Equal((GameStatusType.UnInstall, false, (long?)null), (games["Orchid"].Status.Value, games["Orchid"].ReleaseDate.HasValue, games["Orchid"].Playtime));
            Assert.Equal((GameStatusType.Installed, false), (games["Indie"].Status.Value, games["Indie"].Owned));

            // Another client redeems the refresh token first; a new session's refresh is refused.
            var refreshToken = (await container.GetInstance<IDataProtectionStorage>().ReadAsync<EpicAuthentication>("NordaDex.Epic")).RefreshToken;
            using (var client = new WebClient())
            {
                // Different client credentials in a basic header redeem the saved refresh token
                // directly at the account service, so it is spent before the plug-in uses it.
                client.Headers[HttpRequestHeader.Authorization] = "basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("other:secret"));
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.UploadString("https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token", "grant_type=refresh_token&token_type=eg1&refresh_token=" + refreshToken);
            }

            var stored = await container.GetInstance<IDataProtectionStorage>().ReadAsync<EpicAuthentication>("NordaDex.Epic");
            // Marks the stored access token expired now, so the next library has to refresh with
            // the spent token.
            stored.ExpiresAt = DateTime.UtcNow;
            await container.GetInstance<IDataProtectionStorage>().WriteAsync("NordaDex.Epic", stored);
            NewLibrary();

            // The refused refresh is reported as TokenExpired and leaves the library disconnected.
            Assert.Equal(GameLibraryExceptionType.TokenExpired, (await library.GetLatestGamesAsync()).ErrorType);
            Assert.False(await library.IsConnectedAsync());
        }

        [Fact]
        public async Task Launch_and_install_go_to_the_launcher()
        {
            await library.ConnectAsync(new Dictionary<string, object>());
            await library.GetLatestGamesAsync();
            // The launcher log outlives each test, so only lines after this count are compared.
            var before = Launches().Length;
            var telemetry = StandIns.Telemetry().Count;

            Assert.Equal(1, (await library.LaunchGameAsync("Sugar")).PlayCount);
            // Installing returns the Installing status at once.
            Assert.Equal(GameStatusType.Installing, (await library.InstallGameAsync("Orchid")).Status);
            // Showing the installing status opens the same install URI again, which is why it is
            // expected twice.
            await library.ShowGameInstallingStatusAsync("Orchid");

            // Sorted because the lines may be logged in any order; sorting puts both Orchid lines
            // before Sugar.
            Assert.True(StandIns.WaitFor(() => Launches().Skip(before).OrderBy(l => l).SequenceEqual(new[]
            {
                "EpicGamesLauncher.exe com.epicgames.launcher://apps/Orchid?action=install",
                "EpicGamesLauncher.exe com.epicgames.launcher://apps/Orchid?action=install",
                "EpicGamesLauncher.exe com.epicgames.launcher://apps/Sugar?action=launch"
            })));
            // The launch sends a telemetry event carrying Sugar's id in the library.
            Assert.True(StandIns.WaitFor(() => StandIns.Telemetry().Skip(telemetry).Any(m => (string)m["events"][0]["e_data"]["GameIdInLibrary"] == "Sugar")));
            var games = (await library.GetLatestGamesAsync()).GamesMetadata.ToDictionary(g => g.Id);
            // A refresh keeps the play count and Orchid's Installing status.
            Assert.Equal((1, GameStatusType.Installing), (games["Sugar"].PlayCount, games["Orchid"].Status.Value));
            // Orchid still has no manifest, so launching it fails with PlayGameNotInstalled.
            Assert.Equal(GameLibraryExceptionType.PlayGameNotInstalled, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("Orchid"))).Reason);
        }

        [Fact]
        public async Task Scan_reports_a_manifest_added_or_removed()
        {
            // Refreshed once before subscribing, so events come only from the scans.
            await library.GetLatestGamesAsync();
            var changes = new List<GameInfo[]>();
            library.GamesChanged += games => changes.Add(games.ToArray());

            Manifest("Orchid", "Orchid Valley");
            await library.ScanAsync();
            File.Delete(Path.Combine(Manifests, "Orchid.item"));
            await library.ScanAsync();
            await library.ScanAsync();

            // Adding the manifest and deleting it each give one change; the third scan finds none.
            Assert.Equal(2, changes.Count);
            Assert.Equal(("Orchid", GameStatusType.Installed), (changes[0].Single().Id, changes[0].Single().Status.Value));
            Assert.Equal(("Orchid", GameStatusType.UnInstall), (changes[1].Single().Id, changes[1].Single().Status.Value));
        }
    }
}
