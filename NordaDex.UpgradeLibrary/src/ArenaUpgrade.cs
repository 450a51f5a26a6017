/*
 * Checks a remote upgrade manifest and runs a mandatory installer when the running application is
 * older than the manifest's version. GetLatestVersion downloads the XML without caching and
 * accepts it only if the certificate validator reports it trusted. It then deserializes it and,
 * when its mandatory version differs from the stored one, downloads the installer before storing
 * the manifest. Upgrade(true) later takes the stored installer path, clears the manifest, checks
 * the installer's signature, launches it silently and exits the process. Every read and write of
 * the stored manifest happens under one lock, and Upgrade has nothing to install until
 * GetLatestVersion has stored a manifest.
 */
using NordaDex.Core.Logging;
using Evritra.CertificateValidation;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace NordaDex.UpgradeLibrary
{
    public class ArenaUpgrade : IUpgrade
    {
        #region Field
        private const string UPGRADE_URL = "https://updates.example/Arena/Upgrade.xml";
        /// <summary>
        /// Guards upgradeXml, since GetLatestVersion runs on a pool thread and may overlap Upgrade
        /// or CurrentUpgradeInfo.
        /// </summary>
        private readonly object upgradeXmlLock = new object();
        /// <summary>
        /// Last accepted manifest whose installer is already on disk; null before the first
        /// accepted check and again after Upgrade takes its path.
        /// </summary>
        private UpgradeXml upgradeXml;
        #endregion

        public async Task<UpgradeInfo> GetLatestVersion()
        {
            // The whole check runs on the thread pool, and every path, failures included, ends by
            // returning CurrentUpgradeInfo built from whatever manifest is stored.
            return await Task.Run(async () =>
            {
                try
                {
                    string xmlContent;
                    // NoCacheNoStore makes each check fetch the manifest fresh instead of from a
                    // cache.
                    using (var client = new WebClient()
                    {
                        CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore)
                    })
                    {
                        Logger.Info("Start to get upgrade.xml");
                        xmlContent = await client.DownloadStringTaskAsync(UPGRADE_URL);
                        Logger.Info("Got install.xml");
                    }

                    // An untrusted manifest is dropped and the result from the previously stored
                    // manifest is returned unchanged.
                    if (!CertificateValidateXml(xmlContent))
                    {
                        return CurrentUpgradeInfo;
                    }

                    XmlSerializer serializer = new XmlSerializer(typeof(UpgradeXml));
                    using (StringReader stringReader = new StringReader(xmlContent))
                    {
                        // A null XmlResolver keeps the reader from fetching external entities or
                        // DTDs named in the downloaded text.
                        using (XmlReader xmlReader = new XmlTextReader(stringReader) { XmlResolver = null })
                        {

                            var newUpgradeXml = serializer.Deserialize(xmlReader) as UpgradeXml;
                            lock (upgradeXmlLock)
                            {
                                // An equal mandatory version means its installer is already
                                // downloaded, so nothing is fetched again: stored "2.1" and
                                // fetched "2.1" return at once, while stored null and fetched
                                // "2.1" go on.
                                if (upgradeXml?.MandatoryVersion == newUpgradeXml?.MandatoryVersion)
                                {
                                    return CurrentUpgradeInfo;
                                }
                            }

                            // MandatoryDownloadUri builds a new Uri from MandatoryUrl, so a
                            // missing or malformed URL throws here into the catch below and leaves
                            // the stored manifest unchanged.
                            if (newUpgradeXml?.MandatoryDownloadUri != null)
                            {
                                // The download is awaited outside the lock, and the manifest is
                                // stored only after its installer file exists locally, so Upgrade
                                // always finds a path with it.
                                newUpgradeXml.MandatoryPath = await DownloadAsync(newUpgradeXml.MandatoryDownloadUri);

                                lock (upgradeXmlLock)
                                {
                                    upgradeXml = newUpgradeXml;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network, validation, parse and download failures are logged here instead of
                    // reaching the caller.
                    Logger.Exception("Can't get upgrade info", ex);
                }

                return CurrentUpgradeInfo;
            });
        }

        public async Task Upgrade(bool mandatory)
        {
            if (!mandatory)
            {
                return;
            }

            try
            {
                string path;
                lock (upgradeXmlLock)
                {
                    if (string.IsNullOrEmpty(upgradeXml?.MandatoryPath))
                    {
                        return;
                    }

                    path = upgradeXml.MandatoryPath;
                    // Clearing the manifest under the lock makes a repeated or concurrent Upgrade
                    // call find no path and return, and makes the next GetLatestVersion treat any
                    // non-null fetched version as new.
                    upgradeXml = null;
                }

                // Runs outside the lock; if the installer is accepted, the process exits and this
                // call does not return.
                await InstallAsync(path);
            }
            catch (Exception ex)
            {
                Logger.Exception("Can't install", ex);
            }
        }

        private async Task InstallAsync(string path)
        {
            await Task.Run(async () =>
            {
                // A missing or untrusted installer is only logged by ValidationInstaller, and the
                // application keeps running.
                if (!ValidationInstaller(path))
                {
                    return;
                }

                var info = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    Arguments = "/silent"
                };
                Logger.Info("Installer: start to install");
                Process.Start(info);

                // After a one-second pause the current process ends with exit code 0 while the
                // started installer keeps running.
                await Task.Delay(1000);
                Environment.Exit(0);
            });
        }

        private async Task<string> DownloadAsync(Uri downloadUri)
        {
            // Installers go under LocalApplicationData\Evritra\NordaDex\Installer, created on
            // first use.
            var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\NordaDex", "Installer");

            if (!Directory.Exists(localFolder))
            {
                Directory.CreateDirectory(localFolder);
            }

            var fileUri = downloadUri.AbsolutePath;
            // The file name is the last segment of the URL path, e.g. "/files/Setup_2.1.exe" gives
            // "Setup_2.1.exe"; AbsolutePath leaves out any query string.
            var targetFile = Path.Combine(localFolder, fileUri.Substring(fileUri.LastIndexOf('/') + 1));
            // An existing file with that name is reused without downloading again; its signature
            // is checked only at install time.
            if (!File.Exists(targetFile))
            {
                // Downloading to a uniquely named temp file and renaming afterwards keeps a
                // partial download from sitting under the target name.
                var tempFile = Path.Combine(localFolder, Guid.NewGuid().ToString() + ".tmp");
                using (var client = new WebClient()
                {
                    CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore)
                })
                {
                    Logger.Info("Start to download installer");
                    await client.DownloadFileTaskAsync(downloadUri, tempFile);
                    Logger.Info("Download installer completed");
                }

                File.Move(tempFile, targetFile);
            }

            return targetFile;
        }

        /// <summary>
        /// Returns true only for an existing file the signature validator reports as Trusted; each
        /// failure is logged.
        /// </summary>
        private bool ValidationInstaller(string path)
        {
            if (!File.Exists(path))
            {
                Logger.Error("Installer: installer is not exist");
                return false;
            }

            if (FileValidator.GetTrustStatus(path) != TrustStatus.Trusted)
            {
                Logger.Error("Installer: Digital Signature is UnValid");
                return false;
            }

            return true;
        }

        /// <summary>
        /// LoadXml throws on malformed text, which GetLatestVersion's catch handles; whitespace is
        /// preserved so the checked document matches the downloaded text exactly.
        /// </summary>
        private bool CertificateValidateXml(string xmlContent)
        {
            var xmlFileValidator = new XMLFileValidator();
            var upgradeXmlDocument = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };

            upgradeXmlDocument.LoadXml(xmlContent);
            return xmlFileValidator.GetTrustStatus(upgradeXmlDocument) == TrustStatus.Trusted;
        }

        private UpgradeInfo CurrentUpgradeInfo
        {
            get
            {
                lock (upgradeXmlLock)
                {
                    return new UpgradeInfo
                    {
                        Mandatory = new UpgradeVersion
                        {
                            HasUpgrade = Assembly.GetEntryAssembly().GetName().Version < upgradeXml?.MandatoryLastVersion,
                            Version = upgradeXml?.MandatoryVersion
                        }
                    };
                }
            }
        }

    }
}
