/*
 * The Windows credential store calls (advapi32, Unicode entry points) and the CREDENTIALW layout
 * that CredentialStorage passes to them.
 */
using System;
using System.Runtime.InteropServices;

namespace NordaDex.Common.Native
{
    internal static class NativeAPIs
    {
        /// <summary>
        /// Sequential layout in CREDENTIALW field order lets the struct be passed by ref to
        /// CredWrite; CharSet.Unicode marshals the string fields as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct Credential
        {
            public int flags;
            public int type;
            public string targetName;
            public string comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME lastWritten;
            /// <summary>
            /// The secret is held as an unmanaged pointer plus its byte count, not as a managed
            /// array, so the two fields must agree.
            /// </summary>
            public int credentialBlobSize;
            public IntPtr credentialBlob;
            public int persist;
            public int attributeCount;
            public IntPtr attributes;
            public string targetAlias;
            public string userName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredWrite([In] ref Credential credential, [In] int flags);

        /// <summary>
        /// On success the out pointer refers to memory allocated by the credential store, which
        /// must be passed to CredFree once read; with SetLastError, a false return leaves the Win32
        /// error for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredRead(string target, CredType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        internal static extern void CredFree([In] IntPtr buffer);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredDelete(string target, CredType type, int flags);
    }
}
