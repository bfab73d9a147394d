// Part of the server stand-ins (stubs/ApiServer, stubs/ClaudeApi): an HttpListener on 127.0.0.1 only.
namespace TalreRia.Stubs;

using System.Net;
using System.Net.Sockets;

internal static class Loopback
{
    /// <summary>
    /// Listens at 127.0.0.1:<paramref name="port"/> (0 picks a free port) and hands each request to
    /// <paramref name="handle"/> on a thread of its own until the listener is closed.
    /// </summary>
    public static HttpListener Listen(int port, Action<HttpListenerContext> handle, out string baseUrl)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                _ = Task.Run(() => handle(context));
            }
        });
        return listener;
    }
}
