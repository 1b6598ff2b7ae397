using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Tonnel.Core;

/// <summary>Разбор одной ссылки на сервер во внутренние объекты. Протокол определяется по схеме URI.</summary>
public static class LinkParser
{
    /// <summary>Парсит одну строку-ссылку. Возвращает null для комментариев/мусора.</summary>
    public static Server? Parse(string line)
    {
        line = line.Trim();
        // Trimming first means an indented "#" line still counts as a comment.
        if (line.Length == 0 || line.StartsWith('#')) return null;

        var i = line.IndexOf("://", StringComparison.Ordinal);
        // i <= 0 rejects lines without "://" and lines that begin with it, so an empty scheme
        // never reaches the switch.
        if (i <= 0) return null;
        var scheme = line[..i].ToLowerInvariant();
        try
        {
            // Several schemes share a builder ("hy2" and "hysteria2", "wg" and "wireguard",
            // "socks" and "socks5"); an unknown scheme gives null just as a broken link does.
            return scheme switch
            {
                "vless" => Vless(line),
                "vmess" => Vmess(line),
                "trojan" => Trojan(line),
                "ss" => Shadowsocks(line),
                "hysteria2" or "hy2" => Hysteria2(line),
                "hysteria" => Hysteria1(line),
                "tuic" => Tuic(line),
                "wg" or "wireguard" => WireGuard(line),
                "socks" or "socks5" => Socks(line),
                "anytls" => AnyTls(line),
                _ => null,
            };
        }
        catch
        {
            // The builders report a bad link only by throwing: Finish throws FormatException on a
            // missing host or port, and index or JSON errors propagate. This catch turns all of
            // them into a skipped line.
            return null;
        }
    }

    // ---------- парсеры схем ----------

    private static Server Vless(string line)
    {
        var u = Url.Split(line);
        var ob = new JsonObject
        {
            ["type"] = "vless",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["uuid"] = u.User,
        };
        var flow = u.Q("flow");
        // Any flow beginning with xtls-rprx-vision, for example "xtls-rprx-vision-udp443", is
        // reduced to plain "xtls-rprx-vision"; every other flow value is dropped from the
        // outbound.
        if (flow is not null && flow.StartsWith("xtls-rprx-vision", StringComparison.OrdinalIgnoreCase)) ob["flow"] = "xtls-rprx-vision";
        ob["packet_encoding"] = "xudp";

        // Missing or empty query values fall back to no security and tcp transport, because Q
        // treats an empty value as absent.
        var sec = (u.Q("security") ?? "none").ToLowerInvariant();
        var net = (u.Q("type") ?? "tcp").ToLowerInvariant();

        if (net is "xhttp" or "splithttp") // XHTTP — транспорт только Xray. Идёт в полный конфиг, sing-box его не получает.
        {
            // ob still goes through Finish so the host and port checks and the tag work as for
            // other links; afterwards the outbound is blanked and the Xray JSON takes its place.
            var server = Finish(u.Name, u.Host, u.Port, Label("VLESS", sec, "xhttp"), ob, null);
            server.OutboundJson = "";
            server.XrayJson = XrayVless(u, sec).ToJsonString();
            return server;
        }

        // With security none, Tls returns null and the outbound gets no tls block at all.
        var tls = Tls(u, sec, u.Host);
        if (tls is not null) ob["tls"] = tls;
        var transport = Transport(net, u.Q("host"), u.Q("path"), u.Q("serviceName"), u.Q("headerType"));
        if (transport is not null) ob["transport"] = transport;

        // The link is still returned when the transport is unknown, but TransportUnsupported fills
        // in a message for it.
        return Finish(u.Name, u.Host, u.Port, Label("VLESS", sec, net), ob, TransportUnsupported(net));
    }

