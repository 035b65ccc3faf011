using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// Keeps each server's sign-in key in Windows Credential Manager, so the
    /// key is encrypted by Windows rather than written to a plain settings file.
    /// Credentials are stored per Windows user: each person signs in on their own.
    /// </summary>
    public sealed class WindowsCredentialStore : ITokenStore
    {
        const int CredTypeGeneric = 1;
        const int CredPersistLocalMachine = 2;
        const int ErrorNotFound = 1168;   // ERROR_NOT_FOUND

        readonly string _prefix;

        public WindowsCredentialStore(string prefix = "LanviMex")
        {
            _prefix = prefix;
        }

        /// <summary>
        /// The target name is the prefix, a colon and the lower-cased address without trailing
        /// slashes, so "Srv/" and "SRV" both give "LanviMex:srv". A null address throws here.
        /// </summary>
        string Target(string serverUrl)
        {
            // The key is the server address; trailing slashes and case don't matter.
            return _prefix + ":" + serverUrl.TrimEnd('/').ToLowerInvariant();
        }

        public string Read(string serverUrl)
        {
            if (!CredRead(Target(serverUrl), CredTypeGeneric, 0, out IntPtr ptr))
            {
                // The error code must be read straight after the failed call, before any other
                // interop call can overwrite it. SetLastError on the import is what makes it
                // available.
                int error = Marshal.GetLastWin32Error();
                if (error == ErrorNotFound) return null;     // not signed in to this server
                throw new Win32Exception(error);
            }
            try
            {
                var credential = (NativeCredential)Marshal.PtrToStructure(ptr, typeof(NativeCredential));
                // An empty key reads the same as no credential: not signed in.
                if (credential.CredentialBlobSize == 0) return null;

                byte[] blob = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
                // Write stores the key as UTF-16 with no terminator, and the length comes from
                // CredentialBlobSize. Read and Write must use the same encoding.
                return Encoding.Unicode.GetString(blob);
            }
            finally
            {
                // The buffer from CredRead belongs to Windows and is released with CredFree, even
                // when the copy throws.
                CredFree(ptr);
            }
        }

        public void Write(string serverUrl, string token)
        {
            // A null token throws here. An empty token is stored as a zero-length key, which Read
            // returns as null.
            byte[] blob = Encoding.Unicode.GetBytes(token);
            IntPtr blobPtr = Marshal.AllocHGlobal(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, blobPtr, blob.Length);
                var credential = new NativeCredential
                {
                    Type = CredTypeGeneric,
                    TargetName = Target(serverUrl),
                    CredentialBlobSize = blob.Length,
                    CredentialBlob = blobPtr,
                    Persist = CredPersistLocalMachine,
                    UserName = Environment.UserName,
                    Comment = "LanviMex add-in sign-in"
                };
                // Writing the same target and type again replaces the stored entry, so signing in
                // again overwrites the old key.
                if (!CredWrite(ref credential, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Freed whether the write succeeded or threw.
                Marshal.FreeHGlobal(blobPtr);
            }
        }

        public void Delete(string serverUrl)
        {
            if (!CredDelete(Target(serverUrl), CredTypeGeneric, 0))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound) throw new Win32Exception(error);  // already gone is fine
            }
        }

        // ---- advapi32.dll ----

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NativeCredential
        {
            /// <summary>
            /// The field order and sizes must match the Windows CREDENTIALW structure. LastWritten
            /// holds its 64-bit FILETIME as one field.
            /// </summary>
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredWrite(ref NativeCredential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        static extern void CredFree(IntPtr buffer);
    }
}
