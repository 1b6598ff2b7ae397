using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Tonnel.Core;

/// <summary>Clash API ядра sing-box на 127.0.0.1. Ни один метод не бросает, если ядра уже нет.</summary>
public sealed class ClashApi : IDisposable
{
    private readonly HttpClient _http;

    public ClashApi(int port, string secret)
    {
        // мимо системного прокси: он может указывать на это же ядро
        _http = new HttpClient(new SocketsHttpHandler { UseProxy = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
    }

    public async Task<bool> Alive()
    {
        try
        {
            using var cts = new CancellationTokenSource(2000);
            using var r = await _http.GetAsync("version", cts.Token);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> Select(string tag)
    {
        try
        {
            using var cts = new CancellationTokenSource(3000);
            using var body = new StringContent(JsonSerializer.Serialize(new { name = tag }), Encoding.UTF8, "application/json");
            using var r = await _http.PutAsync("proxies/select", body, cts.Token);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Задержка через ядро в мс, -1 при ошибке.</summary>
    public async Task<int> Delay(string tag)
    {
        var j = await GetJson($"proxies/{Uri.EscapeDataString(tag)}/delay?timeout=5000&url=" +
                              Uri.EscapeDataString("https://www.gstatic.com/generate_204"), 7000);
        return j is { } d && d.TryGetProperty("delay", out var v) && v.TryGetInt32(out var ms) && ms > 0 ? ms : -1;
    }

    /// <summary>Поток /traffic: по строке {"up","down"} в секунду, пока не отменят.</summary>
    public async Task StreamTraffic(Action<long, long> onUpDown, CancellationToken ct)
    {
        try
        {
            using var r = await _http.GetAsync("traffic", HttpCompletionOption.ResponseHeadersRead, ct);
            using var reader = new StreamReader(await r.Content.ReadAsStreamAsync(ct));
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (line.Length == 0) continue;
                using var doc = JsonDocument.Parse(line);
                onUpDown(doc.RootElement.GetProperty("up").GetInt64(), doc.RootElement.GetProperty("down").GetInt64());
            }
        }
        catch { }
    }

    public async Task<(long, long)?> Totals()
    {
        var j = await GetJson("connections", 3000);
        if (j is not { } c) return null;
        try { return (c.GetProperty("uploadTotal").GetInt64(), c.GetProperty("downloadTotal").GetInt64()); }
        catch { return null; }
    }

    /// <summary>Текущий выбор группы (поле now).</summary>
    public async Task<string?> Now(string group)
    {
        var j = await GetJson("proxies/" + Uri.EscapeDataString(group), 8000);
        return j is { } g && g.TryGetProperty("now", out var now) ? now.GetString() : null;
    }

    private async Task<JsonElement?> GetJson(string path, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var r = await _http.GetAsync(path, cts.Token);
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(cts.Token));
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    public void Dispose() => _http.Dispose();
}
