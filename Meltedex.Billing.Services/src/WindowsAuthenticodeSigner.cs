/*
 * Returns a file's signing-certificate subject name only after WinVerifyTrust accepts its
 * Authenticode signature under the generic verify policy, with no UI and no revocation lookup.
 * SignerOf runs Verify first and reads the certificate from the file only when that succeeds. It
 * returns null on non-Windows systems, on a failed check, or when reading the certificate throws.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Meltedex.Billing.Services;

/// <summary>Reads the publisher of a file whose Authenticode signature is valid, without revocation lookup.</summary>
public sealed class WindowsAuthenticodeSigner : IAuthenticodeSigner
{
    /// <summary>
    /// Field order and types mirror the native structure because it is marshalled sequentially, so
    /// reordering fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;

        public IntPtr pPolicyCallbackData;

        public IntPtr pSIPClientData;

        public uint dwUIChoice;

        public uint fdwRevocationChecks;

        public uint dwUnionChoice;

        public IntPtr pFile;

        public uint dwStateAction;

        public IntPtr hWVTStateData;

        public IntPtr pwszURLReference;

        public uint dwProvFlags;

        public uint dwUIContext;

        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>The signing certificate's simple name, or <c>null</c> when unsigned or untrusted.</summary>
    public string? SignerOf(string path)
    {
        if (!OperatingSystem.IsWindows() || !Verify(path))
            return null;
        try
        {
            using X509Certificate signed = X509Certificate.CreateFromSignedFile(path);
            using X509Certificate2 certificate = new(signed);
            // This is the subject's simple name, not the issuer's; the installer compares this
            // string to its expected publisher.
            return certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch
        {
            return null;
        }
    }

    private static bool Verify(string path)
    {
        WinTrustFileInfo file = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        // pFile needs a native pointer, so the file info is marshalled into unmanaged memory that
        // must outlive the call.
        IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, pointer, fDeleteOld: false);
            WinTrustData data = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                          // WTD_UI_NONE
                fdwRevocationChecks = 0,                 // no network revocation lookup
                dwUnionChoice = 1,                       // WTD_CHOICE_FILE
                pFile = pointer,
                dwStateAction = 0,                       // WTD_STATEACTION_IGNORE
            };
            Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Only a zero result counts as trusted; any other return value is treated as unsigned
            // or untrusted.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the native copy of the path string made by StructureToPtr
            // before the block itself is freed; skipping it would leak that string.
            Marshal.DestroyStructure<WinTrustFileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }
}
