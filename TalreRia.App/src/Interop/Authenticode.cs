using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TalreRia.App.Interop;

/// <summary>
/// Authenticode 署名の確認。
///
/// WinVerifyTrust で証明書チェーンと失効を確認し、
/// 失効の確認ができなかったときは失効の確認なしでやり直す。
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

    /// <summary>署名と信頼チェーンを、HRESULT と一緒に返す。</summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    /// <summary>
    /// Trusted needs both a zero code and a readable subject, so a signed file with no extractable
    /// certificate is untrusted.
    /// </summary>
    public readonly record struct Result(bool Trusted, int Code, string? Subject)
    {
        /// <summary>確認の結果を一行で。</summary>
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
        // 失効の確認はチェーン全体（ルートを除く）。
        var code = Verify(path, WtdRevokeWholeChain, WtdRevocationCheckChainExcludeRoot);

        // リボケーションサーバーに繋がらなかったときは確認なしでやり直す。
        // これが無いと、オフラインの端末では署名があっても通らない。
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

            // 0 が返りさえすれば信頼しているとしてよい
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
