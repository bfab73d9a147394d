/*
 * Tests the update client against a local ApiServer serving a releases folder inside the test's
 * own temp folder. A fake message handler supplies bad answers. The executable swap and version
 * helpers are called directly. The shared HttpClient is disposed before the base class deletes the
 * folder.
 */
namespace TalreRia.Tests;

using System.Net;
using System.Net.Http;
using System.Text;
using TalreRia.Stubs;
using TalreRia.Tests.Helpers;
using TalreRia.Update;
using Xunit;

public sealed class UpdateTests : TempFolder
{
    private readonly HttpClient _http = new();

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// CreateDirectory returns the existing folder on later calls, so repeated calls add files to
    /// one releases folder, whose path is returned.
    /// </summary>
    private string Release(string name, string content)
    {
        string releases = Directory.CreateDirectory(Path.Combine(_dir, "releases")).FullName;
        File.WriteAllText(Path.Combine(releases, name), content);
        return releases;
    }

    [Fact]
    public async Task CheckFindsTheNewestNewerReleaseAndDownloadsIt()
    {
        string releases = Release("TalreRia-1.0.1.exe", "one");
        Release("TalreRia-1.2.0.exe", "newest program");
        using var api = new ApiServer(releases);
        var client = new UpdateClient(_http, new Uri(api.BaseUrl));

        // From 1.0.0 the newest release, 1.2.0, is expected, as a four-part Version with revision
        // 0. 1.0.1 is newer but not newest. Checking from 1.2 itself gives null, because an equal
        // version is not newer.
        UpdateInfo? info = await client.CheckAsync("id", new Version(1, 0, 0), "linux");
        Assert.Equal(new Version(1, 2, 0, 0), info!.Version);
        Assert.Null(await client.CheckAsync("id", new Version(1, 2), "linux"));

        // The download lands in the update folder under the release's own file name.
        string path = await client.DownloadAsync(info, Path.Combine(_dir, "update"));
        Assert.Equal("newest program", File.ReadAllText(path));
        Assert.Equal("TalreRia-1.2.0.exe", Path.GetFileName(path));
    }

    [Fact]
    public async Task ChecksumMismatchIsRejectedAndLeavesNoFile()
    {
        string releases = Release("TalreRia-2.0.exe", "program");
        using var api = new ApiServer(releases);
        var client = new UpdateClient(_http, new Uri(api.BaseUrl));
        // The reported hash is replaced by a 64-character string that does not match the served
        // file, so the check after download must fail.
        UpdateInfo info = (await client.CheckAsync("id", new Version(1, 0), "linux"))! with { Sha256 = new string('0', 64) };

        var ex = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadAsync(info, Path.Combine(_dir, "update")));
        Assert.Equal("download", ex.Stage);
        Assert.Contains("SHA-256", ex.Message); // what the App's Updater reads to reject the hash for good
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "update")));
    }

    [Fact]
    public async Task MalformedAnswerIsACheckFailure()
    {
        // The bodies are one with only a version, one that is not JSON, and one with every field
        // but a three-character hash; each must fail at the check stage.
        foreach (string body in new[] { "{\"version\":\"1.5\"}", "not json", "{\"version\":\"1.5\",\"url\":\"https://x/y\",\"sha256\":\"abc\",\"size\":1}" })
        {
            using var http = new HttpClient(new Answer(body));
            // The address is never contacted, because Answer replies to every request itself.
            var client = new UpdateClient(http, new Uri("http://127.0.0.1:1/"));
            var ex = await Assert.ThrowsAsync<UpdateException>(() => client.CheckAsync("id", new Version(1, 0), "linux"));
            Assert.Equal("check", ex.Stage);
        }
    }

    [Fact]
    public void ReplaceSetsTheOldCopyAsideAndCleanUpRemovesIt()
    {
        string exe = Path.Combine(_dir, "TalreRia.exe"), fresh = Path.Combine(_dir, "new.exe");
        File.WriteAllText(fresh, "v1");
        // With no executable present there is nothing to set aside, so the result is null.
        Assert.Null(ExeSwap.Replace(exe, fresh));
        File.WriteAllText(fresh, "v2");

        string? aside = ExeSwap.Replace(exe, fresh);
        Assert.Equal(exe + ".old", aside);
        Assert.Equal("v2", File.ReadAllText(exe));
        Assert.Equal(0, ExeSwap.CleanUp(exe));
        Assert.False(File.Exists(aside));
        // Once fresh has been used by the second swap, another Replace is expected to throw
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => ExeSwap.Replace(exe, fresh));
    }

    [Fact]
    public void VersionsAndAllowedAddresses()
    {
        // Parse drops a leading "v" and a "-" suffix and pads to four parts. Display shows three
        // parts. IsAllowed accepts https and loopback http, and rejects plain http to other hosts.
        Assert.Equal(new Version(1, 2, 3, 0), Versions.Parse("v1.2.3-dirty"));
        Assert.Equal(new Version(7, 0, 0, 0), Versions.Parse("7"));
        Assert.Null(Versions.Parse("beta"));
        Assert.Equal("1.0.0", Versions.Display(new Version(1, 0)));
        Assert.True(UpdateInfo.IsAllowed(new Uri("https://example.org/a.exe")));
        Assert.True(UpdateInfo.IsAllowed(new Uri("http://127.0.0.1:5/a.exe")));
        Assert.False(UpdateInfo.IsAllowed(new Uri("http://example.org/a.exe")));
    }

    /// <summary>
    /// Returns 200 with the same body for every request, whatever it asks for.
    /// </summary>
    private sealed class Answer(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8) });
    }
}