    /// <summary>VLESS+XHTTP как полный конфиг Xray. Опции — из v2rayN: xhttpSettings.path/host/mode/extra.</summary>
    private static JsonObject XrayVless(Url u, string sec)
    {
        // Unlike the sing-box path, the flow value here is passed through exactly as written in
        // the link.
        var user = new JsonObject { ["id"] = u.User, ["encryption"] = u.Q("encryption") ?? "none" };
        var flow = u.Q("flow");
        if (flow is not null) user["flow"] = flow;

        var x = new JsonObject
        {
            ["path"] = u.Q("path") ?? "/",
            ["mode"] = u.Q("mode") ?? "auto",
        };
        var xhHost = u.Q("host");
        if (xhHost is not null) x["host"] = xhHost;
        var extra = u.Q("extra"); // доп. параметры xhttp (JSON) — как в v2rayN; битый JSON молча игнорим.
        if (extra is not null)
        {
            // The extra value is parsed as JSON so it nests as an object rather than as an escaped
            // string.
            try { x["extra"] = JsonNode.Parse(extra); } catch { }
        }

        // Only reality and tls pass through; any other value, xtls included, becomes "none" in the
        // Xray stream.
        var stream = new JsonObject
        {
            ["network"] = "xhttp",
            ["security"] = sec is "reality" or "tls" ? sec : "none",
            ["xhttpSettings"] = x,
        };
        // The SNI falls back to the host query parameter and then to the address itself.
        var serverName = u.Q("sni") ?? u.Q("host") ?? u.Host;
        var fp = u.Q("fp") ?? "chrome";
        // For reality the public key and short id become empty strings when absent, and the
        // fingerprint defaults to chrome.
        if (sec == "reality")
        {
            var r = new JsonObject
            {
                ["serverName"] = serverName,
                ["publicKey"] = u.Q("pbk") ?? "",
                ["shortId"] = u.Q("sid") ?? "",
                ["fingerprint"] = fp,
            };
            var spx = u.Q("spx");
            if (spx is not null) r["spiderX"] = spx;
            stream["realitySettings"] = r;
        }
        else if (sec == "tls")
        {
            var t = new JsonObject { ["serverName"] = serverName, ["fingerprint"] = fp };
            var alpn = u.Q("alpn");
            // ALPN entries are split on commas without trimming, unlike in Tls.
            if (alpn is not null) t["alpn"] = Arr(alpn.Split(','));
            var ai = u.Q("allowInsecure");
            if (ai is "1" or "true") t["allowInsecure"] = true;
            stream["tlsSettings"] = t;
        }

        // Xray nests the address and user under settings.vnext, with a single server entry holding
        // a single user.
        return new JsonObject
        {
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = u.Host,
                    ["port"] = u.Port,
                    ["users"] = new JsonArray(user),
                }),
            },
            ["streamSettings"] = stream,
        };
    }

    private static Server Trojan(string line)
    {
        var u = Url.Split(line);
        var ob = new JsonObject
        {
            ["type"] = "trojan",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["password"] = u.User,
        };
        // Trojan defaults to TLS when the link has no security parameter, unlike VLESS.
        var sec = (u.Q("security") ?? "tls").ToLowerInvariant();
        var net = (u.Q("type") ?? "tcp").ToLowerInvariant();
        var tls = Tls(u, sec, u.Host);
        if (tls is not null) ob["tls"] = tls;
        var transport = Transport(net, u.Q("host"), u.Q("path"), u.Q("serviceName"), u.Q("headerType"));
        if (transport is not null) ob["transport"] = transport;
        // Passing "none" in place of "tls" keeps the label free of a TLS part that would be on
        // every Trojan link; a WebSocket link reads "Trojan · WS", while reality still shows.
        return Finish(u.Name, u.Host, u.Port, Label("Trojan", sec == "tls" ? "none" : sec, net), ob, TransportUnsupported(net));
    }

    private static Server Vmess(string line)
    {
        // Everything after "://" up to the first '#' is treated as base64; B64 returns null if it
        // does not decode.
        var b64 = B64(line[(line.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('#')[0]);
        if (b64 is null || !b64.TrimStart().StartsWith('{'))
        {
            // не-JSON-вариант VMess — парсим как VLESS поведение: share-link "vmess://uuid@host:port?..." (Clash-подобный)
            var t = Vless("vless" + line[5..]); // schema меняем, остальное — vless-логика
            // The VLESS outbound is then turned into VMess: the type is renamed, the VLESS-only
            // flow and packet_encoding keys are removed, and cipher security is set to auto.
            var obl = JsonNode.Parse(t.OutboundJson)!.AsObject();
            obl["type"] = "vmess";
            obl.Remove("flow");
            obl.Remove("packet_encoding");
            obl["security"] = "auto";
            t.OutboundJson = obl.ToJsonString();
            t.Protocol = t.Protocol.Replace("VLESS", "VMess");
            return t;
        }
        var j = JsonNode.Parse(b64)!.AsObject();
        // S returns "" for a missing key and stringifies numbers, so "port": 443 and "port": "443"
        // both parse.
        string S(string k) => j[k]?.ToString() ?? "";
        var host = S("add");
        // A port that does not parse stays 0, and Finish then rejects the link; a bad aid simply
        // leaves alter_id at 0.
        int.TryParse(S("port"), out var port);
        int.TryParse(S("aid"), out var alterId);
        var ob = new JsonObject
        {
            ["type"] = "vmess",
            ["server"] = host,
            ["server_port"] = port,
            ["uuid"] = S("id"),
            ["security"] = string.IsNullOrEmpty(S("scy")) ? "auto" : S("scy"),
            ["alter_id"] = alterId,
        };
        var net = string.IsNullOrEmpty(S("net")) ? "tcp" : S("net").ToLowerInvariant();
        // TLS is on only when the JSON field "tls" equals "tls", in any letter case.
        var tlsOn = S("tls").ToLowerInvariant() == "tls" ? "tls" : "none";
        if (tlsOn == "tls")
        {
            // An empty Url is filled with just the JSON's TLS fields so Tls can be reused; the
            // "add" address is its last SNI fallback.
            var u = new Url();
            if (S("sni") != "") u.Query["sni"] = S("sni");
            if (S("host") != "") u.Query["host"] = S("host");
            if (S("alpn") != "") u.Query["alpn"] = S("alpn");
            if (S("fp") != "") u.Query["fp"] = S("fp");
            ob["tls"] = Tls(u, "tls", host)!;
        }
        // The JSON path doubles as the gRPC service name, and the JSON "type" field acts as the
        // tcp header type.
        var transport = Transport(net, S("host"), S("path"), S("path"), S("type"));
        if (transport is not null) ob["transport"] = transport;
        return Finish(S("ps"), host, port, Label("VMess", tlsOn, net), ob, TransportUnsupported(net));
    }

    private static Server Shadowsocks(string line)
    {
        var rest = line[5..]; // "ss://"
        var name = "";
        var h = rest.IndexOf('#');
        if (h >= 0)
        {
            name = Uri.UnescapeDataString(rest[(h + 1)..]);
            rest = rest[..h];
        }

        var qstr = "";
        var qn = rest.IndexOf('?');
        if (qn >= 0)
        {
            qstr = rest[(qn + 1)..];
            rest = rest[..qn];
        }

        // SIP002: ss://base64(method:password)@host:port[?plugin=...]; SIP002-ss:// и легаси ss://base64(method:password@host:port)
        rest = rest.TrimEnd('/');
        // Without an '@' the whole body is the legacy base64 form, and it is decoded before the
        // split below.
        if (!rest.Contains('@')) rest = B64(rest) ?? throw new FormatException();
        // The last '@' is used, so an '@' inside the password stays in the userinfo.
        var at = rest.LastIndexOf('@');
        var userinfo = rest[..at];
        var hostport = rest[(at + 1)..];
        var userdec = Uri.UnescapeDataString(userinfo);
        // SIP002 base64-encodes "method:password"; an unescaped userinfo without a colon is taken
        // to be in that form.
        if (!userdec.Contains(':')) userdec = B64(userdec) ?? throw new FormatException();
        // Only the first colon separates the method, so a password such as "a:b" keeps its colon.
        var colon = userdec.IndexOf(':');
        var method = userdec[..colon];
        var password = userdec[(colon + 1)..];

        // A dummy "x" user is added so Url.Split can parse the host, port and query in the usual
        // way.
        var u = Url.Split($"ss://x@{hostport}{(qstr.Length > 0 ? "?" + qstr : "")}");
        var ob = new JsonObject
        {
            ["type"] = "shadowsocks",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["method"] = method,
            ["password"] = password,
        };
        var plugin = u.Q("plugin");
        if (plugin is not null)
        {
            // "obfs-local;obfs=http" gives plugin "obfs-local" and plugin_opts "obfs=http".
            var semi = plugin.IndexOf(';');
            ob["plugin"] = semi >= 0 ? plugin[..semi] : plugin;
            if (semi >= 0) ob["plugin_opts"] = plugin[(semi + 1)..];
        }

        return Finish(name, u.Host, u.Port, "Shadowsocks", ob, null);
    }

    private static Server Hysteria2(string line)
    {
        var u = Url.Split(line);
        // Hysteria links may leave the port out; 443 is used so that Finish does not reject port
        // 0.
        var port = u.Port == 0 ? 443 : u.Port;
        var ob = new JsonObject
        {
            ["type"] = "hysteria2",
            ["server"] = u.Host,
            ["server_port"] = port,
            ["password"] = u.User,
        };
        // диапазоны портов: "443,20000-30000" или параметр mport
        var ranges = new List<string>();
        var mports = (u.PortRaw.Contains(',') || u.PortRaw.Contains('-') ? u.PortRaw : "") + "," + u.Q("mport");
        foreach (var r in mports.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (r.Contains('-'))
                ranges.Add(r.Replace('-', ':'));
        if (ranges.Count > 0) ob["server_ports"] = Arr(ranges);
        if (u.Q("obfs") == "salamander")
            ob["obfs"] = new JsonObject { ["type"] = "salamander", ["password"] = u.Q("obfs-password") ?? "" };
        // The ALPN is always h3, whatever the link says.
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = u.Q("sni") ?? u.Host,
            ["alpn"] = Arr(new[] { "h3" }),
        };
        var ins = u.Q("insecure");
        if (ins is "1" or "true") tls["insecure"] = true;
        ob["tls"] = tls;
        return Finish(u.Name, u.Host, port, "Hysteria2", ob, null);
    }

    private static Server Tuic(string line)
    {
        var u = Url.Split(line);
        var auth = u.User; // uuid:password или только uuid
        var c = auth.IndexOf(':');
        // The userinfo is split at the first colon. With no colon the password comes from the
        // query, and congestion control and relay mode default to bbr and native.
        var ob = new JsonObject
        {
            ["type"] = "tuic",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["uuid"] = c >= 0 ? auth[..c] : auth,
            ["password"] = c >= 0 ? auth[(c + 1)..] : (u.Q("password") ?? ""),
            ["congestion_control"] = u.Q("congestion_control") ?? "bbr",
            ["udp_relay_mode"] = u.Q("udp_relay_mode") ?? "native",
        };
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = u.Q("sni") ?? u.Host,
            ["alpn"] = Arr((u.Q("alpn") ?? "h3").Split(',')),
        };
        // Either spelling of the insecure flag, with the value "1" or "true", turns off
        // certificate checks.
        var ins = u.Q("allow_insecure") is "1" or "true" || u.Q("insecure") is "1" or "true";
        if (ins) tls["insecure"] = true;
        ob["tls"] = tls;
        return Finish(u.Name, u.Host, u.Port, "TUIC", ob, null);
    }

    private static Server Hysteria1(string line)
    {
        var u = Url.Split(line);
        var port = u.Port == 0 ? 443 : u.Port;
        // up/down are alternative key names. A missing, non-numeric or non-positive value falls
        // back to 50 up and 100 down.
        int.TryParse(u.Q("upmbps") ?? u.Q("up"), out var upM);
        int.TryParse(u.Q("downmbps") ?? u.Q("down"), out var downM);
        var ob = new JsonObject
        {
            ["type"] = "hysteria",
            ["server"] = u.Host,
            ["server_port"] = port,
            ["up_mbps"] = upM > 0 ? upM : 50,
            ["down_mbps"] = downM > 0 ? downM : 100,
        };
        // An auth query value takes precedence over the userinfo; with neither, no auth_str is
        // written.
        var auth = u.Q("auth") ?? (u.User.Length > 0 ? u.User : null);
        if (auth is not null) ob["auth_str"] = auth;
        var obfs = u.Q("obfsParam") ?? u.Q("obfs-password");
        if (obfs is not null) ob["obfs"] = obfs;
        // The SNI is looked up as peer, then sni, then the host.
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = u.Q("peer") ?? u.Q("sni") ?? u.Host,
            ["alpn"] = Arr((u.Q("alpn") ?? "hysteria").Split(',')),
        };
        var ins = u.Q("insecure");
        if (ins is "1" or "true") tls["insecure"] = true;
        ob["tls"] = tls;
        // Only the udp protocol is usable; any other protocol value marks the server unsupported
        // but still returns it.
        string? unsup = (u.Q("protocol") ?? "udp") != "udp" ? "Hysteria с faketcp/wechat-video не поддерживается" : null;
        return Finish(u.Name, u.Host, port, "Hysteria", ob, unsup);
    }

    private static Server WireGuard(string line)
    {
        var u = Url.Split(line);
        return WireGuardServer(u.Name, u.Host, u.Port, u.User,
            u.Q("publickey") ?? u.Q("peer_public_key") ?? u.Q("pbk") ?? "",
            u.Q("presharedkey") ?? u.Q("psk"),
            u.Q("address") ?? u.Q("ip") ?? "10.0.0.2/32",
            u.Q("reserved"), u.Q("mtu"), null);
    }

    /// <summary>Сервер WireGuard — из ссылки или conf-файла.</summary>
    public static Server WireGuardServer(string name, string host, int port, string privateKey,
        string publicKey, string? psk, string addresses, string? reserved, string? mtu, string? unsupported)
    {
        var addr = addresses.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.Contains('/') ? a : a + (a.Contains(':') ? "/128" : "/32"));
        // The peer always routes all IPv4 and IPv6 traffic and sends a keepalive every 25 seconds.
        var peer = new JsonObject
        {
            ["address"] = host,
            ["port"] = port,
            ["public_key"] = publicKey,
            ["allowed_ips"] = Arr(new[] { "0.0.0.0/0", "::/0" }),
            ["persistent_keepalive_interval"] = 25,
        };
        if (!string.IsNullOrEmpty(psk)) peer["pre_shared_key"] = psk;
        if (!string.IsNullOrEmpty(reserved))
        {
            // Only exactly three values, each from 0 to 255, are accepted: "1,2,3" gives [1,2,3],
            // while "1,2" or "1,2,300" leave reserved out.
            var rb = reserved.Split(',').Select(x => int.TryParse(x.Trim(), out var v) ? v : -1).ToArray();
            if (rb.Length == 3 && rb.All(b => b is >= 0 and <= 255))
                peer["reserved"] = new JsonArray(rb.Select(b => (JsonNode)JsonValue.Create(b)).ToArray());
        }
        // An MTU that is missing, non-numeric or not positive becomes 1408.
        var ob = new JsonObject
        {
            ["type"] = "wireguard",
            ["address"] = Arr(addr),
            ["private_key"] = privateKey,
            ["peers"] = new JsonArray(peer),
            ["mtu"] = int.TryParse(mtu, out var m) && m > 0 ? m : 1408,
        };
        return Finish(name, host, port, "WireGuard", ob, unsupported);
    }

    private static Server Socks(string line)
    {
        var u = Url.Split(line);
        var ob = new JsonObject
        {
            ["type"] = "socks",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["version"] = "5",
        };
        var auth = u.User; // user:password или base64(user:password)
        // Credentials without a colon are tried as base64; the decoded text is used only if it
        // contains a colon.
        if (auth.Length > 0 && !auth.Contains(':'))
        {
            var decoded = B64(auth);
            if (decoded is not null && decoded.Contains(':')) auth = decoded;
        }
        // Without a colon no username or password is written, so the proxy is used without
        // authentication.
        if (auth.Contains(':'))
        {
            var c = auth.IndexOf(':');
            ob["username"] = auth[..c];
            ob["password"] = auth[(c + 1)..];
        }
        return Finish(u.Name, u.Host, u.Port, "SOCKS5", ob, null);
    }

    private static Server AnyTls(string line)
    {
        var u = Url.Split(line);
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = u.Q("sni") ?? u.Host,
        };
        if (u.Q("insecure") is "1" or "true") tls["insecure"] = true;
        var fp = u.Q("fp");
        // A fingerprint enables uTLS; without fp no utls block is written.
        if (fp is not null) tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fp };
        var ob = new JsonObject
        {
            ["type"] = "anytls",
            ["server"] = u.Host,
            ["server_port"] = u.Port,
            ["password"] = u.User,
            ["tls"] = tls,
        };
        return Finish(u.Name, u.Host, u.Port, "AnyTLS", ob, null);
    }

    /// <summary>Сервер WireGuard из conf-файла ([Interface]/[Peer]). Null, если нет ключей или Endpoint.</summary>
    public static Server? ParseWireGuardConf(string text, string name)
    {
        // Lines before the first section header fall under section "" and are ignored.
        var section = "";
        var iface = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            var s = raw.Trim();
            // Trim also removes the '\r' left by CRLF line endings after splitting on '\n'.
            if (s.StartsWith('#') || s.Length == 0) continue;
            if (s.StartsWith('['))
            {
                // "[Peer]" becomes "peer"; a header is matched only after trimming its brackets
                // and lowercasing.
                section = s.Trim('[', ']').ToLowerInvariant();
                continue;
            }
            var eq = s.IndexOf('=');
            if (eq < 0) continue;
            var key = s[..eq].Trim();
            var value = s[(eq + 1)..].Trim();
            // A repeated Interface key keeps the last value.
            if (section == "interface") iface[key] = value;
            else if (section == "peer" && !peer.ContainsKey(key)) peer[key] = value; // при нескольких peer берётся первое значение
        }
        // PrivateKey, PublicKey and Endpoint are required; other keys have defaults or are
        // optional.
        if (!iface.TryGetValue("PrivateKey", out var privateKey) || !peer.TryGetValue("PublicKey", out var publicKey) ||
            !peer.TryGetValue("Endpoint", out var endpoint))
            return null;

        // The last colon splits host from port, so "[2001:db8::1]:51820" gives host "2001:db8::1"
        // and port 51820.
        var colon = endpoint.LastIndexOf(':');
        var host = endpoint[..colon].Trim('[', ']');
        int.TryParse(endpoint[(colon + 1)..], out var port);
        // параметры маскировки AmneziaWG
        var amnezia = new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4" }.Any(iface.ContainsKey);
        // Any one of the AmneziaWG keys in Interface is enough to mark the server unsupported;
        // reserved is never read from conf files.
        var server = WireGuardServer(name, host, port, privateKey, publicKey,
            peer.GetValueOrDefault("PresharedKey"),
            iface.GetValueOrDefault("Address") ?? "10.0.0.2/32",
            null, iface.GetValueOrDefault("MTU"),
            amnezia ? "AmneziaWG работает только в клиенте Amnezia: ядро sing-box не умеет его маскировку" : null);
        // The label is replaced after WireGuardServer has built the server, so the tag is still
        // derived from the "wireguard" type.
        if (amnezia) server.Protocol = "AmneziaWG";
        return server;
    }

    private static JsonObject? Tls(Url u, string sec, string? host)
    {
        // Returns null for any security other than tls, reality or xtls, so callers add a tls
        // block only when this returns one.
        if (sec != "tls" && sec != "reality" && sec != "xtls") return null;
        var tls = new JsonObject { ["enabled"] = true };
        // The SNI is looked up as sni, then peer, then the host query parameter, then the address
        // passed in; only the first comma-separated name is used.
        var sni = u.Q("sni") ?? u.Q("peer") ?? u.Q("host") ?? host;
        if (sni is not null) tls["server_name"] = sni.Split(',')[0];
        if (u.Q("allowInsecure") is "1" or "true" || u.Q("insecure") is "1" or "true") tls["insecure"] = true;
        var alpn = u.Q("alpn");
        // ALPN entries are trimmed and empty ones dropped: "h2, ,http/1.1" gives
        // ["h2","http/1.1"].
        if (alpn is not null) tls["alpn"] = Arr(alpn.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0));
        var fp = u.Q("fp");
        // Reality always gets a uTLS fingerprint, chrome by default.
        if (sec == "reality" && fp == null) fp = "chrome";
        if (fp is not null) tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fp };
        // The public key and short id become empty strings when absent.
        if (sec == "reality")
            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = u.Q("pbk") ?? "",
                ["short_id"] = u.Q("sid") ?? "",
            };
        return tls;
    }

    // ---------- транспорт ----------

    private static JsonObject? Transport(string net, string? host, string? path, string? service, string? headerType)
    {
        // Blank host and path values are treated like missing ones, so no empty Host header or
        // path is written.
        host = string.IsNullOrWhiteSpace(host) ? null : host;
        path = string.IsNullOrWhiteSpace(path) ? null : path;
        switch (net)
        {
            case "ws":
                var ws = new JsonObject { ["type"] = "ws" };
                var wsPath = path ?? "/";
                // For path "/ws?ed=2560", max_early_data becomes 2560 and the path "/ws"; for
                // "?ed=2048" the path left empty is reset to "/".
                var ed = Regex.Match(wsPath, @"[?&]ed=(\d+)");
                if (ed.Success) // соглашение v2rayN об early-data: ..?ed=2560 → заголовок Sec-WebSocket-Protocol
                {
                    ws["max_early_data"] = int.Parse(ed.Groups[1].Value);
                    ws["early_data_header_name"] = "Sec-WebSocket-Protocol";
                    wsPath = Regex.Replace(wsPath, @"[?&]ed=\d+", "");
                    if (wsPath.Length == 0) wsPath = "/";
                }
                ws["path"] = wsPath;
                if (host is not null) ws["headers"] = new JsonObject { ["Host"] = host };
                return ws;
            case "grpc":
                var g = new JsonObject { ["type"] = "grpc" };
                // gRPC uses serviceName and falls back to the path, which is how VMess JSON sends
                // it.
                g["service_name"] = !string.IsNullOrWhiteSpace(service) ? service : (path ?? "");
                return g;
            case "h2" or "http":
                var h = new JsonObject { ["type"] = "http" };
                // Several hosts separated by commas become a trimmed list.
                if (host is not null) h["host"] = Arr(host.Split(',').Select(x => x.Trim()));
                if (path is not null) h["path"] = path;
                return h;
            case "httpupgrade":
                var hu = new JsonObject { ["type"] = "httpupgrade", ["path"] = path ?? "/" };
                if (host is not null) hu["host"] = host;
                return hu;
            case "tcp" or "raw":
                // Plain tcp needs no transport block (null); only an HTTP header type turns it
                // into an http transport.
                if (headerType == "http")
                {
                    var o = new JsonObject { ["type"] = "http" };
                    if (host is not null) o["host"] = Arr(host.Split(',').Select(x => x.Trim()));
                    if (path is not null) o["path"] = path;
                    return o;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Known networks give null; xhttp gets its own message, and any other name such as "kcp" gives
    /// a generic one.
    /// </summary>
    private static string? TransportUnsupported(string net) => net switch
    {
        "tcp" or "raw" or "ws" or "h2" or "grpc" or "http" or "httpupgrade" => null,
        "xhttp" or "splithttp" => "XHTTP не поддерживается ядром sing-box",
        var n => $"Транспорт {n} не поддерживается",
    };

    private static string Label(string proto, string sec, string net)
    {
        var parts = new List<string> { proto };
        if (sec == "reality") parts.Add("Reality");
        // Label("VLESS", "reality", "grpc") gives "VLESS · Reality · gRPC"; Label("VLESS", "tls",
        // "ws") gives "VLESS · WS · TLS".
        if (net != "tcp" && net != "raw") parts.Add(net switch { "ws" => "WS", "grpc" => "gRPC", "httpupgrade" => "HTTPUpgrade", "xhttp" => "XHTTP", _ => net.ToUpperInvariant() });
        if (sec == "tls") parts.Add("TLS");
        return string.Join(" · ", parts);
    }

    private static Server Finish(string name, string host, int port, string label, JsonObject ob, string? unsupported)
    {
        // Every builder passes through this check, so a link with no host or a port outside
        // 1–65535 always ends in the catch in Parse.
        if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535) throw new FormatException("нет адреса или порта");
        // A nameless server is shown as "host:port".
        name = string.IsNullOrWhiteSpace(name) ? $"{host}:{port}" : name.Trim();
        // The tag depends on type, host, port and name, so two links that differ only in
        // credentials or query parameters get the same tag.
        var tag = "s" + Hash($"{ob["type"]}|{host}|{port}|{name}");
        return new Server
        {
            Tag = tag,
            Name = name,
            Protocol = label,
            Host = host,
            Port = port,
            Country = Countries.Detect(name),
            Unsupported = unsupported,
            OutboundJson = ob.ToJsonString(),
        };
    }

    /// <summary>
    /// Keeps the first 10 hex characters (40 bits) of the SHA-1 of the UTF-8 text, lowercased.
    /// </summary>
    public static string Hash(string s)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 10).ToLowerInvariant();

    /// <summary>
    /// Wraps each string as a JsonValue so any sequence becomes a JSON string array.
    /// </summary>
    internal static JsonArray Arr(IEnumerable<string> items) => new(items.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());

    // ---------- утилиты ----------

    /// <summary>Base64 (стандартный/URL-safe, с padding и без, с переносами).</summary>
    public static string? B64(string s)
    {
        // Spaces and line breaks are removed and URL-safe characters mapped back, so both
        // alphabets decode the same way.
        s = s.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        s = s.Replace('-', '+').Replace('_', '/');
        if (s.Length == 0) return null;
        // Padding is added to a multiple of four: length 6 gains "==", length 8 gains nothing.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try
        {
            var bytes = Convert.FromBase64String(s);
            // Bytes that are not valid UTF-8 still decode, with replacement characters, instead of
            // returning null.
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Разбор URI без .NET-нормализации (path, host с портом, userinfo).</summary>
    public sealed class Url
    {
        /// <summary>
        /// Fields are filled by Split; values not found in the link stay "" or 0.
        /// </summary>
        public string User = "";
        public string Host = "";
        public int Port;
        public string PortRaw = "";
        public string Name = "";
        /// <summary>
        /// Query keys match in any case, and a repeated key keeps its last value.
        /// </summary>
        public readonly Dictionary<string, string> Query = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for both a missing key and an empty value, so callers' ?? fallbacks cover
        /// both.
        /// </summary>
        public string? Q(string key) => Query.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

        public static Url Split(string s)
        {
            var u = new Url();
            // Everything after the first "://" is parsed in turn: fragment, then query, then
            // userinfo, then host and port.
            var rest = s[(s.IndexOf("://", StringComparison.Ordinal) + 3)..];
            var name = rest.IndexOf('#');
            if (name >= 0)
            {
                // The fragment is cut first, so a '?' or '@' inside the name cannot disturb the
                // rest of the parse.
                u.Name = Uri.UnescapeDataString(rest[(name + 1)..]);
                rest = rest[..name];
            }
            var q = rest.IndexOf('?');
            if (q >= 0)
            {
                foreach (var pair in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    var k = eq >= 0 ? pair[..eq] : pair;
                    var v = eq >= 0 ? pair[(eq + 1)..] : "";
                    // Keys and values are percent-decoded separately after splitting, so an
                    // encoded '&' or '=' stays inside its value.
                    u.Query[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v);
                }
                rest = rest[..q];
            }
            // A trailing slash, as in "host:443/?...", is dropped before the port is read.
            rest = rest.TrimEnd('/');
            // The last '@' separates userinfo, so an '@' inside a password does not cut it short.
            var at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                u.User = Uri.UnescapeDataString(rest[..at]);
                rest = rest[(at + 1)..];
            }
            // A bracketed IPv6 host is taken without its brackets, and the port is read only from
            // a ':' right after ']'.
            if (rest.StartsWith('['))
            {
                var br = rest.IndexOf(']');
                u.Host = rest[1..br];
                var after = rest[(br + 1)..];
                if (after.StartsWith(':')) u.PortRaw = after[1..];
            }
            else
            {
                // The last colon separates host from port; with no colon the whole text is the
                // host and the port stays 0.
                var colon = rest.LastIndexOf(':');
                if (colon >= 0)
                {
                    u.Host = rest[..colon];
                    u.PortRaw = rest[(colon + 1)..];
                }
                else
                    u.Host = rest;
            }
            // Only leading digits count: "443,20000-30000" gives 443, and a non-numeric port gives
            // 0.
            int.TryParse(new string(u.PortRaw.TakeWhile(char.IsDigit).ToArray()), out u.Port);
            return u;
        }
    }
}
