/*
 * Tests what happens around start-up. It covers protocol registration in the current user's
 * registry, the init exchange with the window, a second launch handing over its link, state kept
 * through Store, parsing of import arguments, and settings that write the registry or change the
 * mode. Most tests build an App, send messages and wait for replies after a mark; the Store and
 * registry checks read their results directly. The tests use real per-user registry keys and the
 * shared state file.
 */
using System.Text;
using Microsoft.Win32;
using Tonnel.Core;

namespace Tunnel.Tests;

public class StartTests
{
    [Fact]
    public void InitPostsStateAndLogThenTheLinkGivenAtStart()
    {
        // Both the tunnel and tonnel schemes must launch the executable with the link as one
        // quoted argument.
        Platform.RegisterProtocol();
        foreach (var scheme in new[] { "tunnel", "tonnel" })
        {
            using var cmd = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{scheme}\shell\open\command")!;
            Assert.Equal($"\"{Platform.ExePath}\" \"%1\"", cmd.GetValue(""));
        }
        // The theme is seeded so init can be shown to report settings loaded from saved state.
        using var app = new App(st => st.Settings.Theme = "oled");
        // как Program: первый аргумент через ImportFromArg в Import, до готовности окна
        app.C.Import(Platform.ImportFromArg("tunnel://import/?url=https%3A%2F%2Fsub.example%2Fa")!);

        // The mark is taken after Import, and the importAsk for that link is looked for from the
        // mark, together with the state and log that init sends.
        var mark = app.Mark();
        app.Send(new { type = "init" });
        var state = app.WaitFor("state", from: mark);
        Assert.Equal("off", state.GetProperty("status").GetString());
        Assert.Equal("oled", state.GetProperty("settings").GetProperty("theme").GetString());
        // The first log message after init carries reset set to true.
        Assert.True(app.WaitFor("log", from: mark).GetProperty("reset").GetBoolean());
        Assert.Equal("https://sub.example/a", app.WaitFor("importAsk", from: mark).GetProperty("text").GetString());
    }

    [Fact]
    public void ASecondStartHandsItsLinkToTheRunningOne()
    {
        using var app = new App();
        app.Send(new { type = "init" });
        // как Program: работающий принимает, второй запуск отдаёт свой первый аргумент
        var quit = new ManualResetEventSlim();
        // A background thread does not keep the test process alive; quit is the signal that tells
        // the receiver to stop taking links.
        new Thread(() => Program.TakeHandOvers(app.C, quit)) { IsBackground = true }.Start();
        // true means the running instance accepted the link; it is then offered to the window as
        // importAsk with the URL decoded.
        Assert.True(Program.HandOver("tunnel://import/?url=https%3A%2F%2Fsub.example%2Fb"));
        Assert.Equal("https://sub.example/b", app.WaitFor("importAsk").GetProperty("text").GetString());

        // закрывающийся не берёт: второй запуск работает вместо него
        quit.Set();
        Assert.False(Program.HandOver("tunnel://import/?url=https%3A%2F%2Fsub.example%2Fc"));
    }

    [Fact]
    public void StateIsKeptAcrossStartsAndABrokenFileIsKeptAsBad()
    {
        var st = new AppState();
        st.Subs.Add(new Subscription { Id = "a1", Name = "Моя", Url = "https://x.example/s", Servers = [new Server { Tag = "s1" }] });
        st.Settings.Mode = "proxy";
        Store.Save(st);
        var back = Store.Load();
        Assert.Equal("Моя", back.Subs.Single().Name);
        Assert.Equal("s1", back.Subs[0].Servers[0].Tag);
        Assert.Equal("proxy", back.Settings.Mode);

        // A broken state file loads as empty state, and its text is kept beside it with a .bad
        // suffix.
        File.WriteAllText(AppPaths.StateFile, "{ битый");
        Assert.Empty(Store.Load().Subs);
        Assert.Equal("{ битый", File.ReadAllText(AppPaths.StateFile + ".bad"));
    }

    [Fact]
    public void ImportFromArgTakesTunnelAndTonnelLinks()
    {
        var vless = "vless://u@h.example:443#x";
        // Padding is trimmed to show that unpadded base64 after import/ still decodes to the link.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(vless)).TrimEnd('=');
        // Surrounding quotes, as a shell may pass %1, are stripped, and a tonnel link may carry a
        // plain URL straight after import/.
        Assert.Equal("https://a.example/s", Platform.ImportFromArg("\"tonnel://import/https://a.example/s\""));
        Assert.Equal(vless, Platform.ImportFromArg("tunnel://import/" + b64));
        Assert.Equal("http://plain.example/", Platform.ImportFromArg("http://plain.example/"));
        // Decoded text that is not a link gives null, and so does an unsupported scheme such as
        // ftp.
        Assert.Null(Platform.ImportFromArg("tunnel://import/" + Convert.ToBase64String(Encoding.UTF8.GetBytes("no link"))));
        Assert.Null(Platform.ImportFromArg("ftp://a.example/s"));
    }

    [Fact]
    public void SettingTakesOnlyItsKeysAndValues()
    {
        using var app = new App();
        var st = app.C.State.Settings;
        app.Send(new { type = "setting", key = "theme", value = "neon" });
        app.Send(new { type = "setting", key = "updateIntervalHours", value = 5 });
        app.Send(new { type = "setting", key = "mixedPort", value = 1 });
        // The unknown theme, 5 hours and port 1 are all ignored, so the defaults remain: glass, 0
        // and 2080.
        Assert.Equal(("glass", 0, 2080), (st.Theme, st.UpdateIntervalHours, st.MixedPort));

        app.Send(new { type = "setting", key = "theme", value = "tiles" });
        app.Send(new { type = "setting", key = "updateIntervalHours", value = 6 });
        app.Send(new { type = "setting", key = "bypassRu", value = false });
        app.Send(new { type = "setting", key = "sendHwid", value = false });
        // 6 hours is accepted where 5 was not, and both boolean settings can be turned off.
        Assert.Equal(("tiles", 6, false, false), (st.Theme, st.UpdateIntervalHours, st.BypassRu, st.SendHwid));
        // Accepted settings are also saved, as a fresh Store.Load shows.
        Assert.Equal("tiles", Store.Load().Settings.Theme);
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunEntry()
    {
        using var app = new App();
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        app.Send(new { type = "setting", key = "autoStart", value = true });
        // The Run value named Tunnel starts the executable with --tray. Turning autoStart off
        // deletes the value and leaves the setting false.
        Assert.Equal($"\"{Platform.ExePath}\" --tray", run.GetValue("Tunnel"));
        app.Send(new { type = "setting", key = "autoStart", value = false });
        Assert.Null(run.GetValue("Tunnel"));
        Assert.False(app.C.State.Settings.AutoStart);
    }

    [Fact]
    public void ModeSwitchesBetweenTunAndProxyOnly()
    {
        using var app = new App();
        app.Send(new { type = "mode", mode = "proxy" });
        Assert.Equal("proxy", app.C.State.Settings.Mode);
        app.Send(new { type = "mode", mode = "vpn" });
        // Any mode other than tun or proxy is ignored, and the saved mode stays proxy.
        Assert.Equal("proxy", Store.Load().Settings.Mode);
        app.Send(new { type = "mode", mode = "tun" });
        Assert.Equal("tun", app.C.State.Settings.Mode);
    }
}
