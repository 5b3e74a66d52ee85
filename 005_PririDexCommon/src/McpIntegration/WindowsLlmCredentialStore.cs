using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PririDex.McpIntegration;

/// <summary>
/// Reads generic credentials from the Windows Credential Manager. Elsewhere there is no such store,
/// so every target reads as missing.
/// </summary>
public sealed class WindowsLlmCredentialStore : ILlmCredentialStore
{
    private const int GenericCredentialType = 1;
    private const int ErrorNotFound = 1168;

    public string? Read(string target)
    {
        LlmCredentialTarget.ValidateValue(target);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        if (!CredRead(target, GenericCredentialType, 0, out IntPtr handle))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return null;
            }

            throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(handle);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return null;
            }

            byte[] blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            CredFree(handle);
        }
    }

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

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
