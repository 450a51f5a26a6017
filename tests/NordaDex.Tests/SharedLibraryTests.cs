/*
 * Exercises the shared building blocks: SimpleContainer resolution, keys and thread handling,
 * ServiceLocator, the file logger and its registry settings, registry access, the credential and
 * data-protection stores, the metrics text cache and presenter binding on MvpForm. Most tests
 * build their own container and never touch the locator. The logger and MvpForm tests make their
 * container the ServiceLocator provider, because Logger and the form are started without one
 * passed in, and clear the provider when done. Storage tests use random key names so runs do not
 * meet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NordaDex.Common.Ioc;
using NordaDex.Common.Logging;
using NordaDex.Common.Registry;
using NordaDex.Common.Storage;
using NordaDex.Core.Http;
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Registry;
using NordaDex.Core.Storage;
using NordaDex.Forms.Mvp;
using NordaDex.Metrics.Cache;
using Xunit;

namespace NordaDex.Tests
{
    public class SharedLibraryTests
    {
        /// <summary>
        /// Registry root for the program's settings; the logger configuration test writes log and
        /// logseverity under it in the machine hive.
        /// </summary>
        private const string Root = @"SOFTWARE\Evritra\NordaDex\";

        /// <summary>
        /// Needs both one keyed registration, chosen through PreferredParameter, and the whole set
        /// of IRegistry registrations.
        /// </summary>
        public class Consumer
        {
            public Consumer([PreferredParameter("x64")] IRegistry preferred, IEnumerable<IRegistry> all)
            {
                Preferred = preferred;
                All = all.ToList();
            }

            public IRegistry Preferred { get; }
            public List<IRegistry> All { get; }
        }

        /// <summary>
        /// Offers two public constructors, one with no parameters and one taking IRegistry, which
        /// the container refuses rather than choosing between them.
        /// </summary>
        public class Ambiguous
        {
            public Ambiguous() { }
            public Ambiguous(IRegistry registry) { }
        }

        [Fact]
        public void Container_resolves_keys_preferred_parameters_and_every_keyed_registration_once()
        {
            var container = new SimpleContainer();
            container.Register<IRegistry, Registry32>("x86");
            container.Register<IRegistry, Registry64>("x64");
            // Consumer is registered as itself so the container builds it and fills both
            // constructor parameters.
            container.Register<Consumer, Consumer>();

            var consumer = container.GetInstance<Consumer>();

            // PreferredParameter("x64") selects the Registry64 registration, although x86 was
            // registered first.
            Assert.IsType<Registry64>(consumer.Preferred);
            // The enumerable holds each keyed registration once: two here, one of them the
            // Registry32.
            Assert.Equal(2, consumer.All.Count);
            Assert.Contains(consumer.All, r => r is Registry32);
            // The constructor received the same object that a keyed lookup returns, and GetService
            // returns the same Consumer as GetInstance, so each registration resolves to a single
            // instance.
            Assert.Same(consumer.Preferred, container.GetInstance<IRegistry>("x64"));
            Assert.Same(consumer, container.GetService(typeof(Consumer)));
            // Registering the same interface again under an existing key throws ArgumentException.
            Assert.Throws<ArgumentException>(() => container.Register<IRegistry, Registry32>("x86"));
        }

        /// <summary>
        /// Static state shared between Gate's constructor and the test's second thread. Entered
        /// signals that construction has begun; Resolver and Resolving describe the other thread.
        /// </summary>
        public class Gate
        {
            public static readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public static Thread Resolver;
            public static volatile bool Resolving;

            /// <summary>Built while its thread holds the container; goes on once the other thread waits for it.</summary>
            public Gate()
            {
                // Releases the resolver thread while this constructor is still running inside the
                // first thread's GetInstance<Outer>.
                Entered.Set();
                // The five-second cap lets construction continue even if the resolver never
                // reaches a wait state; the SpinUntil result is ignored.
                SpinWait.SpinUntil(() => Resolving && (Resolver.ThreadState & ThreadState.WaitSleepJoin) != 0, 5000);
            }
        }

        /// <summary>
        /// Building Outer builds Gate first and then needs every IRegistry, the same set the
        /// resolver thread asks for meanwhile.
        /// </summary>
        public class Outer
        {
            public Outer(Gate gate, IEnumerable<IRegistry> all)
            {
            }
        }

        [Fact]
        public void Container_resolves_every_instance_while_another_thread_builds_a_service_that_takes_them()
        {
            var container = new SimpleContainer();
            container.Register<IRegistry, Registry32>("x86");
            container.Register<Gate, Gate>();
            container.Register<Outer, Outer>();
            // Waits for Gate's constructor, then asks for every IRegistry while the other thread
            // is mid-build. As a background thread it cannot keep the test process alive if it
            // hangs.
            Gate.Resolver = new Thread(() =>
            {
                Gate.Entered.Wait();
                Gate.Resolving = true;
                container.GetAllInstances<IRegistry>();
            }) { IsBackground = true };
            Gate.Resolver.Start();

            // Runs the outer resolution on the thread pool so both waits below can time out
            // instead of blocking the test.
            var outer = Task.Run(() => container.GetInstance<Outer>());

            // Both must finish within fifteen seconds; a timeout means one resolution stayed stuck
            // waiting on the other.
            Assert.True(outer.Wait(15000));
            Assert.True(Gate.Resolver.Join(15000));
        }

        [Fact]
        public void Container_refuses_unregistered_types_and_keys_and_ambiguous_constructors()
        {
            var container = new SimpleContainer();
            container.Register<IRegistry, Registry32>("x86");
            container.Register<Ambiguous, Ambiguous>();

            // A type with no registration, a key never registered and a type with two usable
            // constructors all throw InjectionException. Asking for all instances of an
            // unregistered type gives an empty sequence instead.
            Assert.Throws<InjectionException>(() => container.GetInstance<IHttpClient>());
            Assert.Throws<InjectionException>(() => container.GetInstance<IRegistry>("x64"));
            Assert.Throws<InjectionException>(() => container.GetInstance<Ambiguous>());
            Assert.Empty(container.GetAllInstances<IHttpClient>());
        }

        [Fact]
        public void ServiceLocator_without_a_provider_throws()
        {
            ServiceLocator.SetContainerProvider(null);
            Assert.Throws<InvalidOperationException>(() => ServiceLocator.Current);
        }

        /// <summary>
        /// Test settings for TextFileLogger: Warning and above, three fields joined by two tabs, a
        /// size limit of 40, and a file name pattern in a fresh temp folder whose {0} takes the
        /// file number. IsEnabled is settable so the test can switch logging off midway.
        /// </summary>
        private class LoggerConfiguration : IFileLoggerConfiguration
        {
            public bool IsEnabled { get; set; } = true;
            public LogSeverity LogSeverity { get; set; } = LogSeverity.Warning;
            public string LogFormat => "{0}\t\t{1}\t\t{2}";
            public long LogMaxSize => 40;
            public string FileNameBase { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log_{0}.log");
        }

        [Fact]
        public void Logger_writes_through_TextFileLogger_filters_by_severity_and_rolls_over()
        {
            var container = new SimpleContainer();
            container.Register<IFileLoggerConfiguration, LoggerConfiguration>();
            container.Register<ILogger, TextFileLogger>();
            ServiceLocator.SetContainerProvider(() => container);
            Logger.Initialize();
            // Registrations resolve to single instances, so this is the object the logger holds,
            // and setting IsEnabled below affects the running logger.
            var configuration = (LoggerConfiguration)container.GetInstance<IFileLoggerConfiguration>();

            // Info is below Warning and is dropped. The error text alone is 46 characters, past
            // the limit of 40, so the critical message after it goes to file 2 and file 1 keeps
            // only the error.
            Logger.Info("dropped below the severity");
            Logger.Error("first error with enough text to pass the size");
            Logger.Log(LogSeverity.Critical, "second");
            configuration.IsEnabled = false;
            Logger.Error("dropped while disabled");
            ServiceLocator.SetContainerProvider(null);

            var first = File.ReadAllText(string.Format(configuration.FileNameBase, 1));
            var second = File.ReadAllText(string.Format(configuration.FileNameBase, 2));
            // Each line starts with the severity name and the two-tab separator from LogFormat.
            Assert.StartsWith("Error\t\t", first);
            Assert.Contains("first error", first);
            // Neither the filtered Info nor the error logged while disabled appears in either
            // file.
            Assert.DoesNotContain("dropped", first + second);
            Assert.Contains("Critical\t\t", second);
            Assert.Contains("second", second);
        }

        [Fact]
        public void FileLoggerConfiguration_reads_the_switch_and_severity_from_the_registry()
        {
            var registry = new Registry32();
            // logseverity 1 is read back as Warning, as asserted below.
            registry.Write(RegistryHive.LocalMachine, Root, "log", true);
            registry.Write(RegistryHive.LocalMachine, Root, "logseverity", 1);
            try
            {
                var configuration = new FileLoggerConfiguration(registry);
                Assert.True(configuration.IsEnabled);
                Assert.Equal(LogSeverity.Warning, configuration.LogSeverity);
                Assert.Contains("log_", configuration.FileNameBase);
            }
            finally
            {
                // Removing both values in the finally keeps a failed assertion from leaving
                // logging switched on in the machine hive.
                registry.Delete(RegistryHive.LocalMachine, Root, "log");
                registry.Delete(RegistryHive.LocalMachine, Root, "logseverity");
            }

            // With both values gone, the configuration falls back to logging off at Critical
            // severity.
            var defaults = new FileLoggerConfiguration(registry);
            Assert.False(defaults.IsEnabled);
            Assert.Equal(LogSeverity.Critical, defaults.LogSeverity);
        }

        [Fact]
        public void Registry_writes_reads_and_deletes_values()
        {
            // Uses Registry64 and a Tests subkey under the current user's root.
            var registry = new Registry64();
            var path = Root + "Tests";
            Assert.True(registry.Write(RegistryHive.CurrentUser, path, "text", "value"));
            Assert.True(registry.Write(RegistryHive.CurrentUser, path, "number", 42));
            Assert.True(registry.Write(RegistryHive.CurrentUser, path, "flag", true));

            Assert.True(registry.Read(RegistryHive.CurrentUser, path, "text", out string text));
            Assert.True(registry.Read(RegistryHive.CurrentUser, path, "number", out int number));
            Assert.True(registry.Read(RegistryHive.CurrentUser, path, "flag", out bool flag));
            Assert.Equal(("value", 42, true), (text, number, flag));
            // Reading a missing value returns false rather than throwing.
            Assert.False(registry.Read(RegistryHive.CurrentUser, path, "text-missing", out string _));

            Assert.True(registry.Delete(RegistryHive.CurrentUser, path, "text"));
            Assert.False(registry.Read(RegistryHive.CurrentUser, path, "text", out string _));
            // Deleting from a key that does not exist returns false, and an empty key path makes
            // Write throw ArgumentException.
            Assert.False(registry.Delete(RegistryHive.CurrentUser, Root + "Missing", "text"));
            Assert.Throws<ArgumentException>(() => registry.Write(RegistryHive.CurrentUser, "", "text", "value"));
        }

        [Fact]
        public async Task DataProtectionStorage_round_trips_through_the_credential_store_and_keeps_its_salt()
        {
            // A random key keeps this test's credential entry apart from other runs.
            var key = "test-" + Guid.NewGuid().ToString("N");
            var storage = new DataProtectionStorage(new CredentialStorage(), new Registry32());
            await storage.WriteAsync(key, new List<string> { "a", "b" });

            var missing = false;
            // A second storage over new credential and registry objects reads what the first wrote
            // without raising SaltMissingNotify. So the salt is found again in storage rather than
            // held by the first object.
            var other = new DataProtectionStorage(new CredentialStorage(), new Registry32());
            other.SaltMissingNotify += (s, e) => missing = true;
            Assert.Equal(new[] { "a", "b" }, await other.ReadAsync<List<string>>(key));
            Assert.False(missing);

            await other.DeleteAsync(key);
            // A delete through one instance is seen by the other, whose read then gives null.
            // Writing a null value throws ArgumentException.
            Assert.Null(await storage.ReadAsync<List<string>>(key));
            await Assert.ThrowsAsync<ArgumentException>(() => storage.WriteAsync<string>(key, null));
        }

        [Fact]
        public void CredentialStorage_keeps_values_up_to_its_size_limit()
        {
            var storage = new CredentialStorage();
            var key = "test-" + Guid.NewGuid().ToString("N");

            // 2560 bytes is accepted and one more byte throws. A string write in between replaces
            // the bytes under the same key.
            Assert.True(storage.Write(key, new byte[2560]));
            Assert.True(storage.Write(key, "secret"));
            Assert.True(storage.Read(key, out string value));
            Assert.Equal("secret", value);
            Assert.Throws<ArgumentException>(() => storage.Write(key, new byte[2561]));
            // Delete returns true the first time and false once the key is gone.
            Assert.True(storage.Delete(key));
            Assert.False(storage.Read(key, out string _));
            Assert.False(storage.Delete(key));
        }

        [Fact]
        public async Task TextFileCache_reads_up_to_the_sent_index_and_clears()
        {
            var cache = new TextFileCache("Tests-" + Guid.NewGuid().ToString("N"));
            // A fresh cache name has no data yet, and reading it gives null, not an empty array.
            Assert.Null(await cache.GetMetricsAsync());

            // The empty string is skipped, and later calls append after earlier ones.
            await cache.CacheMetricsAsync("one", "", "two");
            await cache.CacheMetricsAsync("three");
            Assert.Equal(new[] { "one", "two", "three" }, await cache.GetMetricsAsync());

            // With the index at 2, a read returns only the first two entries: one and two.
            await cache.SaveSentMetricsAsync(2);
            Assert.Equal(new[] { "one", "two" }, await cache.GetMetricsAsync());

            // Caching again drops what was sent (past the index) before appending.
            await cache.CacheMetricsAsync("four");
            Assert.Equal(new[] { "one", "two", "four" }, await cache.GetMetricsAsync());

            // After clearing, a read is back to null, as for a cache that never held anything.
            await cache.ClearCacheAsync();
            Assert.Null(await cache.GetMetricsAsync());
        }

        public interface IProbeView : IView
        {
        }

        /// <summary>
        /// Keeps its latest instance in a static field so the test can reach the presenter the form
        /// built. It needs the view and an IHttpClient.
        /// </summary>
        public class ProbePresenter
        {
            public static ProbePresenter Last;

            public ProbePresenter(IProbeView view, IHttpClient httpClient)
            {
                View = view;
                HttpClient = httpClient;
                Last = this;
            }

            public IProbeView View { get; }
            public IHttpClient HttpClient { get; }
        }

        /// <summary>
        /// PresenterBinding names the presenter that MvpForm builds and binds when the form is
        /// constructed.
        /// </summary>
        [PresenterBinding(typeof(ProbePresenter))]
        public class ProbeForm : MvpForm, IProbeView
        {
        }

        /// <summary>
        /// Needs an IRegistry, which the binding test does not register, so this presenter cannot
        /// be built there.
        /// </summary>
        public class UnboundPresenter
        {
            public UnboundPresenter(IProbeView view, IRegistry registry)
            {
            }
        }

        [PresenterBinding(typeof(UnboundPresenter))]
        public class UnboundForm : MvpForm, IProbeView
        {
        }

        [Fact]
        public void MvpForm_binds_its_presenter_to_the_view_and_located_services()
        {
            var container = new SimpleContainer();
            // IRegistry is not registered here, so UnboundPresenter cannot be built while
            // ProbePresenter can.
            container.Register<IHttpClient, NordaDex.Common.Http.CustomHttpClient>();
            container.Register<IFileLoggerConfiguration, LoggerConfiguration>();
            container.Register<ILogger, TextFileLogger>();
            ServiceLocator.SetContainerProvider(() => container);
            Logger.Initialize();
            try
            {
                // A presenter whose service is not registered leaves the form unbound, and the log says so.
                Ui.Run(() => { new UnboundForm().Dispose(); return true; });
                // The failed binding is logged rather than thrown: the form is still created and
                // disposed, and the message lands in log file 1.
                Assert.Contains("Cannot bind the presenter of UnboundForm", File.ReadAllText(string.Format(container.GetInstance<IFileLoggerConfiguration>().FileNameBase, 1)));

                var form = Ui.Run(() => new ProbeForm());
                // The presenter got the form itself as its view and the container's single
                // IHttpClient.
                Assert.Same(form, ProbePresenter.Last.View);
                Assert.Same(container.GetInstance<IHttpClient>(), ProbePresenter.Last.HttpClient);
                // MvpForm.resx sets a blank icon; Mono's default form icon is opaque.
                Assert.Equal(0, form.Icon.ToBitmap().GetPixel(8, 8).A);
                Ui.Run(() => { form.Dispose(); return true; });
            }
            finally
            {
                ServiceLocator.SetContainerProvider(null);
            }
        }
    }
}
