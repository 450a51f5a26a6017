using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using NordaDex.Common.Native;
using NordaDex.Common.Utilities;
using NordaDex.Core.Storage;
using static NordaDex.Common.Native.NativeAPIs;

namespace NordaDex.Common.Storage
{
    /// <summary>
    /// Using the win32 API CredWrite, CredRead are used to persist sensitive information
    /// </summary>
    public class CredentialStorage : ICredentialStorage
    {
        private const int CRED_MAX_CREDENTIAL_VALUE_SIZE = 2560;
        /// <summary>
        /// CRED_TYPE_GENERIC
        /// Generic/web credentials.
        /// </summary>
        private const int GENERIC_TYPE = 1;

        /// <summary>
        /// Suffix appended to every key, built from the account domain name of the current user.
        /// </summary>
        private readonly string sessionID = $".{Environment.UserDomainName}";

        /// <summary>
        /// Write string
        /// </summary>
        /// <param name="key">persist with key</param>
        /// <param name="value">the string to be persisted.</param>
        /// <returns></returns>
        public bool Write(string key, string value)
        {
            ParamsDetection.Detect(key, nameof(key));
            ParamsDetection.Detect(value, nameof(value));

            return Write(key, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Write bytes.
        /// </summary>
        /// <param name="key">persist with key</param>
        /// <param name="buffer">the bytes to be persisted.</param>
        /// <returns></returns>
        public bool Write(string key, byte[] buffer)
        {
            ParamsDetection.Detect(key, nameof(key));
            ParamsDetection.Detect(buffer, nameof(buffer));

            if (buffer.Length > CRED_MAX_CREDENTIAL_VALUE_SIZE)
            {
                throw new ArgumentException($"{nameof(buffer)} length cannot be exceed {CRED_MAX_CREDENTIAL_VALUE_SIZE}.", nameof(buffer));
            }

            var pCredentialBlob = Marshal.AllocHGlobal(buffer.Length);
            try
            {
                Marshal.Copy(buffer, 0, pCredentialBlob, buffer.Length);
                var credential = new NativeAPIs.Credential
                {
                    type = GENERIC_TYPE,
                    targetName = key + sessionID,
                    credentialBlob = pCredentialBlob,
                    credentialBlobSize = buffer.Length,
                    persist = (int)CredentialPersistence.LocalMachine,
                    attributeCount = 0
                };

                return NativeAPIs.CredWrite(ref credential, 0);

            }
            finally
            {
                if (!pCredentialBlob.Equals(IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(pCredentialBlob);
                }
            }
        }


        /// <summary>
        /// Read string
        /// </summary>
        /// <param name="key">the key used to persist the string</param>
        /// <param name="value">the string persisted with the key</param>
        /// <returns></returns>
        public bool Read(string key, out string value)
        {
            ParamsDetection.Detect(key, nameof(key));
            value = string.Empty;

            if (Read(key, out byte[] buffer))
            {
                value = Encoding.UTF8.GetString(buffer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read bytes
        /// </summary>
        /// <param name="key">the key used to persist the bytes</param>
        /// <param name="buffer">the bytes persisted with the key</param>
        /// <returns></returns>
        public bool Read(string key, out byte[] buffer)
        {
            ParamsDetection.Detect(key, nameof(key));
            buffer = null;
            IntPtr pCredential = IntPtr.Zero;
            try
            {
                if (CredRead(key + sessionID, CredType.Generic, 0, out pCredential))
                {
                    var cred = (Credential)Marshal.PtrToStructure(pCredential, typeof(Credential));
                    buffer = new byte[cred.credentialBlobSize];
                    Marshal.Copy(cred.credentialBlob, buffer, 0, cred.credentialBlobSize);

                    return true;
                }

                return false;
            }
            finally
            {
                if (!pCredential.Equals(IntPtr.Zero))
                {
                    CredFree(pCredential);
                }
            }
        }

        /// <summary>
        /// Delete key value in the windows credential
        /// </summary>
        /// <param name="key">the key</param>
        /// <returns></returns>
        public bool Delete(string key)
        {
            ParamsDetection.Detect(key, nameof(key));
            return CredDelete(key + sessionID, CredType.Generic, 0);
        }
    }
}
