/*
 * End-to-end tests that drive the app through the App helper by adding keys, sending commands such
 * as connect, select, ping, toggle and disconnect, then waiting for status, state, log or toast
 * messages after a mark taken before each command. Trojan keys point at a local Echo server, and
 * the cores' delay test opens a TCP connection to that port, so pings and relayed traffic are
 * real. The tests also check the Windows proxy values in the registry and the config files the app
 * writes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Tonnel.Core;

namespace Tunnel.Tests;

public class ConnectTests
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// Waits for the "keys added" toast, so the servers exist before the test goes on; all links
    /// arrive as one newline-separated subscription text.
    /// </summary>
    private static App Keys(string mode, params string[] links)
    {
        var app = new App(st => st.Settings.Mode = mode);
        var mark = app.Mark();
        app.Send(new { type = "addSub", text = string.Join("\n", links) });
        app.Toast("Добавлено ключей", mark);
        return app;
    }

    /// <summary>
    /// A live Echo port gives a positive ping, and a port nobody listens on gives -1.
    /// </summary>
    private static string Trojan(int port, string name) => $"trojan://pw@127.0.0.1:{port}?security=tls#{name}";

    private static JsonElement Server(JsonElement state, int i) => state.GetProperty("servers")[i];

    [Fact]
    public void ProxyModeSetsTheSystemProxyCountsTrafficAndRestoresIt()
    {
        // Seeds a known earlier proxy state (disabled, old server, no override) so that the end of
        // the test can check it is restored exactly.
        using (var k = Registry.CurrentUser.CreateSubKey(InternetSettings))
        {
            k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            k.SetValue("ProxyServer", "old.example:3128");
            k.DeleteValue("ProxyOverride", false);
        }
        using var echo = new Echo();
        using var app = Keys("proxy", Trojan(echo.Port, "Первый"), Trojan(echo.Port, "Второй"));
        var mark = app.Mark();
        app.Send(new { type = "connect" });
        var on = app.Status("on", mark);
        var port = on.GetProperty("mixedPort").GetInt32();
        Assert.Equal("proxy", on.GetProperty("runMode").GetString());
        using (var k = Registry.CurrentUser.OpenSubKey(InternetSettings)!)
        {
            Assert.Equal(1, k.GetValue("ProxyEnable"));
            Assert.Equal($"127.0.0.1:{port}", k.GetValue("ProxyServer"));
        }

        // трафик через inbound mixed доходит до эхо-сервера и виден в stats
        using (var c = new TcpClient("127.0.0.1", port))
        {
            var s = c.GetStream();
            // The request goes to the mixed inbound, which relays to Echo; the 1000 zero bytes
            // echoed back count both as upload and download.
            s.Write(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{echo.Port} HTTP/1.1\r\n\r\n"));
            var buf = new byte[256];
            Assert.Contains("200", Encoding.ASCII.GetString(buf, 0, s.Read(buf)));
            s.Write(new byte[1000]);
            var got = 0;
            while (got < 1000) got += s.Read(buf);
        }
        // The stats totals come from the core's traffic counters, so both must reach at least the
        // 1000 bytes sent.
        app.WaitFor("stats", st => st.GetProperty("totalUp").GetInt64() >= 1000 && st.GetProperty("totalDown").GetInt64() >= 1000, mark);

        // выбор сервера на лету через Clash API и замер задержки через ядро
        var tag = Server(on, 1).GetProperty("tag").GetString();
        // This server is already in the running config, so selecting it switches without a
        // reconnect and is saved in the settings.
        app.Send(new { type = "select", tag });
        app.Log("выбран сервер: Второй", mark);
        Assert.Equal(tag, Store.Load().Settings.Selected);

        // ключ, добавленный во время работы, ядру ещё неизвестен: выбор его переподключает с ним по умолчанию
        mark = app.Mark();
        app.Send(new { type = "addSub", text = Trojan(echo.Port, "Третий") });
        app.Toast("после переподключения", mark);
        var third = app.C.State.Subs[0].Servers[2].Tag;
        var since = on.GetProperty("since").GetInt64();
        // The third server is absent from the running config, so selecting it reconnects; the new
        // "since" value and the select outbound's default show the restart.
        app.Send(new { type = "select", tag = third });
        app.Toast("переподключаюсь", mark);
        app.WaitFor("state", st => st.GetProperty("status").GetString() == "on" && st.GetProperty("since").GetInt64() != since, mark);
        var select = JsonNode.Parse(File.ReadAllText(AppPaths.Config))!["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == "select")!;
        Assert.Equal(third, (string?)select["default"]);

        app.Send(new { type = "ping" });
        var pinged = app.WaitFor("state", st => !st.GetProperty("pinging").GetBoolean(), app.Mark());
        // Server 0 listens on the Echo port, so its ping is positive.
        Assert.True(Server(pinged, 0).GetProperty("ping").GetInt32() > 0);

        mark = app.Mark();
        app.Send(new { type = "disconnect" });
        app.Status("off", mark);
        using (var k = Registry.CurrentUser.OpenSubKey(InternetSettings)!)
        {
            Assert.Equal(0, k.GetValue("ProxyEnable"));
            Assert.Equal("old.example:3128", k.GetValue("ProxyServer"));
            Assert.Null(k.GetValue("ProxyOverride"));
        }
        // The saved flag must be cleared once the earlier proxy values are restored.
        Assert.False(Store.Load().ProxyWasSet);
    }

    [Fact]
    public void TunModeConnectsAndAutoNowNamesTheFastestServer()
    {
        using var echo = new Echo();
        // второй сервер никого не слушает: auto выбирает первый
        using var app = Keys("tun", "trojan://pw@127.0.0.1:9?security=tls#Мёртвый", Trojan(echo.Port, "Живой"));
        var mark = app.Mark();
        app.Send(new { type = "ping" });
        var off = app.WaitFor("state", st => !st.GetProperty("pinging").GetBoolean()
                                             && Server(st, 1).GetProperty("ping").ValueKind == JsonValueKind.Number, mark);
        Assert.True(Server(off, 1).GetProperty("ping").GetInt32() >= 0);

        mark = app.Mark();
        app.Send(new { type = "toggle" });
        var on = app.Status("on", mark);
        // Tun mode has no mixed inbound, so the reported port is 0; the core only logs the tun
        // inbound, which the next line waits for.
        Assert.Equal(("tun", 0), (on.GetProperty("runMode").GetString(), on.GetProperty("mixedPort").GetInt32()));
        app.Log("inbound/tun", mark);
        var live = Server(on, 1).GetProperty("tag").GetString();
        app.WaitFor("state", st => st.GetProperty("autoNow").GetString() == live, mark);
        app.WaitFor("state", st => Server(st, 0).GetProperty("ping").ValueKind == JsonValueKind.Number
                                   && Server(st, 0).GetProperty("ping").GetInt32() == -1, mark);
        mark = app.Mark();
        app.Send(new { type = "toggle" });
        app.Status("off", mark);
    }

    [Fact]
    public void XhttpServerRunsThroughXrayAndADeadCoreIsRestarted()
    {
        using var echo = new Echo();
        // An xhttp VLESS key runs through Xray, which the next log lines and the "in-s" entry in
        // xray.json confirm.
        using var app = Keys("tun", $"vless://11111111-1111-1111-1111-111111111111@127.0.0.1:{echo.Port}?type=xhttp&path=/x#Xray");
        var mark = app.Mark();
        app.Send(new { type = "connect" });
        app.Status("on", mark);
        app.Log("через Xray 1", mark);
        app.Log("xray: ", mark);
        Assert.Contains("\"in-s", File.ReadAllText(Path.Combine(AppPaths.Work, "xray.json")));

        mark = app.Mark();
        // Killing the sing-box process stands for a core crash; the app must log recovery attempt
        // 1/3 and report that the link is back.
        foreach (var p in Process.GetProcessesByName("sing-box")) p.Kill();
        app.Log("восстановление 1/3", mark);
        app.Toast("Связь восстановлена.", mark);
        Assert.True(app.C.IsActive);

        // отключение в паузе перед переподключением (2 с) остаётся в силе
        mark = app.Mark();
        foreach (var p in Process.GetProcessesByName("sing-box")) p.Kill();
        app.Log("восстановление 2/3", mark);
        app.Send(new { type = "disconnect" });
        // The 3500 ms wait outlasts the 2-second pause before reconnecting, so IsActive still
        // being false shows the disconnect was not undone.
        Thread.Sleep(3500);
        Assert.False(app.C.IsActive);
    }

    [Fact]
    public void ConnectErrors()
    {
        using (var empty = new App())
        {
            // An app with no servers must fail with code noServers, and clearError must bring the
            // status back to off.
            empty.Send(new { type = "connect" });
            var err = empty.Status("error").GetProperty("error");
            Assert.Equal("noServers", err.GetProperty("code").GetString());
            var mark = empty.Mark();
            empty.Send(new { type = "clearError" });
            Assert.Equal("off", empty.WaitFor("state", from: mark).GetProperty("status").GetString());
        }
        // конфиг, который ядро не принимает: FATAL ядра доходит до ошибки
        using var app = new App(st => st.Subs.Add(new Subscription
        {
            Id = "bad", Name = "Плохая", Url = "",
            Servers = [new Server { Tag = "sbad", Name = "Bad", Host = "127.0.0.1", Port = 1, OutboundJson = """{"type":"bogus"}""" }],
        }));
        // The core rejects the "bogus" type while loading its config, prints FATAL and exits with
        // 1, and the app's error text must carry that message.
        app.Send(new { type = "connect" });
        var text = app.Status("error").GetProperty("error").GetProperty("text").GetString();
        Assert.StartsWith("Не удалось подключиться: FATAL", text);
        Assert.Contains("unknown outbound type: bogus", text);
    }
}
