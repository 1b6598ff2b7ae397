/*
 * Provides the harness the tests share. App builds a Controller from state that was saved and then
 * reloaded through Store, feeds it serialized messages, and collects every JSON message it posts
 * into a locked list that WaitFor polls. Mark gives the current length of that list, so a wait can
 * ignore messages posted before a given step. HttpStub is a small loopback HTTP server that
 * records each request head and answers through a replaceable Reply function. Echo is a loopback
 * TCP server that writes back whatever a client sends. All three bind to port 0, so each instance
 * gets a free port from the OS.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Tonnel.Core;

namespace Tunnel.Tests;

/// <summary>Controller, собранный как в Program: состояние из Store.Load, сообщения — в список.</summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// The controller's posting callback may run on other threads, so every read and write of this
    /// list locks on the list itself.
    /// </summary>
    private readonly List<JsonElement> _posted = new();
    public Controller C { get; }

    public App(Action<AppState>? seed = null)
    {
        var st = new AppState();
        // таймеры фоновых обновлений не должны трогать соседние тесты
        st.Settings.UpdateOnStart = st.Settings.AutoCheckUpdates = st.Settings.AutoUpdateSubs = false;
        // The seed runs after the background updates are switched off, so a test can turn one back
        // on, as TimedUpdateRunsOnStart does.
        seed?.Invoke(st);
        // Saving first overwrites whatever state earlier tests left behind, so the controller
        // starts from the seeded state.
        Store.Save(st);
        C = new Controller(Store.Load(), json =>
        {
            // Clone detaches the root element from its JsonDocument, so the element stays usable
            // after the document is dropped.
            lock (_posted) _posted.Add(JsonDocument.Parse(json).RootElement.Clone());
        });
        // Controller сначала опрашивает ядра («version»); под Wine запуск процесса, наложившийся
        // на такой опрос соседнего теста, иногда не возвращается — ждём конца опроса
        WaitFor("state", s => s.GetProperty("cores").GetProperty("xray").ValueKind == JsonValueKind.String);
    }

    /// <summary>
    /// Passing this count as from to WaitFor skips every earlier message; tests that want the
    /// newest state pass Mark() - 1 so the last message is checked too.
    /// </summary>
    public int Mark()
    {
        lock (_posted) return _posted.Count;
    }

    public void Send(object message) => C.Handle(JsonSerializer.Serialize(message));

    /// <summary>
    /// Checks every 50 ms from index from and returns the first message of the given type that also
    /// passes match, or any message of that type when match is null. The first hit wins, so a wait
    /// without a mark can be satisfied by an older message. Throws TimeoutException after
    /// timeoutMs.
    /// </summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? match = null, int from = 0, int timeoutMs = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            lock (_posted)
                for (var i = from; i < _posted.Count; i++)
                    if (_posted[i].GetProperty("type").GetString() == type && (match?.Invoke(_posted[i]) ?? true))
                        return _posted[i];
            if (DateTime.UtcNow > until) throw new TimeoutException("нет сообщения " + type);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Matches on a substring, so a test can pass only part of the toast text.
    /// </summary>
    public JsonElement Toast(string text, int from = 0)
        => WaitFor("toast", t => t.GetProperty("text").GetString()!.Contains(text), from);

    /// <summary>
    /// Matches when any line in one posted log batch contains the text.
    /// </summary>
    public JsonElement Log(string text, int from = 0)
        => WaitFor("log", l => l.GetProperty("lines").EnumerateArray().Any(x => x.GetString()!.Contains(text)), from);

    public JsonElement Status(string status, int from = 0, int timeoutMs = 30000)
        => WaitFor("state", s => s.GetProperty("status").GetString() == status, from, timeoutMs);

    public void Dispose() => C.Shutdown();
}

/// <summary>HTTP-сервер на TcpListener (HttpListener под Wine не работает): ответ выбирает Reply по пути.</summary>
public sealed class HttpStub : IDisposable
{
    private readonly TcpListener _l = new(IPAddress.Loopback, 0);
    public List<string> Requests { get; } = new();
    /// <summary>
    /// The default answer is 404 with no headers and an empty body. Headers given by a test must
    /// each end with CRLF, because Content-Length is appended straight after them.
    /// </summary>
    public Func<string, (int Code, string Headers, byte[] Body)> Reply { get; set; } = _ => (404, "", []);

    public HttpStub()
    {
        _l.Start();
        // Serves one connection at a time on a background task, until the listener is stopped.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await _l.AcceptTcpClientAsync();
                var s = c.GetStream();
                var head = new StringBuilder();
                var buf = new byte[8192];
                // Reads only up to the blank line that ends the head; a request body is never
                // read, and `is var n and > 0` also stops the loop at end of stream.
                while (!head.ToString().Contains("\r\n\r\n") && await s.ReadAsync(buf) is var n and > 0)
                    head.Append(Encoding.UTF8.GetString(buf, 0, n));
                lock (Requests) Requests.Add(head.ToString());
                // The path is the second space-separated token of the request line, so "GET /s/abc
                // HTTP/1.1" gives "/s/abc".
                var (code, headers, body) = Reply(head.ToString().Split(' ')[1]);
                // Content-Length is taken from the body, and Connection: close matches the socket
                // being closed once the using ends.
                var top = $"HTTP/1.1 {code} X\r\n{headers}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await s.WriteAsync(Encoding.UTF8.GetBytes(top));
                await s.WriteAsync(body);
            }
        });
    }

    public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_l.LocalEndpoint).Port}{path}";

    public void Dispose() => _l.Stop();
}

/// <summary>«Сервер» VPN для замеров задержки и эхо-сервер для трафика через прокси.</summary>
public sealed class Echo : IDisposable
{
    private readonly TcpListener _l = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;

    public Echo()
    {
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each client gets its own task, so several connections can echo at the same time.
                var c = await _l.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        var buf = new byte[4096];
                        var s = c.GetStream();
                        int n;
                        // A read of 0 means the peer closed; an exception from a dropped
                        // connection also ends the loop, and the using then disposes the client.
                        try { while ((n = await s.ReadAsync(buf)) > 0) await s.WriteAsync(buf.AsMemory(0, n)); } catch { }
                    }
                });
            }
        });
    }

    public void Dispose() => _l.Stop();
}
