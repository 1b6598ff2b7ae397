/*
 * Tests the TUN service end to end, along with the ConfigGuard checks it applies to incoming
 * configs. Requests go over the pipe through TunServiceClient.Call, which the helper blocks on.
 * Sing-box configs are built by ConfigBuilder.Build around the single Key server. The first test
 * drives one TunServiceHost through status, start, log polling, stop and refused starts in that
 * order, because each step depends on the core state the previous one left. The guard tests check
 * that built configs come back as the very same string, and that edited configs are refused when
 * they listen beyond loopback or name file paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Tonnel.Core;

namespace Tunnel.Tests;

public class ServiceTests
{
    /// <summary>
    /// A single trojan server on loopback, used to build every sing-box config in this class.
    /// </summary>
    private static readonly Server Key = new()
    {
        Tag = "s1", Name = "Ключ", Host = "127.0.0.1", Port = 1443,
        OutboundJson = """{"type":"trojan","server":"127.0.0.1","server_port":1443,"password":"p","tls":{"enabled":true}}""",
    };

    /// <summary>
    /// Each call takes a fresh free port for the Clash API. Edit passes 2080 as the mixed port;
    /// every other call passes 0.
    /// </summary>
    private static string Sing(int mixedPort = 0)
        => ConfigBuilder.Build(new Settings(), [Key], Platform.FreePort(), "secret", mixedPort, new());

    // синхронно: продолжения асинхронного теста под Wine шли бы на потоке ввода-вывода канала
    private static JsonElement Call(object request)
        => TunServiceClient.Call(request, 10000).GetAwaiter().GetResult() ?? throw new InvalidOperationException("служба не ответила");

    [Fact]
    public void ServiceRunsTheCoreAndAnswersOverThePipe()
    {
        // как TunWindowsService.OnStart
        using var host = new TunServiceHost();
        host.Start();

        // Before any start, status reports the service version and running false.
        var status = Call(new { cmd = "status" });
        Assert.Equal("1.0.0", status.GetProperty("version").GetString());
        Assert.False(status.GetProperty("running").GetBoolean());

        Assert.True((Call(new { cmd = "start", sing = Sing() })).GetProperty("ok").GetBoolean());
        Assert.True((Call(new { cmd = "status" })).GetProperty("running").GetBoolean());
        JsonElement logs;
        var until = DateTime.UtcNow.AddSeconds(30);
        // Polls logs every 300 ms for up to 30 s until sing-box reports that it started. The
        // inbound/tun check then runs on the last batch even if the wait ran out.
        do
        {
            Thread.Sleep(300);
            logs = Call(new { cmd = "logs", from = 0 });
        } while (!logs.GetProperty("lines").EnumerateArray().Any(l => l.GetString()!.Contains("sing-box started")) && DateTime.UtcNow < until);
        Assert.Contains(logs.GetProperty("lines").EnumerateArray(), l => l.GetString()!.Contains("inbound/tun"));

        // с курсора next — только новые строки
        var next = logs.GetProperty("next").GetInt32();
        Assert.True((Call(new { cmd = "stop" })).GetProperty("ok").GetBoolean());
        var newer = Call(new { cmd = "logs", from = next });
        // Drops a fixed nine-character prefix that the service puts before each line, then
        // compares only the message.
        Assert.Equal(["остановлено по команде"], newer.GetProperty("lines").EnumerateArray().Select(l => l.GetString()![9..]));
        // next grows by one per new line, so after the single stop line it is next + 1.
        Assert.Equal(next + 1, newer.GetProperty("next").GetInt32());
        Assert.False((Call(new { cmd = "status" })).GetProperty("running").GetBoolean());

        // A start without a sing config is answered with an error and no core is started.
        var noConfig = Call(new { cmd = "start" });
        Assert.Equal((false, "нет конфига"), (noConfig.GetProperty("ok").GetBoolean(), noConfig.GetProperty("error").GetString()));
        var refused = Call(new { cmd = "start", sing = Sing().Replace("127.0.0.1:", "0.0.0.0:") });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("Clash API", refused.GetProperty("error").GetString());
        Assert.Equal("неизвестная команда", (Call(new { cmd = "format" })).GetProperty("error").GetString());
    }

    [Fact]
    public void ConfigGuardPassesBuiltConfigsUnchanged()
    {
        var xrayServer = new Server { Tag = "sx", XrayJson = """{"protocol":"vless","settings":{"vnext":[{"address":"h","port":1}]}}""" };
        var via = new Dictionary<string, int> { ["sx"] = 10808 };
        // The xray server sx is routed through local port 10808. Assert.Same then proves
        // ConfigGuard returns its input string itself when it finds nothing to refuse.
        var sing = ConfigBuilder.Build(new Settings(), [Key, xrayServer], 9090, "s", 0, via);
        Assert.Same(sing, ConfigGuard.SingBox(sing));
        var xray = ConfigBuilder.BuildXray([xrayServer], via);
        Assert.Same(xray, ConfigGuard.Xray(xray));
    }

    [Fact]
    public void ConfigGuardRefusesWhatReachesBeyondTheService()
    {
        JsonObject Edit(Action<JsonObject> change)
        {
            // Every case starts from a freshly built config, so edits never accumulate between
            // cases.
            var j = JsonNode.Parse(Sing(2080))!.AsObject();
            change(j);
            return j;
        }
        // Cases: non-object and non-JSON input; an inbound on all addresses or with no listen; a
        // Clash API on all addresses or with an external UI; file paths in log output, the cache
        // file, a local rule set and a TLS certificate; and an outbound that names an executable.
        var refusedSing = new[]
        {
            "[]", "не json",
            Edit(j => j["inbounds"]![0]!["listen"] = "0.0.0.0").ToJsonString(),
            Edit(j => j["inbounds"]![0]!.AsObject().Remove("listen")).ToJsonString(),
            Edit(j => j["experimental"]!["clash_api"]!["external_controller"] = "[::]:9090").ToJsonString(),
            Edit(j => j["experimental"]!["clash_api"]!["external_ui"] = "ui").ToJsonString(),
            Edit(j => j["log"]!["output"] = @"C:\Windows\System32\x.log").ToJsonString(),
            Edit(j => j["experimental"]!["cache_file"] = new JsonObject { ["enabled"] = true, ["path"] = @"C:\x.db" }).ToJsonString(),
            Edit(j => j["route"]!["rule_set"] = JsonNode.Parse("""[{"type":"local","tag":"r","path":"C:\\r.srs"}]""")).ToJsonString(),
            Edit(j => j["outbounds"]![0]!["tls"]!["certificate_path"] = @"C:\key.pem").ToJsonString(),
            Edit(j => j["outbounds"]!.AsArray().Add(new JsonObject { ["type"] = "tor", ["tag"] = "t", ["executable_path"] = @"C:\x.exe" })).ToJsonString(),
        };
        // Every refusal must be an InvalidOperationException, and its message must start with the
        // same prefix.
        foreach (var json in refusedSing)
            Assert.StartsWith("конфиг отклонён", Assert.Throws<InvalidOperationException>(() => ConfigGuard.SingBox(json)).Message);

        // Xray cases: an inbound on all addresses or without listen, an access or error log file,
        // and a TLS key file.
        var refusedXray = new[]
        {
            """{"inbounds":[{"listen":"0.0.0.0","port":1080,"protocol":"socks"}]}""",
            """{"inbounds":[{"port":1080,"protocol":"socks"}]}""",
            """{"log":{"access":"C:\\a.log"}}""",
            """{"log":{"error":"C:\\e.log"}}""",
            """{"outbounds":[{"streamSettings":{"tlsSettings":{"certificates":[{"keyFile":"C:\\k"}]}}}]}""",
        };
        foreach (var json in refusedXray)
            Assert.Throws<InvalidOperationException>(() => ConfigGuard.Xray(json));
        // An access log of "none" must pass, so the log check rejects paths but not that value.
        ConfigGuard.Xray("""{"log":{"access":"none","loglevel":"warning"}}""");
    }
}
