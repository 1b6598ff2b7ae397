/*
 * Tests adding, updating, switching and removing subscriptions through Controller messages, with
 * HttpStub serving bodies and headers over loopback. Links and WireGuard configs pasted as text
 * all go into one subscription with Id manual. A URL creates a remote subscription whose response
 * headers fill in usage, expiry and links. Every toast is awaited from a mark, so a toast from an
 * earlier step cannot satisfy a later wait. The last two tests call Subscriptions.ParseBody and
 * Countries directly.
 */
using System.Text;
using System.Text.Json;
using Tonnel.Core;

namespace Tunnel.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// Share links and a WireGuard config, all pointing at loopback. The flag and the country name
    /// in the link fragments lead to the DE and NL codes asserted later.
    /// </summary>
    private const string Trojan = "trojan://pw@127.0.0.1:1443?security=tls#🇩🇪 Frankfurt";
    private const string Vless = "vless://11111111-1111-1111-1111-111111111111@127.0.0.1:2443?security=reality&pbk=k#Нидерланды";
    private const string Wg = "[Interface]\nPrivateKey = cHJpdmF0ZQ==\nAddress = 10.8.0.2/32\n[Peer]\nPublicKey = cHVibGlj\nEndpoint = 127.0.0.1:51820\n";

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Builds a 200 reply; any headers passed in must be CRLF-terminated lines.
    /// </summary>
    private static (int, string, byte[]) Body(string text, string headers = "") => (200, headers, Encoding.UTF8.GetBytes(text));

    private static JsonElement Sub(JsonElement state, int i = 0) => state.GetProperty("subs")[i];

    [Fact]
    public void AddSubFetchesWithHeadersAndMakesItActive()
    {
        using var http = new HttpStub();
        // The body is the two links base64-encoded as a whole, and profile-title is itself base64
        // behind a "base64:" prefix.
        http.Reply = _ => Body(B64(Trojan + "\n" + Vless + "\n"),
            "subscription-userinfo: upload=100; download=200; total=1000; expire=1900000000\r\n" +
            $"profile-title: base64:{B64("Быстрый VPN")}\r\nprofile-update-interval: 6\r\n" +
            "support-url: https://t.me/help\r\nannounce: Привет\r\nprofile-web-page-url: https://vpn.example/me\r\n");
        using var app = new App();
        var mark = app.Mark();
        app.Send(new { type = "addSub", text = http.Url("/s/abc") });
        app.Toast("Подписка «Быстрый VPN» добавлена: серверов 2.", mark);

        // Starting at Mark() - 1 includes the newest state, then waits for one where busy is
        // false.
        var state = app.WaitFor("state", s => !s.GetProperty("busy").GetBoolean(), app.Mark() - 1);
        var sub = Sub(state);
        Assert.Equal(sub.GetProperty("id").GetString(), state.GetProperty("activeSub").GetString());
        Assert.NotEqual("manual", sub.GetProperty("id").GetString());
        // used is upload plus download, 100 + 200 = 300. total, expire and the 6-hour interval
        // come straight from the headers.
        Assert.Equal((300L, 1000L, 1900000000L, 6), (sub.GetProperty("used").GetInt64(), sub.GetProperty("total").GetInt64(),
            sub.GetProperty("expire").GetInt64(), sub.GetProperty("panelHours").GetInt32()));
        Assert.Equal(("https://t.me/help", "https://vpn.example/me", "Привет"), (sub.GetProperty("support").GetString(),
            sub.GetProperty("web").GetString(), sub.GetProperty("announce").GetString()));
        var servers = state.GetProperty("servers").EnumerateArray().ToList();
        // Servers keep body order: the flag gives DE for the first link and the country name gives
        // NL for the second.
        Assert.Equal(["DE", "NL"], servers.Select(s => s.GetProperty("cc").GetString()));
        Assert.Equal("Германия", servers[0].GetProperty("country").GetString());

        var req = http.Requests.Single();
        // With sendHwid on by default, the first request carries the user agent and the device
        // headers.
        Assert.Contains("User-Agent: Tunnel/1.0.0", req);
        Assert.Contains("x-hwid: ", req);
        Assert.Contains("x-device-os: Windows", req);

        // без sendHwid — без трёх заголовков устройства; обновление сохраняет Id
        app.Send(new { type = "setting", key = "sendHwid", value = false });
        mark = app.Mark();
        app.Send(new { type = "updateSub", id = sub.GetProperty("id").GetString() });
        app.Toast("«Быстрый VPN» обновлена: серверов 2.", mark);
        // Requests[1] is the update request, the second one the stub saw, sent after sendHwid was
        // turned off.
        Assert.DoesNotContain("x-hwid", http.Requests[1]);
        Assert.DoesNotContain("x-ver-os", http.Requests[1]);
        Assert.Equal(sub.GetProperty("id").GetString(), app.C.State.Subs.Single().Id);
    }

    [Fact]
    public void BadUrlEmptyTextAndEmptySubscriptionGiveErrorToasts()
    {
        using var http = new HttpStub();
        http.Reply = _ => Body("# нет серверов\n");
        using var app = new App();
        // Whitespace, a URL without a host, a body holding only a comment, and plain text each
        // give an error toast, and no subscription is added.
        app.Send(new { type = "addSub", text = "   " });
        Assert.Equal("error", app.Toast("Вставьте ссылку").GetProperty("kind").GetString());
        app.Send(new { type = "addSub", text = "https://" });
        Assert.Equal("error", app.Toast("Неверная ссылка").GetProperty("kind").GetString());
        app.Send(new { type = "addSub", text = http.Url("/empty") });
        Assert.Equal("error", app.Toast("нет ни одного сервера").GetProperty("kind").GetString());
        app.Send(new { type = "addSub", text = "просто текст" });
        Assert.Equal("error", app.Toast("Не получилось разобрать").GetProperty("kind").GetString());
        Assert.Empty(app.C.State.Subs);
    }

    [Fact]
    public void KeysGoToMyKeysOnce()
    {
        using var app = new App();
        var mark = app.Mark();
        // Two links report 2 and the WireGuard config reports 1. Trojan sent again also reports 1,
        // yet the final list holds only five servers, so no second copy is stored.
        app.Send(new { type = "addSub", text = Trojan + "\n" + Vless });
        app.Toast("Добавлено ключей: 2.", mark);
        app.Send(new { type = "addSub", text = Wg });
        app.Toast("Добавлено ключей: 1.", mark);
        mark = app.Mark();
        app.Send(new { type = "addSub", text = Trojan });
        app.Toast("Добавлено ключей: 1.", mark);
        // скорости hysteria в upmbps/downmbps; base64 в ss с экранированным «=»
        mark = app.Mark();
        app.Send(new { type = "addSub", text = "hysteria://127.0.0.1:4443?upmbps=30&downmbps=200#Hy\n" +
                                              $"ss://{B64("aes-256-gcm:pw").Replace("=", "%3D")}@127.0.0.1:8388#SS" });
        app.Toast("Добавлено ключей: 2.", mark);

        // All pasted keys live in the single manual subscription, which has an empty Url.
        var manual = app.C.State.Subs.Single();
        Assert.Equal(("manual", "Мои ключи", ""), (manual.Id, manual.Name, manual.Url));
        Assert.Equal(["Trojan", "VLESS · Reality", "WireGuard", "Hysteria", "Shadowsocks"], manual.Servers.Select(s => s.Protocol));
        // Servers[3] and Servers[4] are the hysteria and ss keys, in the order they were added.
        var hy = JsonDocument.Parse(manual.Servers[3].OutboundJson).RootElement;
        Assert.Equal((30, 200), (hy.GetProperty("up_mbps").GetInt32(), hy.GetProperty("down_mbps").GetInt32()));
        var ss = JsonDocument.Parse(manual.Servers[4].OutboundJson).RootElement;
        Assert.Equal(("aes-256-gcm", "pw"), (ss.GetProperty("method").GetString(), ss.GetProperty("password").GetString()));
        Assert.All(manual.Servers, s => Assert.Equal("manual", s.SubId));
        // Adding keys makes manual the active subscription and saves that choice.
        Assert.Equal("manual", Store.Load().Settings.ActiveSub);
    }

    [Fact]
    public void AFailedUpdateKeepsServersAndShowsTheErrorOnTheSubscription()
    {
        using var http = new HttpStub();
        var up = true;
        // up switches the stub between a working body and a 500 with an empty body.
        http.Reply = _ => up ? Body(Trojan) : (500, "", []);
        using var app = new App();
        var mark = app.Mark();
        app.Send(new { type = "addSub", text = http.Url("/s") });
        app.Toast("добавлена", mark);
        var id = app.C.State.Subs[0].Id;

        up = false;
        mark = app.Mark();
        app.Send(new { type = "updateSub", id });
        app.Toast("нет связи с сервером", mark);
        app.Send(new { type = "updateAll" });
        // updateAll reports how many subscriptions succeeded: here 0 of 1.
        app.Toast("Обновлено 0 из 1", mark);
        // The error is kept on the subscription, and count stays 1, the server from the first
        // successful fetch.
        var sub = Sub(app.WaitFor("state", s => Sub(s).GetProperty("error").ValueKind == JsonValueKind.String, mark));
        Assert.Equal(1, sub.GetProperty("count").GetInt32());
        Assert.Contains("нет связи", sub.GetProperty("error").GetString());

        up = true;
        mark = app.Mark();
        app.Send(new { type = "updateAll" });
        app.Toast("Подписки обновлены.", mark);
        // A later successful update clears LastError.
        Assert.Null(app.C.State.Subs[0].LastError);
    }

    [Fact]
    public void TimedUpdateRunsOnStart()
    {
        using var http = new HttpStub();
        http.Reply = _ => Body(Trojan + "\n" + Vless);
        // The seed turns the start-up update back on. Servers starts empty, so count reaches 2
        // only after that fetch; the longer 40 s wait covers it.
        using var app = new App(st =>
        {
            st.Settings.UpdateOnStart = true;
            st.Subs.Add(new Subscription { Id = "old", Name = "Старая", Url = http.Url("/s"), Servers = [] });
        });
        app.WaitFor("state", s => Sub(s).GetProperty("count").GetInt32() == 2, timeoutMs: 40000);
        Assert.NotNull(app.C.State.Subs[0].UpdatedAt);
    }

    [Fact]
    public void UseSubSwitchesAndRemoveSubFallsBack()
    {
        using var http = new HttpStub();
        http.Reply = _ => Body(Vless);
        using var app = new App();
        var mark = app.Mark();
        app.Send(new { type = "addSub", text = Trojan });
        app.Toast("Добавлено ключей", mark);
        app.Send(new { type = "addSub", text = http.Url("/s") });
        app.Toast("добавлена", mark);
        var remote = app.C.State.Subs[1].Id;
        // The remote subscription becomes active even though the manual keys were added first.
        Assert.Equal(remote, app.C.State.Settings.ActiveSub);

        mark = app.Mark();
        app.Send(new { type = "useSub", id = "manual" });
        app.Toast("Подписка «Мои ключи»: серверов 1.", mark);
        // After the switch, the first listed server belongs to manual.
        Assert.Equal("manual", app.WaitFor("state", s => s.GetProperty("activeSub").GetString() == "manual", mark)
            .GetProperty("servers")[0].GetProperty("subId").GetString());

        mark = app.Mark();
        app.Send(new { type = "removeSub", id = "manual" });
        app.Toast("«Мои ключи» удалена.", mark);
        // Removing the active subscription falls back to the remaining one, and the fallback is
        // saved.
        app.WaitFor("state", s => s.GetProperty("activeSub").GetString() == remote
                                  && s.GetProperty("subs").GetArrayLength() == 1, mark);
        Assert.Equal(remote, Store.Load().Settings.ActiveSub);
    }

    [Fact]
    public void ParseBodyReadsXrayChains()
    {
        // Each array element is one server. Its proxy outbound dials through hop via dialerProxy,
        // and the freedom outbound tagged direct is not kept in the stored chain.
        var chain = """
            [{"remarks":"Финляндия через Москву","outbounds":[
              {"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"fi.example","port":443,"users":[{"id":"u"}]}]},
               "streamSettings":{"sockopt":{"dialerProxy":"hop"}}},
              {"tag":"hop","protocol":"trojan","settings":{"servers":[{"address":"ru.example","port":8443,"password":"p"}]}},
              {"tag":"direct","protocol":"freedom"}]},
             {"remarks":"Один","outbounds":[{"protocol":"shadowsocks","settings":{"servers":[{"address":"one.example","port":8388}]}}]}]
            """;
        var servers = Subscriptions.ParseBody(chain);
        Assert.Equal(2, servers.Count);
        var s = servers[0];
        // Host, port and protocol come from the proxy outbound, FI is detected from the remarks,
        // and a chain adds its suffix to the protocol name.
        Assert.Equal(("fi.example", 443, "FI", "VLESS · цепочка"), (s.Host, s.Port, s.Country, s.Protocol));
        // The tag is "s" plus LinkParser.Hash of protocol, host, port and remarks joined by "|".
        Assert.Equal("s" + LinkParser.Hash("vless|fi.example|443|Финляндия через Москву"), s.Tag);
        var outs = JsonDocument.Parse(s.XrayJson!).RootElement;
        Assert.Equal(["proxy", "hop"], outs.EnumerateArray().Select(o => o.GetProperty("tag").GetString()));
        Assert.Equal("Shadowsocks", servers[1].Protocol);
        // Malformed JSON throws a JsonException or a subclass of it.
        Assert.ThrowsAny<JsonException>(() => Subscriptions.ParseBody("[{broken"));
    }

    [Fact]
    public void CountryNamesMatchTheLongestFirst()
    {
        // The longer name wins, so the full two-word name gives GQ even though it contains the
        // one-word name. Text with no country gives an empty string.
        Assert.Equal("GQ", Countries.Detect("Экваториальная Гвинея"));
        Assert.Equal("", Countries.Detect("Server 1"));
        // Lower-case codes are accepted; an empty or unknown code gives null.
        Assert.Equal("Россия", Countries.Get("ru")!.Name);
        Assert.Null(Countries.Get(""));
        Assert.Null(Countries.Get("XX"));
    }
}
