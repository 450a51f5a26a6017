/*
 * Exercises the Xbox game library end to end: connecting, refreshing games, launching, installing,
 * scanning and signing out. The constructor wipes the plug-in's protected storage keys and builds
 * a fresh container, so each test starts unconnected. AddPackage creates package folders on disk
 * and records them so Dispose deletes them afterwards. Tests change account data only inside
 * StandIns.EditData using blocks, and check effects through the request log and Packages.Launches.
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
using NordaDex.XboxPlugin;
using NordaDex.XboxPlugin.Model;
using Xunit;

namespace NordaDex.Tests
{
    public class XboxTests : IDisposable
    {
        /// <summary>
        /// Package family names used as game ids; the segment between the dot and the underscore
        /// becomes the AddPackage name argument.
        /// </summary>
        private const string Racing = "Contoso.Racing_8wekyb3d8bbwe";
        private const string Quest = "Fabrikam.Quest_8wekyb3d8bbwe";
        private const string Puzzle = "Fabrikam.Puzzle_8wekyb3d8bbwe";
        private readonly SimpleContainer container;
        private readonly IGameLibrary library;
        /// <summary>
        /// Folders created by AddPackage, deleted in Dispose; a test that deletes one itself must
        /// also remove it here.
        /// </summary>
        private readonly List<string> packages = new List<string>();

        public XboxTests()
        {
            // Clears every storage key the plug-in keeps, so no token or cached data leaks between
            // tests and GetInfoAsync first reports IsConnected false.
            Containers.ClearStorage("NordaDex.Xbox", "XboxCachedData", "XboxAppsCachedData", "XboxProductIds", "XboxGamePassCachedData");
            container = Session();
            library = container.GetInstance<IGameLibrary>("xbox");
            // The launching and installing events hand over an action that the subscriber runs;
            // here it is invoked at once so launches and installs happen during the call.
            library.Connecting += Ui.Post;
            library.GameLaunching += action => action();
            library.GameInstalling += action => action();
        }

        /// <summary>A container of a new session, which knows only what protected storage keeps.</summary>
        private static SimpleContainer Session()
        {
            // The library is registered under the name "xbox", which the constructor and the scan
            // test resolve by.
            var session = Containers.Plugins();
            session.Register<IXboxAccount, XboxAccount>();
            session.Register<IGameLibrary, XboxLibrary>("xbox");
            return session;
        }

        /// <summary>
        /// Directory.Delete throws on a missing folder, hence tests remove deleted folders from the
        /// list first.
        /// </summary>
        public void Dispose() => packages.ForEach(folder => Directory.Delete(folder, true));

        private string AddPackage(string familyName, string version, string executable)
        {
            // For "Contoso.Racing_8wekyb3d8bbwe", Split gives ["Contoso", "Racing",
            // "8wekyb3d8bbwe"], so "Racing" is passed.
            var folder = Packages.Add(familyName, version, familyName.Split('.', '_')[1], executable);
            packages.Add(folder);
            return folder;
        }

        [Fact]
        public async Task Connect_keeps_the_token_and_closes_on_the_logout_page_and_a_refusal_fails()
        {
            var info = await library.GetInfoAsync();
            Assert.Equal(("xbox", true, false), (info.LibraryName, info.IsInstalled, info.IsConnected));

            // Counting log lines before connecting lets the later check Skip them and see only
            // requests made by this connect and disconnect.
            var requests = StandIns.Lines("services/requests.log").Count;
            await library.ConnectAsync(new Dictionary<string, object>());

            Assert.True(await library.IsConnectedAsync());
            Assert.NotEmpty(await container.GetInstance<IDataProtectionStorage>().ReadAsync<string>("NordaDex.Xbox"));
            Assert.True(StandIns.WaitFor(() => StandIns.Lines("services/requests.log").Skip(requests).Any(line => line.StartsWith("GET login.live.com/login.srf"))));

            await library.DisconnectAsync();
            Assert.False(await library.IsConnectedAsync());

            // The null account lasts only for the using block, so the refusal is limited to this
            // connect.
            using (StandIns.EditData(data => data["xbox"]["account"] = null))
            {
                var error = await Assert.ThrowsAsync<GameLibraryException>(() => library.ConnectAsync(new Dictionary<string, object>()));
                // A refused login surfaces as LoginLibraryFailed on the thrown exception, not as a
                // false return.
                Assert.Equal(GameLibraryExceptionType.LoginLibraryFailed, error.Reason);
            }
        }

        [Fact]
        public async Task Refreshed_games_join_pc_title_history_game_pass_and_installed_packages()
        {
            // Before connecting, a refresh reports LoginRequired through ErrorType instead of
            // throwing.
            Assert.Equal(GameLibraryExceptionType.LoginRequired, (await library.GetLatestGamesAsync()).ErrorType);
            AddPackage(Racing, "1.2.3.4", "Racing.exe");
            AddPackage(Puzzle, "2.0.0.0", "Puzzle.exe");
            await library.ConnectAsync(new Dictionary<string, object>());

            var list = await library.GetLatestGamesAsync();
            var games = list.GamesMetadata.ToDictionary(g => g.Id);

            Assert.True(list.IsCompleted);
            // Racing and Puzzle come from installed packages, Quest only from the account; the
            // sort puts "Contoso…" before "Fabrikam.Puzzle…" before "Fabrikam.Quest…".
            Assert.Equal(new[] { Racing, Puzzle, Quest }, games.Keys.OrderBy(k => k));
            Assert.Equal((GameStatusType.Installed, "1.2.3.4", "Contoso Studios"), (games[Racing].Status.Value, games[Racing].Version, games[Racing].Developers[0]));
            Assert.Equal(new DateTime(2024, 5, 1), games[Racing].LastActivity.Value.Date);
            // Quest has no package on disk, so it stays Idle.
            Assert.Equal(GameStatusType.Idle, games[Quest].Status);
            Assert.StartsWith("data:image/png;base64, iVBOR", games[Puzzle].Icon);
            Assert.Equal("https://store-images.example/" + Racing + "/poster.png", games[Racing].Icon);
            // The refresh also fills the cache, so the cached list has the same ids.
            Assert.Equal(games.Keys.OrderBy(k => k), (await library.GetCachedGamesAsync()).GamesMetadata.Select(g => g.Id).OrderBy(k => k));

            // The refresh stores product ids per family name; Quest's id is what the install test
            // expects in the launch argument.
            var productIds = await container.GetInstance<IDataProtectionStorage>().ReadAsync<Dictionary<string, string>>("XboxProductIds");
            Assert.Equal("9NCONTOSO001", productIds[Racing]);
            Assert.Equal("9NFABRIKAM01", productIds[Quest]);

            using (StandIns.EditData(data => data["xbox"]["gamePass"] = false))
            {
                // With Game Pass turned off, Quest drops out of the web apps, showing that it
                // enters the list through Game Pass data.
                Assert.DoesNotContain(await container.GetInstance<IXboxAccount>().GetWebApps(), g => g.Id == Quest);
            }
        }

        [Fact]
        public async Task A_game_cached_under_another_letter_case_is_installed_and_an_ended_authorization_is_renewed()
        {
            using (StandIns.EditData(data =>
            {
                // The catalog entry at index 3 gets a lower-case family name while the package on
                // disk keeps mixed case; the game must still match its package.
                data["xbox"]["catalog"][3]["pfn"] = Quest.ToLowerInvariant();
                // Three seconds of authorization with the later four-second sleep means the
                // authorization has ended before the second refresh.
                data["xbox"]["authorizationSeconds"] = 3;
            }))
            {
                await library.ConnectAsync(new Dictionary<string, object>());
                Assert.Equal(GameStatusType.Idle, (await library.GetLatestGamesAsync()).GamesMetadata.Single(g => g.Id == Quest.ToLowerInvariant()).Status);

                AddPackage(Quest, "1.0.0.0", "Quest.exe");
                System.Threading.Thread.Sleep(4000);
                var list = await library.GetLatestGamesAsync();

                // A null ErrorType after expiry shows the authorization was renewed rather than
                // reported as an error.
                Assert.Null(list.ErrorType);
                Assert.Equal(GameStatusType.Installed, list.GamesMetadata.Single(g => g.Id == Quest.ToLowerInvariant()).Status);
            }
        }

        [Fact]
        public async Task Launch_runs_the_installed_package_and_install_goes_to_the_xbox_app()
        {
            var racing = AddPackage(Racing, "1.2.3.4", "Racing.exe");
            await library.ConnectAsync(new Dictionary<string, object>());
            await library.GetLatestGamesAsync();

            // The first launch of a game yields a play count of 1.
            Assert.Equal(1, (await library.LaunchGameAsync(Racing)).PlayCount);
            Assert.True(StandIns.WaitFor(() => Packages.Launches(racing, "Racing.exe").Length == 1));

            // Launches accumulate across calls, so the count before installing is kept and skipped
            // below.
            var xboxApp = Directory.GetDirectories(Packages.Root, "Microsoft.GamingApp_*")[0];
            var before = Packages.Launches(xboxApp, "XboxPcApp.exe").Length;
            Assert.Equal(GameStatusType.Installing, (await library.InstallGameAsync(Quest)).Status);
            await library.ShowGameInstallingStatusAsync(Quest);
            // InstallGameAsync and ShowGameInstallingStatusAsync each open the app once with
            // Quest's product id, giving 2.
            Assert.True(StandIns.WaitFor(() => Packages.Launches(xboxApp, "XboxPcApp.exe").Skip(before).Count(l => l == "XboxPcApp.exe msgamingapp://game/?ProductId=9NFABRIKAM01") == 2));
            Assert.Equal(GameLibraryExceptionType.InvalidGameProduct, (await Assert.ThrowsAsync<GameLibraryException>(() => library.ShowGameInstallingStatusAsync("Unknown.Game_8wekyb3d8bbwe"))).Reason);

            // Moving the app folder away hides it; the finally block moves it back so the rest of
            // the test and Dispose still find it.
            Directory.Move(xboxApp, xboxApp + ".away");
            try
            {
                Assert.Equal(GameLibraryExceptionType.NotInstalledXboxApp, (await Assert.ThrowsAsync<GameLibraryException>(() => library.ShowGameInstallingStatusAsync(Quest))).Reason);
            }
            finally
            {
                Directory.Move(xboxApp + ".away", xboxApp);
            }

            Directory.Delete(racing, true);
            packages.Remove(racing);
            // With its folder gone, the game has no package to launch even though it was installed
            // earlier in the session.
            Assert.Equal(GameLibraryExceptionType.NoInstalledPackage, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync(Racing))).Reason);
        }

        [Fact]
        public async Task Scan_reports_a_package_added_or_removed()
        {
            await library.ConnectAsync(new Dictionary<string, object>());
            await library.GetLatestGamesAsync();
            var changes = new List<GameInfo[]>();
            // Subscribing after the first refresh means only the scans below add entries.
            library.GamesChanged += games => changes.Add(games.ToArray());

            var puzzle = AddPackage(Puzzle, "2.0.0.0", "Puzzle.exe");
            await library.ScanAsync();
            Directory.Delete(puzzle, true);
            packages.Remove(puzzle);
            await library.ScanAsync();

            // Each scan raises exactly one event holding just the changed game.
            Assert.Equal(2, changes.Count);
            Assert.Equal((Puzzle, GameStatusType.Installed), (changes[0].Single().Id, changes[0].Single().Status.Value));
            Assert.Equal((Puzzle, GameStatusType.UnInstall), (changes[1].Single().Id, changes[1].Single().Status.Value));

            // A new session's scan gets the details of a package installed meanwhile with the stored token alone.
            var next = Session().GetInstance<IGameLibrary>("xbox");
            next.GamesChanged += games => changes.Add(games.ToArray());
            AddPackage(Racing, "1.2.3.4", "Racing.exe");
            await next.ScanAsync();
            Assert.Equal((Racing, GameStatusType.Installed), (changes[2].Single().Id, changes[2].Single().Status.Value));
        }

        [Fact]
        public async Task A_refused_refresh_token_signs_out()
        {
            await library.ConnectAsync(new Dictionary<string, object>());
            // The refresh token kept under the plug-in's storage key after connecting.
            var refreshToken = await container.GetInstance<IDataProtectionStorage>().ReadAsync<string>("NordaDex.Xbox");

            // Another client redeems the token first, so the plug-in's refresh is refused.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.UploadString("https://login.live.com/oauth20_token.srf", "grant_type=refresh_token&refresh_token=" + refreshToken);
            }

            var list = await library.GetLatestGamesAsync();

            // A refused refresh token ends the session: the refresh reports UserNotLogin and the
            // library counts as disconnected.
            Assert.Equal(GameLibraryExceptionType.UserNotLogin, list.ErrorType);
            Assert.False(await library.IsConnectedAsync());
        }
    }
}
