using System.Net.Http;

namespace TalreRia.App.Shell;

/// <summary>
/// The product's API server (updates, usage statistics). <c>TALRERIA_API</c> points the program
/// at another base address (a test server).
/// </summary>
internal static class ApiEndpoint
{
    private const string Default = "https://sign-api.jalvivio.example/";

    /// <summary>
    /// One client for the whole program. No overall timeout: every caller bounds its own request
    /// (a check in seconds, a download in minutes).
    /// </summary>
    public static HttpClient Http { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The base address, ending in "/".</summary>
    public static string Base
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("TALRERIA_API");
            value = string.IsNullOrWhiteSpace(value) ? Default : value.Trim();
            return value.EndsWith("/") ? value : value + "/";
        }
    }

    /// <summary>An address on the server, e.g. <c>Url("v1/events")</c>.</summary>
    public static Uri Url(string path) => new(new Uri(Base), path);
}
