using System.Security.Cryptography;
using System.Text;

namespace TalreRia.Core.Pdf;

/// <summary>
/// The standard security handler (ISO 32000-2, 7.6.4): derives the file key from the password and
/// decrypts strings and streams with RC4 (40 to 128 bits) or AES (128 and 256 bits), revisions 2 to 6.
/// </summary>
internal sealed class PdfSecurity
{
    /// <summary>The padding string of Algorithm 2 that extends a password to 32 bytes.</summary>
    private static readonly byte[] Pad =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];

    private enum Cipher { None, Rc4, Aes128, Aes256 }

    private readonly byte[] _key;
    private readonly Cipher _strings;
    private readonly Cipher _streams;

    private PdfSecurity(byte[] key, Cipher strings, Cipher streams, bool encryptMetadata)
    {
        _key = key;
        _strings = strings;
        _streams = streams;
        EncryptMetadata = encryptMetadata;
    }

    /// <summary>Whether metadata streams are encrypted too (<c>/EncryptMetadata</c>, true unless set false).</summary>
    public bool EncryptMetadata { get; }

    /// <summary>
    /// Opens the handler with a password, tried as the user password and then as the owner
    /// password; null stands for the empty user password.
    /// </summary>
    public static PdfSecurity Create(PdfDict encrypt, byte[] fileId, string? password, Func<PdfObject?, PdfObject?> resolve)
    {
        string? filter = (resolve(encrypt["Filter"]) as PdfName)?.Value;
        if (filter != "Standard")
        {
            // Public-key (certificate) handlers need the recipient's private key, not a password.
            if (filter == "Adobe.PubSec" || resolve(encrypt["Recipients"]) != null)
                throw new NotSupportedException(Localizer.PdfCertificateEncryption);
            throw new NotSupportedException("unsupported security handler /" + filter);
        }
        int v = (int)(resolve(encrypt["V"]).Num() ?? 0);
        int r = (int)(resolve(encrypt["R"]).Num() ?? 0);
        byte[] o = (resolve(encrypt["O"]) as PdfString)?.Bytes ?? [];
        byte[] u = (resolve(encrypt["U"]) as PdfString)?.Bytes ?? [];
        int p = (int)(long)(resolve(encrypt["P"]).Num() ?? 0);
        bool encryptMetadata = resolve(encrypt["EncryptMetadata"]) is not PdfBool { Value: false };

        Cipher strings = Cipher.Rc4, streams = Cipher.Rc4;
        int keyBytes = v == 1 ? 5 : (int)(resolve(encrypt["Length"]).Num() ?? (v >= 4 ? 128 : 40)) / 8;
        if (v >= 4)
        {
            // Version 4 and 5 name their methods through crypt filters.
            var filters = resolve(encrypt["CF"]) as PdfDict;
            Cipher Method(string key)
            {
                string? name = (resolve(encrypt[key]) as PdfName)?.Value ?? "Identity";
                if (name == "Identity") return Cipher.None;
                string? cfm = (resolve((resolve(filters?[name]) as PdfDict)?["CFM"]) as PdfName)?.Value;
                return cfm switch { "AESV2" => Cipher.Aes128, "AESV3" => Cipher.Aes256, "None" => Cipher.None, _ => Cipher.Rc4 };
            }
            strings = Method("StrF");
            streams = Method("StmF");
            if (strings == Cipher.Aes128 || streams == Cipher.Aes128) keyBytes = 16;
        }
        keyBytes = Math.Clamp(keyBytes, 5, 16);

        byte[]? key = r >= 5
            ? Key256(r, password ?? "", o, u, resolve(encrypt["OE"]) as PdfString, resolve(encrypt["UE"]) as PdfString)
            : Key(r, keyBytes, password ?? "", o, u, p, fileId, encryptMetadata);
        if (key == null)
            throw new PdfPasswordException(password == null ? Localizer.PdfPasswordProtected : Localizer.PdfWrongPassword);
        return new PdfSecurity(key, strings, streams, encryptMetadata);
    }

    public byte[] DecryptString(byte[] data, int obj, int gen) => Decrypt(_strings, data, obj, gen);

    public byte[] DecryptStream(byte[] data, int obj, int gen) => Decrypt(_streams, data, obj, gen);

    /// <summary>For objects an incremental update appends to an encrypted file.</summary>
    public byte[] EncryptString(byte[] data, int obj, int gen) => Encrypt(_strings, data, obj, gen);

    public byte[] EncryptStream(byte[] data, int obj, int gen) => Encrypt(_streams, data, obj, gen);

    private byte[] Encrypt(Cipher cipher, byte[] data, int obj, int gen)
    {
        if (cipher is Cipher.None) return data;
        if (cipher is Cipher.Rc4) return Rc4(ObjectKey(obj, gen, false), data);
        using var aes = Aes.Create();
        aes.Key = cipher is Cipher.Aes128 ? ObjectKey(obj, gen, true) : _key;
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        return [.. aes.IV, .. enc.TransformFinalBlock(data, 0, data.Length)];
    }

    private byte[] Decrypt(Cipher cipher, byte[] data, int obj, int gen)
    {
        switch (cipher)
        {
            case Cipher.Rc4: return Rc4(ObjectKey(obj, gen, false), data);
            case Cipher.Aes128: return AesDecrypt(ObjectKey(obj, gen, true), data);
            case Cipher.Aes256: return AesDecrypt(_key, data);
            default: return data;
        }
    }

    /// <summary>Algorithm 1: the file key extended by the object number and generation (and "sAlT" for AES), hashed.</summary>
    private byte[] ObjectKey(int obj, int gen, bool aes)
    {
        var input = new List<byte>(_key)
        {
            (byte)obj, (byte)(obj >> 8), (byte)(obj >> 16), (byte)gen, (byte)(gen >> 8),
        };
        if (aes) input.AddRange(new byte[] { 0x73, 0x41, 0x6C, 0x54 }); // "sAlT"
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(input.ToArray());
        return hash.AsSpan(0, Math.Min(_key.Length + 5, 16)).ToArray();
    }

    // ---------------- revisions 2 to 4 (RC4 and AES-128) ----------------

    /// <summary>The file key for a password that opens the file as user or as owner; null when it does neither.</summary>
    private static byte[]? Key(int r, int n, string password, byte[] o, byte[] u, int p, byte[] id, bool encryptMetadata)
    {
        byte[] pw = Encoding.Latin1.GetBytes(password);
        var user = UserKey(r, n, pw, o, u, p, id, encryptMetadata);
        if (user != null) return user;

        // Algorithm 7: the owner password decrypts /O back into the user password.
        byte[] ownerKey = OwnerRc4Key(r, n, pw);
        byte[] userPw = o.AsSpan(0, Math.Min(32, o.Length)).ToArray();
        if (r == 2) userPw = Rc4(ownerKey, userPw);
        else
            for (int i = 19; i >= 0; i--)
                userPw = Rc4(ownerKey.Select(b => (byte)(b ^ i)).ToArray(), userPw);
        return UserKey(r, n, userPw, o, u, p, id, encryptMetadata);
    }

    /// <summary>Algorithms 2, 4 and 5: the key from a user password, kept only when it reproduces /U.</summary>
    private static byte[]? UserKey(int r, int n, byte[] pw, byte[] o, byte[] u, int p, byte[] id, bool encryptMetadata)
    {
        using var md5 = MD5.Create();
        var input = new List<byte>(Padded(pw));
        input.AddRange(o.Take(32));
        input.AddRange([(byte)p, (byte)(p >> 8), (byte)(p >> 16), (byte)(p >> 24)]);
        input.AddRange(id);
        if (r >= 4 && !encryptMetadata) input.AddRange([0xFF, 0xFF, 0xFF, 0xFF]);
        byte[] key = md5.ComputeHash(input.ToArray()).AsSpan(0, r == 2 ? 5 : n).ToArray();
        if (r >= 3)
            for (int i = 0; i < 50; i++) key = md5.ComputeHash(key).AsSpan(0, n).ToArray();

        byte[] check;
        int compare;
        if (r == 2)
        {
            check = Rc4(key, Pad);
            compare = 32;
        }
        else
        {
            check = md5.ComputeHash([.. Pad, .. id]);
            for (int i = 0; i < 20; i++) check = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), check);
            // Only the first 16 bytes of /U are defined from revision 3 on.
            compare = 16;
        }
        return u.Length >= compare && check.AsSpan(0, compare).SequenceEqual(u.AsSpan(0, compare)) ? key : null;
    }

    /// <summary>Algorithm 3, steps a to d: the RC4 key made from the owner password.</summary>
    private static byte[] OwnerRc4Key(int r, int n, byte[] ownerPw)
    {
        using var md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Padded(ownerPw));
        if (r >= 3)
            for (int i = 0; i < 50; i++) hash = md5.ComputeHash(hash);
        return hash.AsSpan(0, r == 2 ? 5 : n).ToArray();
    }

    private static byte[] Padded(byte[] pw)
    {
        var result = new byte[32];
        int len = Math.Min(32, pw.Length);
        Array.Copy(pw, result, len);
        Array.Copy(Pad, 0, result, len, 32 - len);
        return result;
    }

    // ---------------- revisions 5 and 6 (AES-256) ----------------

    /// <summary>Algorithms 2.A, 11 and 12: the file key unwrapped from /UE or /OE; null for a wrong password.</summary>
    private static byte[]? Key256(int r, string password, byte[] o, byte[] u, PdfString? oe, PdfString? ue)
    {
        if (o.Length < 48 || u.Length < 48) return null;
        byte[] pw = Encoding.UTF8.GetBytes(password);
        if (pw.Length > 127) pw = pw.AsSpan(0, 127).ToArray();
        byte[] u48 = u.AsSpan(0, 48).ToArray();

        // owner first, as the specification orders it; the owner hash also covers /U
        if (Hash(r, pw, o.AsSpan(32, 8).ToArray(), u48).AsSpan().SequenceEqual(o.AsSpan(0, 32)) && oe != null)
            return Unwrap(Hash(r, pw, o.AsSpan(40, 8).ToArray(), u48), oe.Bytes);
        if (Hash(r, pw, u.AsSpan(32, 8).ToArray(), []).AsSpan().SequenceEqual(u.AsSpan(0, 32)) && ue != null)
            return Unwrap(Hash(r, pw, u.AsSpan(40, 8).ToArray(), []), ue.Bytes);
        return null;
    }

    /// <summary>AES-256 in CBC mode with a zero IV and no padding, as /UE and /OE are written.</summary>
    private static byte[] Unwrap(byte[] key, byte[] wrapped)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = new byte[16];
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(wrapped, 0, Math.Min(32, wrapped.Length - wrapped.Length % 16));
    }

    /// <summary>Revision 5 hashes once with SHA-256; revision 6 runs Algorithm 2.B.</summary>
    private static byte[] Hash(int r, byte[] pw, byte[] salt, byte[] userKey)
    {
        using var sha256 = SHA256.Create();
        byte[] k = sha256.ComputeHash([.. pw, .. salt, .. userKey]);
        if (r < 6) return k;

        using var sha384 = SHA384.Create();
        using var sha512 = SHA512.Create();
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        byte[] e = [];
        for (int round = 0; round < 64 || e[^1] > round - 32; round++)
        {
            byte[] once = [.. pw, .. k, .. userKey];
            var k1 = new byte[once.Length * 64];
            for (int i = 0; i < 64; i++) Array.Copy(once, 0, k1, i * once.Length, once.Length);
            aes.Key = k.AsSpan(0, 16).ToArray();
            aes.IV = k.AsSpan(16, 16).ToArray();
            using (var enc = aes.CreateEncryptor()) e = enc.TransformFinalBlock(k1, 0, k1.Length);
            // The first 16 bytes of E as a big-endian number, modulo 3; as 256 ≡ 1 (mod 3) the byte sum gives the same.
            int mod = e.Take(16).Sum(b => b) % 3;
            k = mod == 0 ? sha256.ComputeHash(e) : mod == 1 ? sha384.ComputeHash(e) : sha512.ComputeHash(e);
        }
        return k.AsSpan(0, 32).ToArray();
    }

    // ---------------- ciphers ----------------

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (int i = 0; i < 256; i++) s[i] = (byte)i;
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var result = new byte[data.Length];
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xFF;
            j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
        }
        return result;
    }

    /// <summary>AES-CBC whose first 16 bytes are the IV, with PKCS#7 padding removed.</summary>
    private static byte[] AesDecrypt(byte[] key, byte[] data)
    {
        if (data.Length < 32) return [];
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = data.AsSpan(0, 16).ToArray();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        using var dec = aes.CreateDecryptor();
        int len = (data.Length - 16) / 16 * 16;
        byte[] plain = dec.TransformFinalBlock(data, 16, len);
        int pad = plain[^1];
        return pad is >= 1 and <= 16 ? plain.AsSpan(0, plain.Length - pad).ToArray() : plain;
    }
}
