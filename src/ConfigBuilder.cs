using System.Text.Json.Nodes;

namespace Tonnel.Core;

/// <summary>Конфиги ядер: sing-box для всего подключения и Xray для серверов, которые умеет только он.</summary>
public static class ConfigBuilder
{
    // зоны, которые при BypassRu идут напрямую (рф — в punycode)
    private static readonly string[] RuZones = ["ru", "su", "xn--p1ai"];

    /// <summary>
    /// mixedPort 0 — режим TUN, иначе inbound mixed на 127.0.0.1:mixedPort. Серверы из viaXray
    /// подключаются как socks на 127.0.0.1 к порту их inbound в Xray.
    /// </summary>
    public static string Build(Settings st, List<Server> servers, int clashPort, string secret, int mixedPort,
        Dictionary<string, int> viaXray)
    {
        var tags = servers.Select(s => s.Tag).ToList();
        var outbounds = new JsonArray();
        foreach (var s in servers)
        {
            var ob = viaXray.TryGetValue(s.Tag, out var port)
                ? new JsonObject { ["type"] = "socks", ["server"] = "127.0.0.1", ["server_port"] = port, ["version"] = "5" }
                : JsonNode.Parse(s.OutboundJson)!.AsObject();
            ob["tag"] = s.Tag;
            outbounds.Add(ob);
        }
        outbounds.Add(new JsonObject
        {
            ["type"] = "urltest",
            ["tag"] = "auto",
            ["outbounds"] = LinkParser.Arr(tags),
            ["url"] = "https://www.gstatic.com/generate_204",
            ["interval"] = "3m",
        });
        outbounds.Add(new JsonObject
        {
            ["type"] = "selector",
            ["tag"] = "select",
            ["outbounds"] = LinkParser.Arr(tags.Prepend("auto")),
            ["default"] = tags.Contains(st.Selected) ? st.Selected : "auto",
            ["interrupt_exist_connections"] = true,
        });
        outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });

        var inbound = mixedPort == 0
            ? new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["address"] = LinkParser.Arr(["172.19.0.1/30", "fdfe:dcba:9876::1/126"]),
                ["auto_route"] = true,
                ["strict_route"] = true,
                ["stack"] = "mixed",
            }
            : new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = "mixed-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = mixedPort,
            };

        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
        };
        // в TUN трафик самого Xray не должен снова попасть в туннель
        if (mixedPort == 0 && viaXray.Count > 0)
            rules.Add(new JsonObject { ["process_name"] = LinkParser.Arr(["xray.exe"]), ["outbound"] = "direct" });
        if (st.BypassRu) rules.Add(new JsonObject { ["domain_suffix"] = LinkParser.Arr(RuZones), ["outbound"] = "direct" });

        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["type"] = "tcp", ["tag"] = "remote", ["server"] = st.RemoteDns, ["detour"] = "select" },
                    new JsonObject { ["type"] = "udp", ["tag"] = "local", ["server"] = st.DirectDns },
                },
                ["rules"] = st.BypassRu
                    ? new JsonArray(new JsonObject { ["domain_suffix"] = LinkParser.Arr(RuZones), ["server"] = "local" })
                    : new JsonArray(),
                ["final"] = "remote",
            },
            ["inbounds"] = new JsonArray(inbound),
            ["outbounds"] = outbounds,
            ["route"] = new JsonObject
            {
                ["rules"] = rules,
                ["final"] = "select",
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local",
            },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = "127.0.0.1:" + clashPort,
                    ["secret"] = secret,
                },
            },
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// Конфиг Xray: на каждый сервер из viaXray — inbound socks на 127.0.0.1 и его outbound
    /// (объект из LinkParser или массив-цепочка из подписки) с тегами, уникальными для сервера.
    /// </summary>
    public static string BuildXray(List<Server> servers, Dictionary<string, int> viaXray)
    {
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        foreach (var s in servers.Where(s => s.XrayJson != null && viaXray.ContainsKey(s.Tag)))
        {
            var node = JsonNode.Parse(s.XrayJson!);
            var chain = node is JsonArray a ? a.OfType<JsonObject>().ToList() : [node!.AsObject()];
            // старый тег → новый: s<tag>-0, s<tag>-1, …; ссылки цепочки переводятся так же
            var names = new Dictionary<string, string>();
            for (var i = 0; i < chain.Count; i++)
                if ((string?)chain[i]["tag"] is { } old) names.TryAdd(old, $"{s.Tag}-{i}");
            for (var i = 0; i < chain.Count; i++)
            {
                var ob = chain[i].DeepClone().AsObject();
                ob["tag"] = $"{s.Tag}-{i}";
                if (ob["proxySettings"]?["tag"] is { } p && names.TryGetValue((string)p!, out var pt))
                    ob["proxySettings"]!["tag"] = pt;
                if (ob["streamSettings"]?["sockopt"]?["dialerProxy"] is { } d && names.TryGetValue((string)d!, out var dt))
                    ob["streamSettings"]!["sockopt"]!["dialerProxy"] = dt;
                outbounds.Add(ob);
            }
            inbounds.Add(new JsonObject
            {
                ["tag"] = "in-" + s.Tag,
                ["listen"] = "127.0.0.1",
                ["port"] = viaXray[s.Tag],
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["udp"] = true },
            });
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = LinkParser.Arr(["in-" + s.Tag]),
                ["outboundTag"] = $"{s.Tag}-0",
            });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["rules"] = rules },
        }.ToJsonString();
    }
}
