// STAND-IN: замена настоящих ядер sing-box и Xray, которых не раздаёт ни один реестр пакетов.
// Один консольный процесс; роль берётся из имени файла (sing-box.exe или xray.exe).
// «version» печатает строку версии, «run -c FILE» читает конфиг (FATAL и код 1, если не может).
// Как sing-box: Clash API из конфига (version, traffic, connections, группы, выбор, задержка
// как реальное TCP-подключение к серверу outbound), inbound mixed пересылает HTTP CONNECT
// напрямую и считает байты, inbound tun только пишется в журнал. Как Xray: слушает свои inbound.
// Работает, пока его не убьют.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var xray = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").StartsWith("xray", StringComparison.OrdinalIgnoreCase);
if (args is ["version", ..])
{
    Console.WriteLine(xray ? "Xray 25.1.30 (Xray, Penetrates Everything.) stand-in (go1.23 windows/amd64)" : "sing-box version 1.12.0");
    return 0;
}
if (args.Length < 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: run -c FILE");
    return 1;
}

var core = new Core(xray);
try
{
    core.Load(args[2]);
    core.Start();
}
catch (Exception ex)
{
    core.Log("FATAL", ex.Message);
    return 1;
}
await Task.Delay(Timeout.Infinite);
return 0;

sealed class Core(bool xray)
{
    static readonly string[] Outbounds = ["direct", "block", "socks", "http", "shadowsocks", "vmess", "trojan", "naive",
        "hysteria", "shadowtls", "vless", "tuic", "hysteria2", "anytls", "tor", "ssh", "wireguard", "selector", "urltest"];
    static readonly string[] XrayProtocols = ["vless", "vmess", "trojan", "shadowsocks", "socks", "http", "freedom",
        "blackhole", "dns", "wireguard", "hysteria", "loopback"];

    JsonObject _cfg = new();
    readonly Dictionary<string, JsonObject> _out = new();
    readonly Dictionary<string, string> _selected = new();
    readonly List<TcpListener> _listeners = new();
    readonly object _logGate = new();
    long _up, _down;

