namespace TalreRia.Update;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Raised when checking for or downloading an update fails. Carries the stage it happened at.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string stage, string message, Exception? inner = null)
        : base(message, inner)
    {
        Stage = stage;
    }

    public string Stage { get; }
}

/// <summary>
/// Looks for a newer version and gets it. There are no dialogues here, so a user
/// interface that shows progress or prompts can be written on top of this.
/// </summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string? _key;

    public UpdateClient(HttpClient http, Uri apiBase, string? key = null)
    {
        _http = http;
        // Without a trailing slash, a relative "v1/update" would replace the last path segment of
        // the base instead of being appended to it.
        _base = apiBase.AbsoluteUri.EndsWith('/') ? apiBase : new Uri(apiBase.AbsoluteUri + "/");
        // An empty key is treated like no key, so no empty header is sent.
        _key = string.IsNullOrEmpty(key) ? null : key;
    }

    public Uri CheckUri(string installId, Version current, string os) => new(
        _base,
        $"v1/update?install_id={Uri.EscapeDataString(installId)}" +
        $"&version={Uri.EscapeDataString(Versions.Display(current))}" +
        $"&os={Uri.EscapeDataString(os)}");

    /// <summary>
    /// The newer version, or null when this is the newest. A failure raises an exception:
    /// otherwise having checked and having failed to check could no longer be told apart.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(string installId, Version current, string os, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Get, CheckUri(installId, current, os));
        AddKey(req);

        string body;
        try
        {
            using HttpResponseMessage resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // 204 means there is no newer version; this is not a failure.
            if (resp.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }

            if (!resp.IsSuccessStatusCode)
            {
                throw new UpdateException(
                    "check", $"the server answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }

            // Checked only when the server sends a length; a body with no stated length is read in
            // full.
            if (resp.Content.Headers.ContentLength is > 65536)
            {
                throw new UpdateException("check", "the update answer is too long");
            }

            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new UpdateException("check", "no connection to the update server: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A timeout. Cancellation by the caller is passed through.
            throw new UpdateException("check", "the update server did not answer in time", ex);
        }

        // An empty success body also means there is no update.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        UpdateInfo info;
        try
        {
            info = UpdateInfo.Parse(body);
        }
        catch (FormatException ex)
        {
            throw new UpdateException("check", "unexpected update answer: " + ex.Message, ex);
        }

        // The server may offer a version that is equal or older; only a strictly higher one counts
        // as an update.
        return Versions.IsNewer(info.Version, current) ? info : null;
    }

    /// <summary>
    /// The name under which a version is kept, so that a download of one version
    /// can be told apart from that of another.
    /// </summary>
    public static string StagedName(Version v) => "TalreRia-" + Versions.Display(v) + ".exe";

    /// <summary>
    /// Gets a new version. The download goes into a partial file, and the final name is
    /// given only once the content has been verified against the announced value; so a
    /// file with the program's name can exist no sooner than it can be trusted.
    /// A download that exists already is hashed again and repeated if it no longer matches.
    /// The partial file is removed whenever the download fails.
    /// </summary>
    /// <returns>The path of the downloaded program file.</returns>
    public async Task<string> DownloadAsync(UpdateInfo info, string stagingDir, CancellationToken ct = default)
    {
        // Only https, or plain http to the local machine, is accepted.
        if (!UpdateInfo.IsAllowed(info.Url))
        {
            // An adopted answer must not be able to send the program to just any address.
            throw new UpdateException("download", "the update is not offered over an encrypted connection");
        }

        Directory.CreateDirectory(stagingDir);
        string path = Path.Combine(stagingDir, StagedName(info.Version));
        string part = path + ".part";

        // Partial files of earlier runs are removed.
        foreach (string leftover in Directory.EnumerateFiles(stagingDir, "*.part"))
        {
            TryDelete(leftover);
        }

        if (File.Exists(path))
        {
            try
            {
                // A copy already in the staging folder is reused only if its hash still matches
                // the announced value.
                if (string.Equals(await HashFileAsync(path, ct).ConfigureAwait(false), info.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }
            catch (IOException)
            {
                // another run is fetching the same copy; fetch separately, on our own name
                part = path + "." + Environment.ProcessId + ".part";
            }

            // A mismatching copy is removed before downloading; if it is locked, the later move to
            // this name fails and the error is raised.
            TryDelete(path);
        }

        try
        {
            using HttpRequestMessage req = new(HttpMethod.Get, info.Url);
            AddKey(req);

            using HttpResponseMessage resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new UpdateException(
                    "download", $"the server answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }

            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // FileShare.None keeps other readers out until the content has been verified.
            using FileStream dst = new(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true);

            byte[] buf = new byte[1 << 16];
            long total = 0;
            while (true)
            {
                int n = await src.ReadAsync(buf, ct).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }

                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                // The hash is built while writing, so the file is not read a second time.
                sha.AppendData(buf, 0, n);

                total += n;
            }

            string actual = Convert.ToHexStringLower(sha.GetHashAndReset());

            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException("download", "the downloaded file does not match the announced SHA-256 checksum");
            }

            // A size of 0 or less means no size was announced, and the check is skipped.
            if (info.Size > 0 && total != info.Size)
            {
                throw new UpdateException(
                    "download", $"the program file has {total} bytes instead of {info.Size}");
            }

            // The stream must be closed before the move, or the open handle would block renaming
            // the file.
            dst.Close();

            File.Move(part, path);
            return path;
        }
        catch
        {
            // Cancellation and hash or size mismatches also remove the partial file before the
            // error is passed on.
            TryDelete(part);
            throw;
        }
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        using FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        byte[] bytes = await SHA256.HashDataAsync(f, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(bytes);
    }

    private void AddKey(HttpRequestMessage req)
    {
        if (_key is not null)
        {
            req.Headers.TryAddWithoutValidation("X-TalreRia", _key);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // nothing is lost if the file is still in use
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
