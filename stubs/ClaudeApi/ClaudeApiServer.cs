// Stand-in for the Claude API (Anthropic's Messages API, POST v1/messages), which this machine
// cannot reach. It listens on 127.0.0.1 only and answers in the API's shape, computed from the
// request: a placement request (a schema offering ids in an enum) gets the first offered id; a
// review request (a schema with "flags") gets a warning per pressure phrase that Debian's
// pdftotext finds in the attached PDF, or an empty list. Without an x-api-key header it answers
// 401 as the API does.
// Command line: mono ClaudeApi.exe <port>   (then ANTHROPIC_BASE_URL=http://127.0.0.1:<port>/)
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalreRia.Stubs;

public sealed class ClaudeApiServer : IDisposable
{
    private static readonly string[] PressurePhrases =
        ["urgent", "today only", "immediately", "last chance", "act now", "without delay"];

    private readonly HttpListener _listener;

    /// <summary>Starts listening at once; port 0 picks a free one.</summary>
    public ClaudeApiServer(int port = 0)
    {
        _listener = Loopback.Listen(port, Handle, out var baseUrl);
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        using var server = new ClaudeApiServer(int.Parse(args[0]));
        Console.WriteLine("Claude API stand-in at " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private static void Handle(HttpListenerContext context)
    {
        var (status, body) = (404, Error("not_found_error", "Not found"));
        try
        {
            var request = context.Request;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/v1/messages")
            {
                // Any non-empty key passes here, while the real API checks the key itself and
                // answers 401 authentication_error for one it does not know.
                if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
                    (status, body) = (401, Error("authentication_error", "x-api-key header is required"));
                else if (string.IsNullOrEmpty(request.Headers["anthropic-version"]))
                    (status, body) = (400, Error("invalid_request_error", "anthropic-version: header is required"));
                else
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    using var doc = JsonDocument.Parse(reader.ReadToEnd());
                    (status, body) = Answer(doc.RootElement);
                }
            }
        }
        catch (Exception ex)
        {
            (status, body) = (500, Error("api_error", ex.Message));
        }

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static (int, string) Answer(JsonElement request)
    {
        // Unlike the real API, this answers 400 when output_config.format is missing, and it never
        // checks max_tokens, which the real API requires.
        if (!request.TryGetProperty("model", out var model) || !request.TryGetProperty("messages", out var messages) ||
            !request.TryGetProperty("output_config", out var config) || !config.TryGetProperty("format", out var format))
            return (400, Error("invalid_request_error", "model, messages and output_config.format are required here"));
        var schema = format.GetProperty("schema");

        // The reply is worked out from the request, whereas the real API's is written by a model.
        string text;
        if (schema.GetProperty("properties").TryGetProperty("flags", out _))
        {
            var pdf = messages.EnumerateArray()
                .SelectMany(m => m.GetProperty("content").ValueKind == JsonValueKind.Array
                    ? m.GetProperty("content").EnumerateArray() : Enumerable.Empty<JsonElement>())
                .First(b => b.GetProperty("type").GetString() == "document")
                .GetProperty("source").GetProperty("data").GetBytesFromBase64();
            text = ReviewAnswer(PdfText(pdf));
        }
        else
        {
            var id = FindEnum(schema)?.EnumerateArray().Select(e => e.GetString()).FirstOrDefault();
            text = JsonSerializer.Serialize(new Dictionary<string, string?> { ["id"] = id });
        }

        var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            w.WriteString("id", "msg_stub_" + Guid.NewGuid().ToString("N"));
            w.WriteString("type", "message");
            w.WriteString("role", "assistant");
            // Any model name is echoed back, while the real API rejects a model it does not know.
            w.WriteString("model", model.GetString());
            w.WriteStartArray("content");
            w.WriteStartObject();
            w.WriteString("type", "text");
            w.WriteString("text", text);
            w.WriteEndObject();
            w.WriteEndArray();
            // This is always end_turn, while the real API can also stop on max_tokens or a stop
            // sequence.
            w.WriteString("stop_reason", "end_turn");
            w.WriteNull("stop_sequence");
            w.WriteStartObject("usage");
            // Token counts here are a quarter of the characters, not the real API's tokenizer
            // counts.
            w.WriteNumber("input_tokens", request.GetRawText().Length / 4);
            w.WriteNumber("output_tokens", text.Length / 4);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return (200, Encoding.UTF8.GetString(json.ToArray()));
    }

    /// <summary>One warning per pressure phrase, quoted as the document writes it, on its page.</summary>
    private static string ReviewAnswer(string text)
    {
        var pages = text.Split('\f').Select(p => Regex.Replace(p, @"\s+", " ")).ToList();
        var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            w.WriteStartArray("flags");
            foreach (var phrase in PressurePhrases)
            {
                var page = pages.FindIndex(p => p.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0);
                if (page < 0) continue;
                w.WriteStartObject();
                w.WriteString("severity", "warning");
                w.WriteString("category", "pressure");
                w.WriteString("message", $"The document presses for haste (\"{phrase}\"), which can make the reader skip checks.");
                w.WriteString("quote", pages[page].Substring(pages[page].IndexOf(phrase, StringComparison.OrdinalIgnoreCase), phrase.Length));
                w.WriteNumber("page", page + 1);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(json.ToArray());
    }

    private static string PdfText(byte[] pdf)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, pdf);
            var start = new ProcessStartInfo("pdftotext")
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            };
            start.ArgumentList.Add("-enc");
            start.ArgumentList.Add("UTF-8");
            start.ArgumentList.Add(file);
            start.ArgumentList.Add("-");
            using var process = Process.Start(start)!;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }
        finally { File.Delete(file); }
    }

    private static JsonElement? FindEnum(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object when e.TryGetProperty("enum", out var values) => values,
        JsonValueKind.Object => e.EnumerateObject().Select(p => FindEnum(p.Value)).FirstOrDefault(f => f != null),
        JsonValueKind.Array => e.EnumerateArray().Select(FindEnum).FirstOrDefault(f => f != null),
        _ => null,
    };

    private static string Error(string type, string message) =>
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["type"] = "error",
            ["error"] = new Dictionary<string, string> { ["type"] = type, ["message"] = message },
        });
}
