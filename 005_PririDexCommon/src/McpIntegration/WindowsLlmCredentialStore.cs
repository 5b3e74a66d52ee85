/*
 * Implements ILlmCredentialStore by calling CredReadW, CredWriteW, CredDeleteW and CredFree in
 * advapi32. Each public method validates the target name first, so an invalid name throws on every
 * platform, even before the Windows check. Secrets are stored as UTF-16 bytes in both directions.
 * Native buffers are released in finally blocks. A not-found error maps to null or false, and any
 * other Win32 error is thrown as Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PririDex.McpIntegration;

/// <summary>
/// Reads, writes and deletes generic credentials in the Windows Credential Manager. Elsewhere there
/// is no such store: every target reads as missing, nothing can be written, nothing is deleted.
/// </summary>
public sealed class WindowsLlmCredentialStore : ILlmCredentialStore
{
    /// <summary>
    /// Read, Write and Delete all pass this type, so the three calls address the same generic
    /// entry.
    /// </summary>
    private const int GenericCredentialType = 1;
    /// <summary>
    /// ERROR_NOT_FOUND: the one failure that is turned into a normal result instead of an
    /// exception.
    /// </summary>
    private const int ErrorNotFound = 1168;
    /// <summary>
    /// CRED_PERSIST_LOCAL_MACHINE: the entry is kept for this user on this computer beyond the
    /// current logon session.
    /// </summary>
    private const int PersistLocalMachine = 2;

    public string? Read(string target)
    {
        LlmCredentialTarget.ValidateValue(target);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        if (!CredRead(target, GenericCredentialType, 0, out IntPtr handle))
        {
            // This only returns a meaningful code because the import sets SetLastError = true, and
            // it must be read right after the failed call.
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return null;
            }

            throw new Win32Exception(error);
        }

        try
        {
            // The struct's pointers still lead into the native buffer, so the blob has to be
            // copied out before CredFree runs.
            var credential = Marshal.PtrToStructure<NativeCredential>(handle);
            // A zero-length blob reads as missing, so a secret written as "" comes back as null,
            // not as an empty string.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return null;
            }

            byte[] blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            // This matches the encoding used in Write; for example, "ab" was stored as 4 bytes and
            // decodes back to "ab".
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            // This releases the buffer that CredRead allocated, even when the struct read or the
            // copy throws.
            CredFree(handle);
        }
    }

    public void Write(string target, string secret)
    {
        LlmCredentialTarget.ValidateValue(target);
        ArgumentNullException.ThrowIfNull(secret);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Windows Credential Manager is only available on Windows.");
        }

        // UTF-16LE, two bytes per char: a 10-char secret becomes a 20-byte blob.
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        IntPtr targetName = Marshal.StringToHGlobalUni(target);
        // These unmanaged copies are needed because NativeCredential holds raw pointers. Both are
        // freed only after CredWrite has returned.
        IntPtr blobPointer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, blobPointer, blob.Length);
            var credential = new NativeCredential
            {
                Type = GenericCredentialType,
                TargetName = targetName,
                CredentialBlobSize = blob.Length,
                CredentialBlob = blobPointer,
                Persist = PersistLocalMachine,
            };
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blobPointer);
            Marshal.FreeHGlobal(targetName);
        }
    }

    public bool Delete(string target)
    {
        LlmCredentialTarget.ValidateValue(target);
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (CredDelete(target, GenericCredentialType, 0))
        {
            return true;
        }

        int error = Marshal.GetLastWin32Error();
        // Deleting a missing entry returns false; every other error code throws.
        return error == ErrorNotFound ? false : throw new Win32Exception(error);
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native CREDENTIALW. Pointer-sized fields
    /// follow the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeCredential
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    /// <summary>
    /// CharSet.Unicode marshals the string as UTF-16, as the W entry point expects.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);
}
