/*
 * Drives metrics delivery and the upgrade check end to end against the services that StandIns
 * controls, then reads what those services recorded. The metrics tests register collectors in a
 * SimpleContainer, make it the ServiceLocator provider and initialize MetricsCollector before
 * collecting. The cache test stops the services, sends once, restarts them and sends again. The
 * upgrade tests clear or edit the services' data and check what ArenaUpgrade offers, downloads or
 * starts. A test that sets a provider clears it again at its end, so later tests find none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using NordaDex.Common.Ioc;
using NordaDex.Common.Metrics;
using NordaDex.Common.Registry;
using NordaDex.Core.Ioc;
using NordaDex.Core.Metrics;
using NordaDex.Core.Registry;
using NordaDex.Metrics;
using NordaDex.UpgradeLibrary;
using Xunit;

namespace NordaDex.Tests
{
    public class MetricsAndUpgradeTests
    {
        /// <summary>
        /// Registers a Registry32 under x86, an unkeyed ArenaMetricsCollector and an
        /// UpeMetricsCollector under upe. It then makes this container the locator's provider and
        /// only after that initializes MetricsCollector, returning the container so tests can
        /// resolve from it directly.
        /// </summary>
        private static SimpleContainer MetricsContainer()
        {
            var container = new SimpleContainer();
            container.Register<IRegistry, Registry32>("x86");
            container.Register<IMetricsCollector, ArenaMetricsCollector>();
            container.Register<IMetricsCollector, UpeMetricsCollector>("upe");
            ServiceLocator.SetContainerProvider(() => container);
            MetricsCollector.Initialize();
            return container;
        }

        [Fact]
        public void Enabled_collectors_deliver_events_with_the_apps_fields_and_disabled_ones_only_the_opt_in()
        {
            var container = MetricsContainer();
            // A fresh GUID marks this run's events so they can be told apart from anything else in
            // the shared telemetry log.
            var marker = Guid.NewGuid().ToString();

            // Enabling is expected to persist the opt-in as the metrics value under the current
            // user's root, which the next line reads back through a Registry32.
            MetricsCollector.Enable();
            Assert.True(new Registry32().Read(RegistryHive.CurrentUser, @"SOFTWARE\Evritra\NordaDex\", "metrics", out bool enabled) && enabled);
            container.GetInstance<IMetricsCollector>().CollectSync("TestEvent", new Dictionary<string, string> { { "marker", marker } });
            MetricsCollector.CollectPlayMetricsToUpe(marker, "steam", "440");

            // Two events must carry the marker: the synchronous TestEvent and the launch event
            // from CollectPlayMetricsToUpe. Delivery may lag, so the count is polled for up to ten
            // seconds.
            Assert.True(StandIns.WaitFor(() => StandIns.EventsWith(marker).Count == 2));
            // Picks the message whose first event is this run's TestEvent, to check the app fields
            // that travel with it.
            var metrics = StandIns.Telemetry().First(m => m["events"][0]["e_data"]["marker"]?.ToString() == marker);
            Assert.Equal("NordaDex", (string)metrics["app_info"]["a_name"]);
            Assert.Equal("<ARENA_METRICS_ID>", (string)metrics["app_info"]["a_key"]);
            Assert.Equal("TestEvent", (string)metrics["events"][0]["e_name"]);
            // The caller passed only the marker, so a non-empty appSessionId shows the collector
            // adds it to the event data.
            Assert.NotEmpty((string)metrics["events"][0]["e_data"]["appSessionId"]);
            // The launch event is singled out by its LibraryName of steam, which the TestEvent's
            // data lacks.
            Assert.Equal("ArenaLaunchGame", (string)StandIns.EventsWith(marker).Single(e => (string)e["e_data"]["LibraryName"] == "steam")["e_name"]);

            // Once disabled, neither path may deliver the new marker; only an Opt-in event with
            // Value off is expected.
            MetricsCollector.Disable();
            var off = Guid.NewGuid().ToString();
            container.GetInstance<IMetricsCollector>().CollectSync("TestEvent", new Dictionary<string, string> { { "marker", off } });
            MetricsCollector.CollectPlayMetricsToUpe(off, "steam", "440");
            // The wait for the Opt-in event comes first, so the check that nothing carries the off
            // marker runs after delivery has had time, not straight away.
            Assert.True(StandIns.WaitFor(() => StandIns.Telemetry().Any(m => (string)m["events"][0]["e_name"] == "Opt-in" && (string)m["events"][0]["e_data"]["Value"] == "off")));
            Assert.Empty(StandIns.EventsWith(off));
            ServiceLocator.SetContainerProvider(null);
        }

        [Fact]
        public void Events_cached_while_the_services_are_down_go_out_with_the_next_delivery()
        {
            // A unique folder gives this test its own cache file under local application data, so
            // nothing cached by other runs can be counted.
            var folder = "Tests-" + Guid.NewGuid().ToString("N");
            var stats = new EvritraQualityStats("NordaDex", folder, "<TEST_ID>");
            var cacheFile = StandIns.LocalData("Evritra", "NordaDex", "Metrics", folder, "repo2_unsent.txt");
            var first = Guid.NewGuid().ToString();
            var second = Guid.NewGuid().ToString();

            // Passing down to setup.sh stops the services. The finally restarts them even when an
            // assertion fails, because the send below and later tests need them.
            StandIns.Services("down");
            try
            {
                // With no service reachable, LogEventWaited reports Cached and the event is
                // written to the unsent file.
                Assert.Equal(LogEventStatus.Cached, stats.LogEventWaited("Offline", new Dictionary<string, string> { { "marker", first } }));
                Assert.Contains(first, File.ReadAllText(cacheFile));
            }
            finally
            {
                StandIns.Services("up");
            }

            // The next successful send also carries the cached event: each marker arrives exactly
            // once, and the cache file is removed.
            Assert.Equal(LogEventStatus.SuccessfullySent, stats.LogEventWaited("Online", new Dictionary<string, string> { { "marker", second } }));
            Assert.Single(StandIns.EventsWith(first));
            Assert.Single(StandIns.EventsWith(second));
            Assert.False(File.Exists(cacheFile));
        }

        /// <summary>
        /// Removes the installer download folder so that any installer found afterwards must come
        /// from the current test's download.
        /// </summary>
        private static void ClearInstallers()
        {
            var folder = StandIns.LocalData("Evritra", "NordaDex", "Installer");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task A_higher_signed_version_is_offered_with_its_installer_downloaded()
        {
            ClearInstallers();

            // Besides reporting the offered version, the check is expected to have downloaded the
            // installer into the installer folder.
            var info = await new ArenaUpgrade().GetLatestVersion();

            Assert.True(info.Mandatory.HasUpgrade);
            Assert.Equal("99.1.0.0", info.Mandatory.Version);
            Assert.True(File.Exists(StandIns.LocalData("Evritra", "NordaDex", "Installer", "NordaDexSetup.exe")));
        }

        [Fact]
        public async Task An_upgrade_document_signed_by_another_publisher_offers_nothing()
        {
            // The signature is replaced only until the using block ends. With it, nothing is
            // offered and Version stays null.
            using (StandIns.EditData(data => data["upgrade"]["signature"] = "other"))
            {
                var info = await new ArenaUpgrade().GetLatestVersion();

                Assert.False(info.Mandatory.HasUpgrade);
                Assert.Null(info.Mandatory.Version);
            }
        }

        [Fact]
        public async Task An_installer_not_signed_by_the_maker_is_not_started()
        {
            ClearInstallers();
            // The services now point at a different installer file; it is still downloaded, but it
            // must not be started.
            using (StandIns.EditData(data => data["upgrade"]["installer"] = "OtherSetup.exe"))
            {
                var upgrade = new ArenaUpgrade();
                Assert.True((await upgrade.GetLatestVersion()).Mandatory.HasUpgrade);

                // Returns instead of starting the installer and ending the process.
                await upgrade.Upgrade(true);
                // The half-second pause gives anything Upgrade started in the background time to
                // write launches.log before its absence is checked.
                await Task.Delay(500);

                Assert.True(File.Exists(StandIns.LocalData("Evritra", "NordaDex", "Installer", "OtherSetup.exe")));
                // A launches.log in the installer folder would mean an installer was run, so its
                // absence shows none was.
                Assert.False(File.Exists(StandIns.LocalData("Evritra", "NordaDex", "Installer", "launches.log")));
            }
        }
    }
}
