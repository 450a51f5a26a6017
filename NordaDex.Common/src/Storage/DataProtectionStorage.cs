using NordaDex.Common.Utilities;
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Registry;
using NordaDex.Core.Storage;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NordaDex.Common.Storage
{
    public class DataProtectionStorage : IDataProtectionStorage
    {
        public event EventHandler SaltMissingNotify;

        // The subdirectory under the localappdata
        private readonly string dataDir = $@"Evritra\NordaDex\DataProtection\";
        private readonly ICredentialStorage credentialStorage;
        private readonly IRegistry registry;

        private const string DATA_PROTECTION_REGISTRY_KEY = "HasSalt";
        private const string DATA_PROTECTION_CREDENTIAL_KEY = "NordaDex.DataProtection";
        private readonly string rootPath;
        private byte[] salt = null;
        private readonly object saltLock = new object();

        public DataProtectionStorage(ICredentialStorage credentialStorage, [PreferredParameterAttribute("x86")]IRegistry registry)
        {
            this.credentialStorage = credentialStorage;
            this.registry = registry;
            rootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dataDir);
        }

        /// <summary>
        /// Write data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">the file name under the data directory</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task WriteAsync<T>(string key, T data)
        {
            ParamsDetection.Detect(key, nameof(key));
            ParamsDetection.Detect(data, nameof(data));
            var toBeProtected = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(data));
            if (toBeProtected == null || toBeProtected.Length == 0)
            {
                throw new ArgumentException(nameof(data), $"{nameof(data)} cannot be empty.");
            }

            var encrypted = ProtectedData.Protect(toBeProtected, GetSalt(), DataProtectionScope.CurrentUser);
            using (var fileStream = new FileStream(GetFileFullName(key), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                await fileStream.WriteAsync(encrypted, 0, encrypted.Length);
            }
        }

        /// <summary>
        /// Read the data persistent with the key
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">the file name under the data directory</param>
        /// <returns></returns>
        public async Task<T> ReadAsync<T>(string key)
        {
            ParamsDetection.Detect(key, nameof(key));
            var path = GetFileFullName(key);
            if (!File.Exists(path))
            {
                return default(T);
            }
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var encrypted = new byte[fileStream.Length];
                await fileStream.ReadAsync(encrypted, 0, encrypted.Length);

                var decrypted = ProtectedData.Unprotect(encrypted, GetSalt(), DataProtectionScope.CurrentUser);

                return JsonConvert.DeserializeObject<T>(Encoding.Unicode.GetString(decrypted));
            }
        }

        /// <summary>
        /// Delete the file
        /// </summary>
        /// <param name="key">the key to find the file.</param>
        /// <returns></returns>
        public Task DeleteAsync(string key)
        {
            ParamsDetection.Detect(key, nameof(key));
            var path = GetFileFullName(key);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return Task.CompletedTask;
        }

        private string GetFileFullName(string key)
        {
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }

            return rootPath + key;
        }

        private byte[] GetSalt()
        {
            lock (saltLock)
            {
                if (this.salt != null)
                {
                    return salt;
                }

                // retrieve salt from creidential store
                if (!credentialStorage.Read(DATA_PROTECTION_CREDENTIAL_KEY, out salt))
                {
                    // check got salt from registry
                    registry.Read(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, DATA_PROTECTION_REGISTRY_KEY, out bool isHasSalt);
                    // if got it, Salt is inconsitent, notify the caller to change the salt.
                    if (isHasSalt == true)
                    {
                        Logger.Info("Salt is lost, so call saltMissingNotify and generate a new salt.");
                        SaltMissingNotify?.Invoke(this, EventArgs.Empty);
                    }

                    // set salt
                    salt = Guid.NewGuid().ToByteArray();
                    if (!credentialStorage.Write(DATA_PROTECTION_CREDENTIAL_KEY, salt))
                    {
                        // Delete the rootPath folder, or this failure will be in a bad loop.
                        //    write salt which will succeed
                        //    call saltMissingNotify
                        //    Get this failure, and get the salt, write salt,, get this rule. and so on.
                        if (Directory.Exists(rootPath)) Directory.Delete(rootPath, true);

                        string errorInfo = "Unknown issue: Write keyDATA_PROTECTION_CREDENTIAL_KEY in credentials failed. value is NordaDex.DataProtection";
                        Logger.Error(errorInfo);
                        throw new CredentialWriteFailureException(errorInfo);
                    }

                    // Save in the registry
                    // We always write in the checking in case that the credentials is accidently deleted but the registry is not deleted.
                    if (!registry.Write(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, DATA_PROTECTION_REGISTRY_KEY, true))
                    {
                        Logger.Info("Unknown issue: Write keyDATA_PROTECTION_REGISTRY_KEY in registry failed.");
                    };
                }
            }

            return salt;
        }
    }
}
