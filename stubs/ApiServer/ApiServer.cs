// Stand-in for the product's API server (a host this machine lacks): answers the update check
// (v1/update) from a folder of releases, serves their downloads (v1/download/<file>) and keeps the
// usage batches posted to v1/events. Listens on 127.0.0.1 only.
// Run: mono ApiServer.exe <port> <releases folder>; a release is a file named "<name>-<version>.exe".
namespace TalreRia.Stubs;

using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public sealed class ApiServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly string _releases;

    public ApiServer(string releasesFolder, int port = 0)
    {
        _releases = releasesFolder;
        _listener = Loopback.Listen(port, Serve, out var baseUrl);
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    /// <summary>The bodies posted to v1/events, in arrival order.</summary>
    public List<string> EventBatches { get; } = new();

    public static void Main(string[] args)
    {
        using var server = new ApiServer(args[1], int.Parse(args[0]));
        Console.WriteLine("API stand-in at " + server.BaseUrl + " serving " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            Handle(ctx);
        }
        catch (Exception ex)
        {
            ctx.Response.StatusCode = 500;
            Console.Error.WriteLine(ex);
        }

        ctx.Response.Close();
    }

    private void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        if (ctx.Request.HttpMethod == "GET" && path == "v1/update")
        {
            Version current = Version.Parse(ctx.Request.QueryString["version"] ?? "0.0");
            var newest = Releases().Where(r => r.Version > current).OrderByDescending(r => r.Version).FirstOrDefault();
            if (newest.File is null)
            {
                ctx.Response.StatusCode = 204;
                return;
            }

            byte[] data = File.ReadAllBytes(newest.File);
            string sha = Convert.ToHexStringLower(SHA256.HashData(data));

            string url = BaseUrl + "v1/download/" + Uri.EscapeDataString(Path.GetFileName(newest.File));
            Write(ctx, "application/json", Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{newest.Version}\",\"url\":\"{url}\",\"sha256\":\"{sha}\",\"size\":{data.Length}}}"));
        }
        else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("v1/download/", StringComparison.Ordinal))
        {
            string file = Path.Combine(_releases, Path.GetFileName(Uri.UnescapeDataString(path.Substring(12))));
            if (!File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                return;
            }

            Write(ctx, "application/octet-stream", File.ReadAllBytes(file));
        }
        else if (ctx.Request.HttpMethod == "POST" && path == "v1/events")
        {
            Stream body = ctx.Request.InputStream;
            if (string.Equals(ctx.Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }

            using var reader = new StreamReader(body, Encoding.UTF8);
            lock (EventBatches)
            {
                EventBatches.Add(reader.ReadToEnd());
            }

            ctx.Response.StatusCode = 202;
        }
        else
        {
            ctx.Response.StatusCode = 404;
        }
    }

    private IEnumerable<(Version Version, string File)> Releases()
    {
        foreach (string file in Directory.Exists(_releases) ? Directory.GetFiles(_releases, "*.exe") : Array.Empty<string>())
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (Version.TryParse(name.Substring(name.LastIndexOf('-') + 1), out Version? v))
            {
                yield return (v, file);
            }
        }
    }

    private static void Write(HttpListenerContext ctx, string type, byte[] data)
    {
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
    }
}