    public void Log(string level, string text)
    {
        var line = xray
            ? $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} [{level}] {text}"
            : $"{level.ToUpperInvariant()}[{Environment.TickCount64 / 1000 % 10000:0000}] {text}";
        lock (_logGate) (level is "FATAL" or "ERROR" ? Console.Error : Console.Out).WriteLine(line);
    }

    public void Load(string file)
    {
        try { _cfg = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw new JsonException("not an object"); }
        catch (Exception ex) { throw new Exception($"decode config at {file}: {ex.Message}"); }
        var list = (_cfg["outbounds"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        for (var i = 0; i < list.Count; i++)
        {
            var type = (string?)list[i][xray ? "protocol" : "type"] ?? "";
            if (!(xray ? XrayProtocols : Outbounds).Contains(type))
                throw new Exception($"decode config at {file}: outbounds[{i}]: unknown outbound type: {type}");
            _out[(string?)list[i]["tag"] ?? type] = list[i];
        }
        foreach (var (tag, ob) in _out)
            foreach (var m in Members(ob))
                if (!_out.ContainsKey(m))
                    throw new Exception($"initialize outbound[{tag}]: outbound not found: {m}");
    }

    public void Start()
    {
        foreach (var ib in (_cfg["inbounds"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var type = (string?)ib[xray ? "protocol" : "type"] ?? "";
            var tag = (string?)ib["tag"] ?? type;
            if (type == "tun")
            {
                Log("INFO", $"inbound/tun[{tag}]: started at tun0 (stand-in: no adapter)");
                continue;
            }
            var port = (int?)ib[xray ? "port" : "listen_port"] ?? 0;
            var l = Listen((string?)ib["listen"] ?? "127.0.0.1", port, $"inbound/{type}[{tag}]");
            // Only sing-box mixed inbounds are served; every other inbound, and every Xray
            // inbound, just reads and discards whatever arrives until the client closes, whereas
            // the real cores proxy that traffic.
            _ = Accept(l, c => xray || type != "mixed" ? Hold(c) : Mixed(c));
            Log("INFO", $"inbound/{type}[{tag}]: tcp server started at {l.LocalEndpoint}");
        }
        if (!xray && _cfg["experimental"]?["clash_api"] is JsonObject clash && (string?)clash["external_controller"] is { } ctl)
        {
            var colon = ctl.LastIndexOf(':');
            var l = Listen(ctl[..colon], int.Parse(ctl[(colon + 1)..]), "clash-api");
            _ = Accept(l, c => Api(c, (string?)clash["secret"] ?? ""));
            Log("INFO", "clash-api: restful api listening at " + l.LocalEndpoint);
            _ = Task.Run(Traffic);
        }
        Log(xray ? "Warning" : "INFO", xray ? "core: Xray 25.1.30 started" : "sing-box started (0.01s)");
    }

    TcpListener Listen(string host, int port, string what)
    {
        var ip = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host.Trim('[', ']'));
        var l = new TcpListener(ip, port);
        try { l.Start(); }
        catch (SocketException ex) { throw new Exception($"start {what}: listen tcp {host}:{port}: bind: {ex.Message}"); }
        _listeners.Add(l);
        return l;
    }

    static async Task Accept(TcpListener l, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            var c = await l.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (c)
                    try { await serve(c); } catch { }
            });
        }
    }

    static async Task Hold(TcpClient c)
    {
        var buf = new byte[4096];
        var s = c.GetStream();
        while (await s.ReadAsync(buf) > 0) { }
    }

    IEnumerable<string> Members(JsonObject ob)
        => (ob["outbounds"] as JsonArray)?.Select(x => (string?)x).OfType<string>() ?? [];

    // ---------- mixed: HTTP CONNECT напрямую ----------

    async Task Mixed(TcpClient c)
    {
        var s = c.GetStream();
        var (head, _) = await ReadHead(s);
        var first = head.Split("\r\n")[0].Split(' ');
        // Only CONNECT is handled; the real sing-box mixed inbound also accepts SOCKS4/5 and plain
        // HTTP proxy requests, which this stub answers with 405.
        if (first.Length < 2 || first[0] != "CONNECT")
        {
            await s.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return;
        }
        var colon = first[1].LastIndexOf(':');
        using var remote = new TcpClient();
        // The target is dialled directly and outbounds and routing are ignored, unlike sing-box,
        // which sends the connection through the selected outbound.
        try { await remote.ConnectAsync(first[1][..colon].Trim('[', ']'), int.Parse(first[1][(colon + 1)..])); }
        catch (Exception ex)
        {
            Log("ERROR", $"inbound/mixed: connect {first[1]}: {ex.Message}");
            await s.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return;
        }
        Log("INFO", $"inbound/mixed: inbound connection to {first[1]}");
        await s.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        var r = remote.GetStream();
        await Task.WhenAny(Pipe(s, r, n => Interlocked.Add(ref _up, n)), Pipe(r, s, n => Interlocked.Add(ref _down, n)));
    }

    static async Task Pipe(Stream from, Stream to, Action<int> count)
    {
        var buf = new byte[16384];
        int n;
        while ((n = await from.ReadAsync(buf)) > 0)
        {
            await to.WriteAsync(buf.AsMemory(0, n));
            count(n);
        }
    }

    // ---------- Clash API ----------

    readonly List<Stream> _trafficClients = new();

    async Task Traffic()
    {
        long lastUp = 0, lastDown = 0;
        while (true)
        {
            await Task.Delay(1000);
            long up = Interlocked.Read(ref _up), down = Interlocked.Read(ref _down);
            var line = Encoding.UTF8.GetBytes($"{{\"up\":{up - lastUp},\"down\":{down - lastDown}}}\n");
            (lastUp, lastDown) = (up, down);
            Stream[] clients;
            lock (_trafficClients) clients = _trafficClients.ToArray();
            foreach (var c in clients)
            {
                try { await c.WriteAsync(line); await c.FlushAsync(); }
                catch { lock (_trafficClients) _trafficClients.Remove(c); }
            }
        }
    }

    async Task Api(TcpClient c, string secret)
    {
        var s = c.GetStream();
        var (head, body) = await ReadHead(s);
        var lines = head.Split("\r\n");
        var first = lines[0].Split(' ');
        var headers = lines.Skip(1).Select(h => h.Split(':', 2)).Where(h => h.Length == 2)
            .ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
        if (headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var len))
            while (body.Length < len)
            {
                var buf = new byte[len - body.Length];
                var n = await s.ReadAsync(buf);
                if (n == 0) break;
                body = [.. body, .. buf[..n]];
            }
        if (secret.Length > 0 && headers.GetValueOrDefault("Authorization") != "Bearer " + secret)
        {
            await Reply(s, 401, new JsonObject { ["message"] = "Unauthorized" });
            return;
        }
        var target = first.Length > 1 ? first[1] : "/";
        var q = target.IndexOf('?');
        var parts = (q >= 0 ? target[..q] : target).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        switch (first[0], parts)
        {
            case ("GET", ["version"]):
                await Reply(s, 200, new JsonObject { ["version"] = "sing-box 1.12.0 (stand-in)", ["premium"] = true, ["meta"] = true });
                break;
            case ("GET", ["traffic"]):
                await s.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nConnection: close\r\n\r\n"u8.ToArray());
                lock (_trafficClients) _trafficClients.Add(s);
                await Hold(c);
                break;
            case ("GET", ["connections"]):
                await Reply(s, 200, new JsonObject
                {
                    ["uploadTotal"] = Interlocked.Read(ref _up),
                    ["downloadTotal"] = Interlocked.Read(ref _down),
                    ["connections"] = new JsonArray(),
                });
                break;
            case ("GET", ["proxies", var name]) when _out.TryGetValue(name, out var ob):
                var j = new JsonObject { ["name"] = name, ["type"] = (string?)ob["type"] };
                if (Members(ob).Any())
                {
                    j["now"] = await Now(name);
                    j["all"] = new JsonArray(Members(ob).Select(m => (JsonNode)m!).ToArray());
                }
                await Reply(s, 200, j);
                break;
            case ("PUT", ["proxies", var name]) when _out.TryGetValue(name, out var ob) && (string?)ob["type"] == "selector":
                var want = (string?)JsonNode.Parse(body)?["name"];
                if (want == null || !Members(ob).Contains(want))
                {
                    await Reply(s, 400, new JsonObject { ["message"] = "Selector update error: not found" });
                    break;
                }
                lock (_selected) _selected[name] = want;
                Log("INFO", $"outbound/selector[{name}]: selected {want}");
                await Reply(s, 204, null);
                break;
            case ("GET", ["proxies", var name, "delay"]) when _out.ContainsKey(name):
                var ms = await Delay(name);
                await Reply(s, ms >= 0 ? 200 : 504, ms >= 0
                    ? new JsonObject { ["delay"] = ms }
                    : new JsonObject { ["message"] = "An error occurred in the delay test" });
                break;
            default:
                await Reply(s, 404, new JsonObject { ["message"] = "Resource not found" });
                break;
        }
    }

    // выбор группы: у selector — выбранный, у urltest — самый быстрый по настоящему замеру
    async Task<string?> Now(string group)
    {
        var ob = _out[group];
        var members = Members(ob).ToList();
        if ((string?)ob["type"] == "selector")
            lock (_selected)
                return _selected.GetValueOrDefault(group) ?? (string?)ob["default"] ?? members.FirstOrDefault();
        var delays = await Task.WhenAll(members.Select(Delay));
        var best = members.Zip(delays).Where(x => x.Second >= 0).OrderBy(x => x.Second).FirstOrDefault();
        return best.First ?? members.FirstOrDefault();
    }

    // задержка outbound: TCP-подключение к его серверу; у группы — к её текущему выбору
    async Task<int> Delay(string tag)
    {
        var ob = _out[tag];
        if (Members(ob).Any()) return await Now(tag) is { } now ? await Delay(now) : -1;
        var peer = ob["peers"]?[0];
        var host = (string?)ob["server"] ?? (string?)peer?["address"];
        var port = (int?)ob["server_port"] ?? (int?)peer?["port"] ?? 0;
        if (host == null || port <= 0) return -1;
        var sw = Stopwatch.StartNew();
        try
        {
            using var c = new TcpClient();
            using var cts = new CancellationTokenSource(5000);
            await c.ConnectAsync(host, port, cts.Token);
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch { return -1; }
    }

    static async Task<(string, byte[])> ReadHead(Stream s)
    {
        var data = new List<byte>();
        var buf = new byte[4096];
        while (true)
        {
            var n = await s.ReadAsync(buf);
            if (n == 0) break;
            data.AddRange(buf[..n]);
            var all = data.ToArray();
            var end = all.AsSpan().IndexOf("\r\n\r\n"u8);
            if (end >= 0) return (Encoding.UTF8.GetString(all, 0, end), all[(end + 4)..]);
        }
        return (Encoding.UTF8.GetString(data.ToArray()), []);
    }

    static async Task Reply(Stream s, int code, JsonObject? body)
    {
        var bytes = body == null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString());
        var head = $"HTTP/1.1 {code} {(code < 300 ? "OK" : "Error")}\r\nContent-Type: application/json\r\n" +
                   $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(bytes);
    }
}
