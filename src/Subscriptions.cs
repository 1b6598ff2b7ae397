/*
 * Downloads a subscription over HTTP, or takes pasted text, turns the body into Server records and
 * copies metadata from the response headers onto a Subscription. Fetch checks the URL, optionally
 * sends a hashed machine id, and parses the body before it touches the subscription. Then it reads
 * the headers, stamps each server with the subscription Id and drops duplicate tags. ParseBody
 * picks the format by inspecting the text itself. A single shared HttpClient serves every fetch.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Tonnel.Core;

/// <summary>Загрузка подписок и разбор их содержимого.</summary>
public static class Subscriptions
{
    // заголовки вроде profile-title и announce приходят и в UTF-8
    private static readonly HttpClient Http = new(new SocketsHttpHandler { ResponseHeaderEncodingSelector = (_, _) => Encoding.UTF8 })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Загружает подписку. При успехе обновляет existing на месте (Id сохраняется) или создаёт новую;
    /// при ошибке existing не трогается.
    /// </summary>
    public static async Task<Subscription> Fetch(string url, Subscription? existing, bool sendHwid)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Неверная ссылка на подписку: " + url);
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.UserAgent.ParseAdd("Tunnel/" + Updater.Current.ToString(3));
        if (sendHwid)
        {
            req.Headers.Add("x-hwid", Hwid());
            req.Headers.Add("x-device-os", "Windows");
            req.Headers.Add("x-ver-os", Environment.OSVersion.Version.ToString());
        }
        using var resp = await Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // Parsing comes before any change to sub, so a failed request, a bad status or an empty
        // result throws while existing is still untouched.
        var servers = ParseBody(await resp.Content.ReadAsStringAsync());
        if (servers.Count == 0)
            throw new InvalidOperationException("В подписке нет ни одного сервера, который удалось разобрать.");

        string? Header(string name)
            => resp.Headers.TryGetValues(name, out var v) ? v.FirstOrDefault()?.Trim() : null;
        static string? Text(string? v)
            => v is not null && v.StartsWith("base64:", StringComparison.OrdinalIgnoreCase) ? LinkParser.B64(v[7..]) : v;

        // A new subscription gets the first 12 hex characters of a dashless GUID as its Id, and
        // the host as its name until a non-empty profile-title replaces it.
        var sub = existing ?? new Subscription { Id = Guid.NewGuid().ToString("N")[..12], Url = url, Name = uri.Host };
        if (Text(Header("profile-title")) is { Length: > 0 } title) sub.Name = title.Trim();
        if (Header("subscription-userinfo") is { } info)
        {
            // For "upload=1024; download=2048.7; foo=1; total=x", Upload becomes 1024 and Download
            // becomes 2048 (the cast truncates). Unknown keys and values that are not numbers are
            // skipped, and the invariant culture keeps "1.5e9" parseable on any locale.
            foreach (var part in info.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
                if (kv.Length != 2 || !double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) continue;
                switch (kv[0].ToLowerInvariant())
                {
                    case "upload": sub.Upload = (long)n; break;
                    case "download": sub.Download = (long)n; break;
                    case "total": sub.Total = (long)n; break;
                    case "expire": sub.Expire = (long)n; break;
                }
            }
        }
        // Only a positive integer replaces UpdateHours, so a missing or bad header keeps the
        // earlier value.
        if (int.TryParse(Header("profile-update-interval"), out var hours) && hours > 0) sub.UpdateHours = hours;
        // These three fields are overwritten on every fetch, and they become null when the header
        // is absent.
        sub.SupportUrl = Header("support-url");
        sub.Announce = Text(Header("announce"));
        sub.WebPage = Header("profile-web-page-url");

        // The Id is stamped before Dedupe so that even the kept duplicates point at this
        // subscription.
        foreach (var s in servers) s.SubId = sub.Id;
        Dedupe(servers);
        sub.Servers = servers;
        sub.UpdatedAt = DateTime.UtcNow;
        sub.LastError = null;
        return sub;
    }

    /// <summary>Тело подписки или вставленный текст: conf WireGuard, base64, строки-ссылки или JSON-конфиги Xray.</summary>
    public static List<Server> ParseBody(string text)
    {
        text = text.Trim().TrimStart('\uFEFF');
        if (text.Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
            return LinkParser.ParseWireGuardConf(text, "WireGuard") is { } wg ? [wg] : [];
        // This test comes after the WireGuard check because a conf that begins with "[Interface]"
        // also starts with '['.
        if (text.StartsWith('[') || text.StartsWith('{')) return ParseXray(JsonNode.Parse(text));
        // Base64 decoding is tried only when the text has no "://", so plain link lists are never
        // decoded.
        if (!text.Contains("://") && LinkParser.B64(text) is { } decoded) text = decoded;
        return text.Split('\n').Select(LinkParser.Parse).OfType<Server>().ToList();
    }

    /// <summary>Оставляет первый сервер с каждым Tag: теги становятся тегами outbound в sing-box.</summary>
    public static void Dedupe(List<Server> servers)
    {
        var seen = new HashSet<string>();
        // Add returns false for a tag already seen, so for tags a, b, a only the first a and b
        // remain.
        servers.RemoveAll(s => !seen.Add(s.Tag));
    }

    // Xray JSON: массив клиентских конфигов или один. Сервер — цепочка outbound: первый
    // прокси-outbound и те, через которые он подключается (proxySettings / dialerProxy).
    private static List<Server> ParseXray(JsonNode? root)
    {
        var list = new List<Server>();
        var configs = root is JsonArray arr ? arr.OfType<JsonObject>() : root is JsonObject one ? [one] : [];
        foreach (var cfg in configs)
        {
            if (cfg["outbounds"] is not JsonArray obs) continue;
            var all = obs.OfType<JsonObject>().ToList();
            // An outbound that has no protocol is skipped as well, because null is in the excluded
            // set.
            var first = all.FirstOrDefault(o => (string?)o["protocol"] is not (null or "freedom" or "blackhole" or "dns" or "loopback"));
            if (first == null) continue;
            var chain = new JsonArray();
            // The length bound stops reference cycles: with 3 outbounds where A dials via B and B
            // via A, the chain holds at most 3 entries.
            for (var o = first; o != null && chain.Count < all.Count; )
            {
                chain.Add(o.DeepClone());
                // proxySettings.tag wins over streamSettings.sockopt.dialerProxy when both are
                // present.
                var via = (string?)o["proxySettings"]?["tag"] ?? (string?)o["streamSettings"]?["sockopt"]?["dialerProxy"];
                o = via == null ? null : all.FirstOrDefault(x => (string?)x["tag"] == via);
            }
            var s = first["settings"];
            // The endpoint is the first vnext entry, otherwise the first servers entry, otherwise
            // the settings object itself.
            var ep = s?["vnext"]?[0] ?? s?["servers"]?[0] ?? s;
            var host = (string?)ep?["address"] ?? "";
            // The port must be a JSON number that fits in an int; a string such as "443" gives 0,
            // and the config is skipped.
            var port = ep?["port"] is JsonValue p && p.TryGetValue<int>(out var n) ? n : 0;
            if (host == "" || port <= 0) continue;
            var proto = (string?)first["protocol"] ?? "";
            var name = ((string?)cfg["remarks"])?.Trim() is { Length: > 0 } r ? r : $"{host}:{port}";
            list.Add(new Server
            {
                Tag = "s" + LinkParser.Hash($"{proto}|{host}|{port}|{name}"),
                Name = name,
                Protocol = proto switch
                {
                    "vless" => "VLESS", "vmess" => "VMess", "trojan" => "Trojan", "shadowsocks" => "Shadowsocks",
                    _ => proto.ToUpperInvariant(),
                } + (chain.Count > 1 ? " · цепочка" : ""),
                Host = host,
                Port = port,
                Country = Countries.Detect(name),
                XrayJson = chain.ToJsonString(),
            });
        }
        return list;
    }

    // Стабильный идентификатор этого компьютера для панели подписки: хеш MachineGuid.
    private static string Hwid()
    {
        string? guid = null;
        try
        {
            // Any registry failure leaves guid null, and the machine name is used instead.
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;
        }
        catch { }
        guid ??= Environment.MachineName;
        // SHA-256 gives 64 uppercase hex characters; the first 32 are kept and lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid)))[..32].ToLowerInvariant();
    }
}
