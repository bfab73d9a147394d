/*
 * Keeps the API key in a per-user encrypted file beside the signer profile. GetApiKey prefers a
 * non-blank environment variable and otherwise reads and decrypts the file. Save trims the key,
 * encodes it as UTF-8, encrypts it and writes it, and Delete removes the file. Protect and
 * Unprotect both go through Run, which pins the input, calls crypt32, and copies the native output
 * into a managed array before freeing it.
 */
using TalreRia.Core;
using System.Runtime.InteropServices;
using System.Text;

namespace TalreRia.App.Shell;

/// <summary>
/// The Claude API key, encrypted for the signed-in Windows user (DPAPI). Plain text in
/// %LOCALAPPDATA% would be readable by any process running as the user; this one isn't.
/// </summary>
internal static class KeyStore
{
    /// <summary>
    /// Passed as dwFlags to both DPAPI calls so no prompt is ever shown; a call that would need one
    /// fails instead.
    /// </summary>
    private const int CryptProtectUiForbidden = 1;

    private static string FilePath => Path.Combine(SignerProfile.DefaultDirectory, "claude.key");

    /// <summary>
    /// Only checks that the file exists, so an undecryptable file still counts here while GetApiKey
    /// returns null for it.
    /// </summary>
    public static bool HasStoredKey => File.Exists(FilePath);

    /// <summary>Environment variable first, then the DPAPI store; null when neither is set.</summary>
    public static string? GetApiKey()
    {
        string? env = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();
        if (!File.Exists(FilePath))
            return null;
        try { return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(FilePath))); }
        catch { return null; }   // profile copied to another machine/user: can't decrypt - treat as absent
    }

    public static void Save(string key)
    {
        Directory.CreateDirectory(SignerProfile.DefaultDirectory);
        // Trimmed before encrypting, matching the trim applied to the environment variable.
        File.WriteAllBytes(FilePath, Protect(Encoding.UTF8.GetBytes(key.Trim())));
    }

    public static void Delete()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    internal static byte[] Protect(byte[] data) => Run(data, protect: true);

    internal static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[] Run(byte[] data, bool protect)
    {
        // Pinned so the garbage collector cannot move the array while native code reads through
        // pbData.
        var dataPin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DataBlob { cbData = data.Length, pbData = dataPin.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref input, "TalreRia Claude API key", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out var outBlob)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob);
            // GetLastWin32Error is meaningful here because both imports set SetLastError = true.
            if (!ok)
                throw new InvalidOperationException("DPAPI error " + Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer itself, so it is released with LocalFree even
                // if the copy throws.
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            dataPin.Free();
        }
    }

    /// <summary>
    /// Field order must match the native blob layout: byte count first, then the pointer.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);
}
