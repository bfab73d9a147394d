using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TalreRia.App.Interop;

/// <summary>
/// Authenticode signature check.
///
/// WinVerifyTrust checks the certificate chain and revocation;
/// when revocation could not be checked, it tries again without that check.
/// </summary>
internal static class Authenticode
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateactionVerify = 1;
    private const uint WtdStateactionClose = 2;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x80;

    /// <summary>Checks the file's signature and trust chain and returns the HRESULT.</summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    /// <summary>
    /// Trusted needs both a zero code and a readable subject, so a signed file with no extractable
    /// certificate is untrusted.
    /// </summary>
    public readonly record struct Result(bool Trusted, int Code, string? Subject)
    {
        /// <summary>The result of the check, in one line.</summary>
        public string Describe() => !Trusted ? Code == unchecked((int)0x800B0100)
                                                        ? "not signed"
                                                        : $"signature not valid (0x{Code:X8})" : "signed by " + Subject;
    }

    /// <summary>
    /// Revocation errors lead to one retry without revocation checks. Any other nonzero code is
    /// returned as it is.
    /// </summary>
    public static Result Check(string path)
    {
        // Revocation is checked for the whole chain (the root excluded).
        var code = Verify(path, WtdRevokeWholeChain, WtdRevocationCheckChainExcludeRoot);

        // When the revocation server cannot be reached, it tries again without the check.
        // Without this, a signed file would not pass on an offline machine.
        if (code is unchecked((int)0x80092012) or unchecked((int)0x80092013) or unchecked((int)0x800B010E))
            code = Verify(path, WtdRevokeNone, 0);

        // The subject is read only after WinVerifyTrust returned 0; a parsing failure leaves it
        // null, which makes the result untrusted.
        string? subject = null;
        if (code == 0)
            try { using var cert = X509Certificate.CreateFromSignedFile(path); subject = cert.Subject; }
            catch (System.Security.Cryptography.CryptographicException) { }

        return new Result(code == 0 && subject != null, code, subject);
    }

    private static unsafe int Verify(string path, uint revocation, uint provFlags)
    {
        fixed (char* p = path)
        {
            var fileInfo = new WintrustFileInfo
            {
                cbStruct = (uint)sizeof(WintrustFileInfo),
                pcwszFilePath = (nint)p
            };
            var data = new WintrustData
            {
                cbStruct = (uint)sizeof(WintrustData),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = revocation,
                dwUnionChoice = WtdChoiceFile,
                pFile = (nint)(&fileInfo),
                dwStateAction = WtdStateactionVerify,
                dwProvFlags = provFlags
            };
            var action = GenericVerifyV2;
            // -1 (INVALID_HANDLE_VALUE) means no parent window; with WtdUiNone no UI is shown
            // anyway.
            var window = (nint)(-1);

            // 0 means WinVerifyTrust trusts the file
            var code = WinVerifyTrust(window, ref action, ref data);

            // The close call frees the state data from the verify call. It must use the same data
            // struct, and its result is ignored.
            data.dwStateAction = WtdStateactionClose;
            _ = WinVerifyTrust(window, ref action, ref data);

            return code;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }
}
