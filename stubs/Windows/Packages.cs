/*
 * Stand-in for WinRT's package store (Windows.Management.Deployment, Windows.ApplicationModel):
 * the installed packages are the folders under one package root, named as WindowsApps folders are
 * (Name_Version_Arch_ResourceId_PublisherId, family name Name_PublisherId), each with an
 * AppxManifest.xml that gives the display name, logo, executable and the protocols it handles, and
 * an AppxSignature.p7x when it was signed for the store. The
 * root is the NORDADEX_PACKAGE_ROOT setting, by default WindowsApps under the user's data folder.
 * An app list entry's launch starts the package's executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Storage;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        internal static string Root => Environment.GetEnvironmentVariable("NORDADEX_PACKAGE_ROOT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsApps");

        /// <summary>
        /// The current user's packages for an empty security id; Linux keeps no other users' packages.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            if (!string.IsNullOrEmpty(userSecurityId) || !Directory.Exists(Root))
            {
                return Enumerable.Empty<Package>();
            }

            return Directory.GetDirectories(Root).Select(Package.Load).Where(package => package != null).ToList();
        }
    }
}

namespace Windows.ApplicationModel
{
    public enum PackageSignatureKind
    {
        None,
        Developer,
        Enterprise,
        Store,
        System
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public string FamilyName { get; internal set; }

        public string FullName { get; internal set; }

        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        private static readonly XNamespace Foundation = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
        private static readonly XNamespace Uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10";

        public PackageId Id { get; private set; }

        public string DisplayName { get; private set; }

        public Uri Logo { get; private set; }

        public StorageFolder InstalledLocation { get; private set; }

        public bool IsFramework { get; private set; }

        public bool IsResourcePackage { get; private set; }

        /// <summary>Store for a package that carries its signature (AppxSignature.p7x), Developer for one registered unsigned.</summary>
        public PackageSignatureKind SignatureKind => File.Exists(Path.Combine(InstalledLocation.Path, "AppxSignature.p7x"))
            ? PackageSignatureKind.Store
            : PackageSignatureKind.Developer;

        internal string Executable { get; private set; }

        internal IReadOnlyList<string> Protocols { get; private set; }

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync()
        {
            IReadOnlyList<AppListEntry> entries = Executable == null ? new AppListEntry[0] : new[] { new AppListEntry(this) };
            return Task.FromResult(entries);
        }

        internal bool Start(string arguments)
        {
            if (Executable == null || !File.Exists(Executable))
            {
                return false;
            }

            Process.Start(new ProcessStartInfo(Executable, arguments) { UseShellExecute = false, WorkingDirectory = InstalledLocation.Path })?.Dispose();
            return true;
        }

        /// <summary>The package in that folder, or null when the name or manifest is not a package's.</summary>
        internal static Package Load(string folder)
        {
            var parts = Path.GetFileName(folder).Split('_');
            var manifestPath = Path.Combine(folder, "AppxManifest.xml");
            if (parts.Length != 5 || !File.Exists(manifestPath))
            {
                return null;
            }

            try
            {
                var manifest = XDocument.Load(manifestPath).Root;
                var properties = manifest.Element(Foundation + "Properties");
                var application = manifest.Element(Foundation + "Applications")?.Element(Foundation + "Application");
                var numbers = parts[1].Split('.').Select(ushort.Parse).Concat(new ushort[4]).ToArray();
                string InFolder(string relative) => relative == null ? null : Path.Combine(folder, relative.Replace('\\', '/'));

                return new Package
                {
                    Id = new PackageId
                    {
                        FamilyName = parts[0] + "_" + parts[4],
                        FullName = Path.GetFileName(folder),
                        Version = new PackageVersion { Major = numbers[0], Minor = numbers[1], Build = numbers[2], Revision = numbers[3] }
                    },
                    DisplayName = (string)properties?.Element(Foundation + "DisplayName"),
                    Logo = InFolder((string)properties?.Element(Foundation + "Logo")) is string logo ? new Uri(logo) : null,
                    InstalledLocation = new StorageFolder(folder),
                    IsFramework = (bool?)properties?.Element(Foundation + "Framework") == true,
                    IsResourcePackage = parts[3].Length > 0,
                    Executable = InFolder((string)application?.Attribute("Executable")),
                    Protocols = manifest.Descendants(Uap + "Protocol").Select(p => (string)p.Attribute("Name")).ToList()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        private readonly Package package;

        internal AppListEntry(Package package) => this.package = package;

        public Task<bool> LaunchAsync() => Task.Run(() => package.Start(string.Empty));
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
    }
}
