/*
 * Shared helpers for the tests: one UI thread with an owner form, containers set up as the
 * plug-ins expect, clearing protected storage, uninstall registry entries and store package
 * folders. Tests call Containers.Plugins each time they build a library, which also points the
 * service locator and metrics at that container. Packages.Add builds the package folders that the
 * store-package tests list and launch.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NordaDex.Common.Ioc;
using NordaDex.Common.Metrics;
using NordaDex.Common.Registry;
using NordaDex.Common.Storage;
using NordaDex.Core.Ioc;
using NordaDex.Core.Metrics;
using NordaDex.Core.Registry;
using NordaDex.Core.Storage;

namespace NordaDex.Tests
{
    /// <summary>
    /// One UI thread for the whole run, with an open owner form, as the program has its main window.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on first use; Lazy's default mode runs the factory once even when several
        /// threads ask at the same time.
        /// </summary>
        private static readonly Lazy<Form> Owner = new Lazy<Form>(() =>
        {
            Form form = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new Form { Text = "Owner", ShowInTaskbar = false };
                // Signalled on Shown, once the form's handle exists, so Invoke and BeginInvoke
                // work as soon as Value returns.
                form.Shown += (s, e) => ready.Set();
                Application.Run(form);
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment for its message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return form;
        });

        /// <summary>
        /// Queues the action on the UI thread and returns without waiting.
        /// </summary>
        public static void Post(Action action) => Owner.Value.BeginInvoke(action);

        /// <summary>
        /// Blocks until func has run on the UI thread and returns its result.
        /// </summary>
        public static T Run<T>(Func<T> func) => (T)Owner.Value.Invoke(func);

        /// <summary>The open form of that type once one is open, or null after ten seconds.</summary>
        public static T WaitForForm<T>() where T : Form
        {
            T form = null;
            // Application.OpenForms is read on the UI thread; the assignment keeps the last form
            // found so it can be returned.
            StandIns.WaitFor(() => (form = Run(() => Application.OpenForms.OfType<T>().FirstOrDefault())) != null);
            return form;
        }
    }

    /// <summary>
    /// A container holding the infrastructure that Program.ContainerInit registers for the plug-ins,
    /// set as the service locator's, with the metrics facade on it and play metrics enabled.
    /// </summary>
    internal static class Containers
    {
        public static SimpleContainer Plugins()
        {
            var container = new SimpleContainer();
            // Two registry views, registered under the names x86 and x64.
            container.Register<IRegistry, Registry32>("x86");
            container.Register<IRegistry, Registry64>("x64");
            container.Register<Core.Http.IHttpClient, Common.Http.CustomHttpClient>();
            container.Register<ICredentialStorage, CredentialStorage>();
            container.Register<IDataProtectionStorage, DataProtectionStorage>();
            container.Register<IMetricsCollector, ArenaMetricsCollector>();
            container.Register<IMetricsCollector, UpeMetricsCollector>("upe");
            // Each call replaces the locator's container, so code resolving through ServiceLocator
            // gets the newest one.
            ServiceLocator.SetContainerProvider(() => container);
            MetricsCollector.Initialize();
            container.GetInstance<IMetricsCollector>("upe").Enable();
            return container;
        }

        /// <summary>Deletes what protected storage keeps under these keys.</summary>
        public static void ClearStorage(params string[] keys)
        {
            foreach (var key in keys)
            {
                // Each key is one file under the local-data DataProtection folder; File.Delete
                // does not throw when that file is absent.
                File.Delete(StandIns.LocalData("Evritra", "NordaDex", "DataProtection", key));
            }
        }
    }

    internal static class Uninstall
    {
        /// <summary>
        /// Subkey path under HKLM, ending in a backslash so the entry name can be appended
        /// directly.
        /// </summary>
        private const string Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static void Add(string name, string installLocation, string uninstallString)
        {
            // Opens the 32-bit view of HKLM; CreateSubKey also opens an existing key, so adding a
            // name again overwrites its values.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(Path + name))
            {
                key.SetValue("InstallLocation", installLocation);
                key.SetValue("UninstallString", uninstallString);
            }
        }

        public static void Remove(string name)
        {
            // Passing false makes removing a missing entry a no-op instead of an error.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree(Path + name, false);
        }
    }
}

namespace NordaDex.Tests
{
    /// <summary>Store packages under the WinRT stand-in's package root, as stubs/setup.sh makes them.</summary>
    internal static class Packages
    {
        /// <summary>
        /// The NORDADEX_PACKAGE_ROOT environment variable overrides the default under
        /// StandIns.State.
        /// </summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("NORDADEX_PACKAGE_ROOT") ?? Path.Combine(StandIns.State, "WindowsApps");

        /// <summary>Adds a package (folder Name_Version_x64__PublisherId) whose executable is the client stand-in.</summary>
        public static string Add(string name, string version, string displayName, string executable)
        {
            var folder = Path.Combine(Root, $"{name.Split('_')[0]}_{version}_x64__{name.Split('_')[1]}");
            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            // Overwriting lets the same package be added again into its existing folder.
            File.Copy(Path.Combine(StandIns.RepositoryRoot, "stubs/clients/bin/Debug/StandInClient.exe"), Path.Combine(folder, executable), true);
            // An empty signature file is enough for the package to be listed as store-signed.
            File.WriteAllBytes(Path.Combine(folder, "AppxSignature.p7x"), new byte[0]);
            // The logo is copied from the first existing folder matching that pattern; if there is
            // none, indexing [0] throws.
            File.Copy(Path.Combine(Directory.GetDirectories(Root, "Microsoft.GamingApp_*")[0], "Assets", "StoreLogo.png"), Path.Combine(folder, "Assets", "StoreLogo.png"), true);
            // A minimal manifest with one application; DisplayName becomes the listed name and
            // Logo points at the copied image.
            File.WriteAllText(Path.Combine(folder, "AppxManifest.xml"),
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                $"<Properties><DisplayName>{displayName}</DisplayName><Logo>Assets\\StoreLogo.png</Logo></Properties>" +
                $"<Applications><Application Id=\"App\" Executable=\"{executable}\" /></Applications></Package>");
            return folder;
        }

        /// <summary>
        /// Keeps only log lines starting with the executable name, since several executables may
        /// share one folder.
        /// </summary>
        public static string[] Launches(string folder, string executable) =>
            File.Exists(Path.Combine(folder, "launches.log")) ? File.ReadAllLines(Path.Combine(folder, "launches.log")).Where(l => l.StartsWith(executable)).ToArray() : new string[0];
    }
}
