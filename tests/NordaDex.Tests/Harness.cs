using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        private static readonly Lazy<Form> Owner = new Lazy<Form>(() =>
        {
            Form form = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new Form { Text = "Owner", ShowInTaskbar = false };
                form.Shown += (s, e) => ready.Set();
                Application.Run(form);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return form;
        });

        public static void Post(Action action) => Owner.Value.BeginInvoke(action);

        public static T Run<T>(Func<T> func) => (T)Owner.Value.Invoke(func);

        /// <summary>The open form of that type once one is open, or null after ten seconds.</summary>
        public static T WaitForForm<T>() where T : Form
        {
            T form = null;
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
            container.Register<IRegistry, Registry32>("x86");
            container.Register<IRegistry, Registry64>("x64");
            container.Register<Core.Http.IHttpClient, Common.Http.CustomHttpClient>();
            container.Register<ICredentialStorage, CredentialStorage>();
            container.Register<IDataProtectionStorage, DataProtectionStorage>();
            container.Register<IMetricsCollector, ArenaMetricsCollector>();
            container.Register<IMetricsCollector, UpeMetricsCollector>("upe");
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
                File.Delete(StandIns.LocalData("Evritra", "NordaDex", "DataProtection", key));
            }
        }
    }

    internal static class Uninstall
    {
        private const string Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static void Add(string name, string installLocation, string uninstallString)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(Path + name))
            {
                key.SetValue("InstallLocation", installLocation);
                key.SetValue("UninstallString", uninstallString);
            }
        }

        public static void Remove(string name)
        {
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree(Path + name, false);
        }
    }

    internal static class Tasks
    {
        /// <summary>The task's result, failing the test after thirty seconds.</summary>
        public static T Within<T>(Task<T> task)
        {
            if (!task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException();
            }

            return task.Result;
        }
    }
}
