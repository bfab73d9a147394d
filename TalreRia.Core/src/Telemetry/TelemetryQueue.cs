using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalreRia.Core.Telemetry;

/// <summary>
/// The spool of usage events waiting to be sent: one small file per event in
/// <c>directory</c>, named so that the oldest sorts first. At most <c>capacity</c> are kept;
/// beyond that the oldest go. An event leaves the spool only once the server has taken it.
/// </summary>
public sealed class TelemetryQueue
{
    private readonly string _directory;
    private readonly int _capacity;

    public TelemetryQueue(string directory, int capacity)
    {
        _directory = directory;
        _capacity = capacity;
    }

    public void Enqueue(UsageEvent e)
    {
        Directory.CreateDirectory(_directory);
        var name = Path.Combine(_directory, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}");
        // Written under another name first, so a flush in another process never reads half an event.
        File.WriteAllText(name + ".tmp", e.ToJson());
        File.Move(name + ".tmp", name + ".json");
        var all = Pending(int.MaxValue);
        foreach (var old in all.Take(all.Count - _capacity))
            File.Delete(old);
    }

    /// <summary>The spool files of the oldest pending events, at most <paramref name="max"/>.</summary>
    public IReadOnlyList<string> Pending(int max) =>
        Directory.Exists(_directory)
            ? Directory.GetFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal).Take(max).ToList()
            : [];

    /// <summary>
    /// Posts up to <paramref name="batch"/> of the oldest events to <paramref name="endpoint"/> and
    /// removes them from the spool once the server has accepted them. Returns how many were
    /// delivered: 0 when the server could not be reached or refused the batch.
    /// </summary>
    public async Task<int> SendAsync(HttpClient http, Uri endpoint, string apiKey, InstallInfo info,
        TimeSpan timeout, int batch)
    {
        var files = Pending(batch);
        if (files.Count == 0) return 0;
        var events = new List<string>();
        var read = new List<string>();
        foreach (var file in files)
        {
            try { events.Add(File.ReadAllText(file)); read.Add(file); }
            catch (FileNotFoundException) { }   // sent and removed by another flusher meanwhile
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(BuildBatch(info, events, null)),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("X-TalreRia", apiKey);
        using var time = new CancellationTokenSource(timeout);
        try
        {
            using var response = await http.SendAsync(request, time.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return 0;   // offline or too slow: the events wait for the next flush
        }

        foreach (var file in read)
        {
            try { File.Delete(file); }
            catch (IOException) { }
        }
        return read.Count;
    }

    /// <summary>
    /// The body of one delivery: who sends it (<paramref name="info"/>), when
    /// (<paramref name="sentAt"/>, now when null), and the <c>events</c> array of the events' JSON.
    /// </summary>
    public static byte[] BuildBatch(InstallInfo info, IEnumerable<string> events, DateTimeOffset? sentAt)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("install_id", info.InstallId);
            w.WriteString("version", info.Version);
            if (info.Os != null) w.WriteString("os", info.Os);
            if (info.Channel != null) w.WriteString("channel", info.Channel);
            w.WriteString("sent_at", (sentAt ?? DateTimeOffset.UtcNow).ToString("o"));
            w.WriteStartArray("events");
            foreach (var e in events)
                w.WriteRawValue(e);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return buffer.ToArray();
    }
}
