/*
 * Tests the local custom-game library: it lists installed programs from Start Menu shortcuts and
 * store packages, accepts games added by id or path, saves them, launches them and drops vanished
 * ones on a scan. Each test works in a fresh temporary root that becomes the working directory.
 * Each test copies the client executable into per-game folders and reads launches.log beside an
 * executable to see how it was started. A random suffix on every name lets assertions pick this
 * run's entries out of whatever else the listing returns. Package folders are tracked separately
 * so Dispose can delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NordaDex.Common.Ioc;
using NordaDex.Core.GameLibrary;
using NordaDex.CustomGamePlugin;
using Xunit;

namespace NordaDex.Tests
{
    public class CustomGameTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can put the process's working directory back.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root folder and
        /// suffix.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Six hex characters from a new GUID, appended to names so the name filters in the tests
        /// match only entries created by this instance.
        /// </summary>
        private readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// Store package folders made under Packages.Root, which lies outside root, so Dispose
        /// deletes each one on its own.
        /// </summary>
        private readonly List<string> packages = new List<string>();
        private ICustomGame library;

        public CustomGameTests()
        {
            // Removes saved custom games first, so games added by an earlier test are not read
            // back by GetCustomGamesAsync.
            Containers.ClearStorage("CustomGames");
            Directory.CreateDirectory(root);
            // Mono's Start Menu folders are empty, so the plug-in reads Programs in the working directory.
            Environment.CurrentDirectory = root;
            // Built only after the working directory has changed.
            library = NewLibrary();
        }

        public void Dispose()
        {
            // Restored first so root is no longer the working directory when it is deleted below.
            Environment.CurrentDirectory = previousDirectory;
            packages.ForEach(folder => Directory.Delete(folder, true));
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Each call registers a new container as the service locator's, so a second library reads
        /// saved state from storage instead of sharing memory with the first. The GameLaunching
        /// handler runs the launch action at once on the calling thread instead of leaving it for a
        /// UI to run.
        /// </summary>
        private static ICustomGame NewLibrary()
        {
            var container = Containers.Plugins();
            container.Register<ICustomGame, CustomGameLibrary>();
            var library = container.GetInstance<ICustomGame>();
            library.GameLaunching += action => action();
            return library;
        }

        /// <summary>
        /// Copies an executable to root/games/name/name.exe, so each program has its own folder and
        /// launches.log; File.Copy without overwrite throws if the name was already used in this
        /// test. With no source, it copies the client built under stubs in the repository.
        /// </summary>
        private string Program(string name, string source = null)
        {
            var path = Path.Combine(root, "games", name, name + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(source ?? Path.Combine(StandIns.RepositoryRoot, "stubs/clients/bin/Debug/StandInClient.exe"), path);
            return path;
        }

        /// <summary>
        /// Returns the lines of launches.log in the executable's folder, or an empty array if
        /// nothing has been launched there yet; only the directory of exe is used.
        /// </summary>
        private static string[] Launches(string exe) =>
            File.Exists(Path.Combine(Path.GetDirectoryName(exe), "launches.log")) ? File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe), "launches.log")) : new string[0];

        [Fact]
        public async Task Installed_programs_are_shortcuts_to_executables_and_store_packages()
        {
            var alpha = Program("Alpha" + suffix);
            var beta = Program("Beta" + suffix);
            // A file that is not a program; a shortcut below points at it, and it is not expected
            // in the listing.
            File.WriteAllText(Path.Combine(root, "games", "readme.txt"), "text");
            ShellLink.Write(Path.Combine(root, "Programs", "Alpha" + suffix + ".lnk"), alpha, "--fullscreen", "");
            ShellLink.Write(Path.Combine(root, "Programs", "Games", "Beta" + suffix + ".lnk"), beta, "", beta);
            // A second shortcut to the same executable, with no arguments, is expected as its own
            // entry under the shortcut's name.
            ShellLink.Write(Path.Combine(root, "Programs", "Games", "Beta" + suffix + " again.lnk"), beta);
            // The shortcuts from here to the package lines are all absent from the expected names:
            // their targets are two excluded program names, a text file and a path that was never
            // created.
            ShellLink.Write(Path.Combine(root, "Programs", "Uninstall" + suffix + ".lnk"), Program("unins000"));
            ShellLink.Write(Path.Combine(root, "Programs", "Steam" + suffix + ".lnk"), Program("Steam"));
            ShellLink.Write(Path.Combine(root, "Programs", "Readme" + suffix + ".lnk"), Path.Combine(root, "games", "readme.txt"));
            ShellLink.Write(Path.Combine(root, "Programs", "Gone" + suffix + ".lnk"), Path.Combine(root, "games", "gone.exe"));
            packages.Add(Packages.Add("Contoso.Racing_8wekyb3d8bbwe", "1.0.0.0", "Racing" + suffix, "Racing.exe"));
            // Without AppxSignature.p7x a package is developer-signed, and only store-signed packages are listed.
            packages.Add(Packages.Add("Fabrikam.Loose_8wekyb3d8bbwe", "1.0.0.0", "Loose" + suffix, "Loose.exe"));
            File.Delete(Path.Combine(packages.Last(), "AppxSignature.p7x"));
            // A package whose logo is there only in scale-qualified files is listed without an icon.
            packages.Add(Packages.Add("Fabrikam.Scaled_8wekyb3d8bbwe", "1.0.0.0", suffix + "-Scaled", "Scaled.exe"));
            File.Move(Path.Combine(packages.Last(), "Assets", "StoreLogo.png"), Path.Combine(packages.Last(), "Assets", "StoreLogo.scale-100.png"));

            var list = await library.GetInstalledAppsAsync();
            // For suffix s, "Beta" + s + " again" passes through the suffix-plus-space test, while
            // s + "-Scaled" matches neither test and is checked on its own at the end.
            var apps = list.GamesMetadata.Where(g => g.Name.EndsWith(suffix) || g.Name.Contains(suffix + " ")).ToList();

            Assert.True(list.IsCompleted);
            // Ordinal sort gives a fixed order for the four names; the Racing name comes from the
            // package manifest's DisplayName.
            Assert.Equal(new[] { "Alpha" + suffix, "Beta" + suffix, "Beta" + suffix + " again", "Racing" + suffix }, apps.Select(g => g.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.All(apps, g => Assert.Equal(("local", GameStatusType.Installed, false), (g.LibraryName, g.Status.Value, g.Owned)));
            // Icon?.StartsWith gives null for a missing icon, which Assert.True rejects, so every
            // matched entry needs a base64 PNG data URI.
            Assert.All(apps, g => Assert.True(g.Icon?.StartsWith("data:image/png;base64, "), g.Name));
            Assert.Contains(list.GamesMetadata, g => g.Name == "Xbox");
            // A store entry's id is the package name given to Packages.Add.
            Assert.Equal("Contoso.Racing_8wekyb3d8bbwe", apps.Single(g => g.Name == "Racing" + suffix).Id);
            Assert.DoesNotContain(list.GamesMetadata, g => g.Name == "Loose" + suffix);
            Assert.Null(list.GamesMetadata.Single(g => g.Name == suffix + "-Scaled").Icon);
        }

        [Fact]
        public async Task Programs_added_by_id_or_path_are_kept_launched_and_removed()
        {
            var alpha = Program("Alpha" + suffix);
            ShellLink.Write(Path.Combine(root, "Programs", "Alpha" + suffix + ".lnk"), alpha, "--fullscreen");
            var racing = Packages.Add("Contoso.Racing_8wekyb3d8bbwe", "1.0.0.0", "Racing" + suffix, "Racing.exe");
            packages.Add(racing);
            var installed = (await library.GetInstalledAppsAsync()).GamesMetadata.ToList();
            // The shortcut's id is taken from the listing so it can be added by id below.
            var alphaId = installed.Single(g => g.Name == "Alpha" + suffix).Id;
            // Count of telemetry messages so far; later checks skip these and look only at
            // messages from this test's launches.
            var telemetry = StandIns.Telemetry().Count;

            // Adding by id returns the entry marked as owned.
            Assert.True((await library.AddGameByIdAsync(alphaId)).Owned);
            await library.AddGameByIdAsync("Contoso.Racing_8wekyb3d8bbwe");
            var gamma = await library.AddGameByPathAsync(Program("Gamma" + suffix));
            // Delta is a copy of the installer executable instead of the client one.
            var delta = await library.AddGameByPathAsync(Program("Delta" + suffix, Path.Combine(StandIns.State, "installers", "NordaDexSetup.exe")));
            // Adding the same shortcut id or the same path a second time fails with
            // AddGameShortcutFail; a path that is not an executable fails with InvalidFileType.
            Assert.Equal(GameLibraryExceptionType.AddGameShortcutFail, (await Assert.ThrowsAsync<GameLibraryException>(() => library.AddGameByIdAsync(alphaId))).Reason);
            Assert.Equal(GameLibraryExceptionType.AddGameShortcutFail, (await Assert.ThrowsAsync<GameLibraryException>(() => library.AddGameByPathAsync(Path.Combine(root, "games", "Gamma" + suffix, "Gamma" + suffix + ".exe")))).Reason);
            Assert.Equal(GameLibraryExceptionType.InvalidFileType, (await Assert.ThrowsAsync<GameLibraryException>(() => library.AddGameByPathAsync(Path.Combine(root, "notes.txt")))).Reason);
            // Adding by id leaves that entry's id in the installed listing unchanged.
            Assert.Equal(alphaId, (await library.GetInstalledAppsAsync()).GamesMetadata.Single(g => g.Name == "Alpha" + suffix).Id);

            // A new library reads what was saved.
            library = NewLibrary();
            // Four games: Alpha, the package, Gamma and Delta; the refused attempts added nothing.
            Assert.Equal(4, (await library.GetCustomGamesAsync()).GamesMetadata.Count());

            Assert.Equal(1, (await library.LaunchGameAsync(alphaId)).PlayCount);
            await library.LaunchGameAsync(gamma.Id);
            await library.LaunchGameAsync(delta.Id);
            await library.LaunchGameAsync("Contoso.Racing_8wekyb3d8bbwe");
            // Alpha runs with the arguments stored in its shortcut, and launching the package
            // starts its executable once.
            Assert.True(StandIns.WaitFor(() => Launches(alpha).Contains("Alpha" + suffix + ".exe --fullscreen") && Launches(Path.Combine(racing, "Racing.exe")).Length == 1));
            // The trailing "x" is only a file name whose directory is the game folder, which is
            // all Launches uses.
            Assert.True(StandIns.WaitFor(() => Launches(Path.Combine(root, "games", "Delta" + suffix, "x")).Length == 1 && Launches(Path.Combine(root, "games", "Gamma" + suffix, "x")).Length == 1));
            // Of the four launches, exactly two give a telemetry event whose LibraryName is local
            // and whose GameName carries this run's suffix; the next check rules out Gamma.
            Assert.True(StandIns.WaitFor(() => StandIns.Telemetry().Skip(telemetry).Count(m => (string)m["events"][0]["e_data"]["LibraryName"] == "local" && ((string)m["events"][0]["e_data"]["GameName"]).Contains(suffix)) == 2));
            Assert.DoesNotContain(StandIns.Telemetry().Skip(telemetry), m => (string)m["events"][0]["e_data"]["GameName"] == "Gamma" + suffix);
            // An id that was never added cannot be launched.
            Assert.Equal(GameLibraryExceptionType.LaunchGameFail, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync("unknown"))).Reason);

            await library.RemoveGameAsync(gamma.Id);
            // A fresh library shows the removal was saved, not only applied in memory.
            Assert.DoesNotContain((await NewLibrary().GetCustomGamesAsync()).GamesMetadata, g => g.Id == gamma.Id);
        }

        [Fact]
        public async Task A_program_whose_signature_fails_is_refused_and_a_vanished_one_is_removed_by_the_scan()
        {
            var signed = Program("Signed" + suffix, Path.Combine(StandIns.State, "installers", "NordaDexSetup.exe"));
            // Overwrites one byte of the copied installer so its signature no longer verifies; the
            // using block closes the file before the library reads it.
            using (var file = File.OpenWrite(signed))
            {
                file.Seek(1200, SeekOrigin.Begin);
                file.WriteByte(0x5A);
            }

            // Adding still succeeds; the refusal comes on launch, as
            // StartWin32ProcessNotFoundFile.
            var tampered = await library.AddGameByPathAsync(signed);
            var kept = await library.AddGameByPathAsync(Program("Kept" + suffix));
            Assert.Equal(GameLibraryExceptionType.StartWin32ProcessNotFoundFile, (await Assert.ThrowsAsync<GameLibraryException>(() => library.LaunchGameAsync(tampered.Id))).Reason);

            var changes = new List<GameInfo[]>();
            // Subscribed only after both adds, so the handler sees just what the scans report.
            library.GamesChanged += games => changes.Add(games.ToArray());
            File.Delete(signed);
            // The first scan reports the deleted program; the second finds nothing new and raises
            // no event, so exactly one change set holding one game is recorded.
            await library.ScanAsync();
            await library.ScanAsync();

            Assert.Equal(tampered.Id, changes.Single().Single().Id);
            // Only the program whose file still exists remains saved.
            Assert.Equal(new[] { kept.Id }, (await library.GetCustomGamesAsync()).GamesMetadata.Select(g => g.Id));
        }
    }
}
