using System.Net;
using System.Text.Json.Nodes;

namespace Tonnel.Core;

/// <summary>
/// Проверка конфигов, присланных службе: служба работает под SYSTEM, и конфиг не должен давать
/// ядру слушать сеть за пределами этого компьютера или читать и писать файлы по своему выбору.
/// Возвращает конфиг для запуска или бросает исключение с причиной.
/// </summary>
public static class ConfigGuard
{
    // пути к файлам TLS в любом месте конфига Xray
    private static readonly string[] XrayFiles = ["certificateFile", "keyFile"];

    public static string SingBox(string json)
    {
        var root = Root(json);
        foreach (var ib in Items(root["inbounds"]))
            if ((string?)ib["type"] != "tun" && !Loopback((string?)ib["listen"]))
                throw Refuse("inbound слушает не только этот компьютер");
        var clash = root["experimental"]?["clash_api"];
        if (clash?["external_controller"] is { } ctl && !Loopback(HostOf((string?)ctl)))
            throw Refuse("Clash API доступен не только с этого компьютера");
        if (clash?["external_ui"] != null) throw Refuse("external_ui не разрешён");
        if (root["log"]?["output"] != null) throw Refuse("запись журнала в файл не разрешена");
        if (root["experimental"]?["cache_file"]?["path"] != null) throw Refuse("путь к файлу кеша не разрешён");
        if (Items(root["route"]?["rule_set"]).Any(r => (string?)r["type"] == "local"))
            throw Refuse("локальные наборы правил не разрешены");
        // любой путь к файлу, папке или программе в любом месте конфига: сертификаты, ключи, tor
        if (HasKey(root, k => k.EndsWith("_path", StringComparison.Ordinal) || k.EndsWith("_directory", StringComparison.Ordinal)))
            throw Refuse("пути к файлам и папкам не разрешены");
        return json;
    }

    public static string Xray(string json)
    {
        var root = Root(json);
        foreach (var ib in Items(root["inbounds"]))
            if (!Loopback((string?)ib["listen"]))
                throw Refuse("inbound Xray слушает не только этот компьютер");
        if (root["log"] is JsonObject log && new[] { "access", "error" }.Any(k => (string?)log[k] is { Length: > 0 } v && v != "none"))
            throw Refuse("журнал Xray в файл не разрешён");
        if (HasKey(root, XrayFiles.Contains)) throw Refuse("пути к файлам сертификатов не разрешены");
        return json;
    }

    private static JsonObject Root(string json)
    {
        try { return JsonNode.Parse(json) as JsonObject ?? throw Refuse("конфиг не JSON-объект"); }
        catch (System.Text.Json.JsonException) { throw Refuse("конфиг не JSON-объект"); }
    }

    private static IEnumerable<JsonObject> Items(JsonNode? arr) => (arr as JsonArray)?.OfType<JsonObject>() ?? [];

    private static string? HostOf(string? hostPort)
    {
        if (hostPort == null) return null;
        var colon = hostPort.LastIndexOf(':');
        return (colon >= 0 ? hostPort[..colon] : hostPort).Trim('[', ']');
    }

    private static bool Loopback(string? host)
        => host is not null && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                                || IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

    private static bool HasKey(JsonNode? node, Func<string, bool> bad) => node switch
    {
        JsonObject o => o.Any(kv => bad(kv.Key) || HasKey(kv.Value, bad)),
        JsonArray a => a.Any(x => HasKey(x, bad)),
        _ => false,
    };

    private static InvalidOperationException Refuse(string why) => new("конфиг отклонён: " + why);
}
