/*
 * Windows-specific helpers in two static classes. Platform deals with the process itself: finding
 * its executable, checking for admin rights and relaunching through UAC, registering autostart and
 * URL schemes under HKCU, opening links, probing loopback TCP ports, pulling an importable link
 * out of a launch argument, and Win32/DWM calls for a frameless window. SystemProxy points the
 * per-user WinINet proxy at a local port and later puts back the earlier values. It keeps those
 * earlier values in the AppState it is given, so Enable has to run before Restore, and the values
 * exist only in that object until it is saved.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Tonnel.Core;

public static class Platform
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // путь к себе: под WPF-апхостом AppContext.BaseDirectory = .\, не .dll
    public static string ExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Tunnel.exe");

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role; under
    /// UAC a non-elevated process fails this check even for an admin account.
    /// </summary>
    public static bool IsAdmin
    {
        get
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Writes or removes the "Tunnel" value under the per-user Run key. The path is quoted so
    /// spaces survive, --tray is appended, and the "Tonnel" value is removed on every call, whether
    /// on is true or false.
    /// </summary>
    public static void SetAutoStart(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
        k.DeleteValue("Tonnel", false); // старое имя — убираем
        if (on) k.SetValue("Tunnel", $"\"{ExePath}\" --tray");
        else k.DeleteValue("Tunnel", false);
    }

    // схема tunnel:// открывает Tunnel, tg-бот присылает именно такие ссылки;
    // tonnel:// оставляем как запасную (ссылки в чатах старых подписок)
    public static void RegisterProtocol()
    {
        // Both schemes get the same handler, so either kind of link launches this executable.
        foreach (var scheme in new[] { "tunnel", "tonnel" })
            RegisterScheme(scheme);
    }

    /// <summary>
    /// Creates HKCU\Software\Classes\&lt;scheme&gt; with the URL Protocol marker, an icon taken
    /// from the executable, and an open command that passes the clicked link as one quoted
    /// argument, which is the form ImportFromArg parses. Any registry error is swallowed, so if one
    /// scheme fails the other is still tried.
    /// </summary>
    static void RegisterScheme(string scheme)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme)!;
            k.SetValue("", "URL:Tunnel");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler for the
            // shell.
            k.SetValue("URL Protocol", "");
            using (var ic = k.CreateSubKey("DefaultIcon")!) ic.SetValue("", $"\"{ExePath}\",0");
            using var cmd = k.CreateSubKey(@"shell\open\command")!;
            cmd.SetValue("", $"\"{ExePath}\" \"%1\"");
        }
        catch { }
    }

    /// <summary>Запускает себя с правами администратора (TUN без них не работает).</summary>
    public static bool StartElevated(string args)
    {
        try
        {
            // Shell execute with the runas verb brings up the UAC prompt; the elevated copy runs
            // as a separate process and is not waited on.
            Process.Start(new ProcessStartInfo(ExePath, args) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // отказались от UAC
        }
    }

    /// <summary>Запускает меня с повышением и ждёт конца — для «восстановления доступа».</summary>
    public static async Task<int> RunElevatedAndWait(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ExePath, args) { UseShellExecute = true, Verb = "runas" });
            // The exit code is read only after the elevated process has ended; -1 is returned when
            // the UAC prompt is declined.
            await p!.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return -1; // UAC отказался
        }
    }

    /// <summary>
    /// Fixed at false, so any branch on it takes the not-proxy-only path.
    /// </summary>
    public static bool ProxyOnly => false;

    /// <summary>
    /// Relative or malformed strings fail TryCreate and are dropped silently. The exact lowercase
    /// comparison works because Uri normalizes the scheme to lowercase.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // только http(s) и tg — не даём открывать file:// или чужие схемы ссылкой из подписки
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "tg"))
            Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true });
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused loopback port; the number is read before
        // the listener stops and is returned unbound.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static bool PortFree(int port)
    {
        try
        {
            // Any exception while binding, such as the port being in use or access being denied,
            // makes this return false.
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    // что вытаскивать из аргумента запуска / второго экземпляра
    public static string? ImportFromArg(string arg)
    {
        // Returns a link to import, or null. Surrounding spaces and quotes are stripped first, and
        // a plain http(s) argument is returned unchanged.
        arg = arg.Trim().Trim('"');
        if (arg.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return arg;

        string? scheme = arg.StartsWith("tunnel://", StringComparison.OrdinalIgnoreCase) ? "tunnel://"
            : arg.StartsWith("tonnel://", StringComparison.OrdinalIgnoreCase) ? "tonnel://" : null;
        if (scheme is null) return null;

        var rest = arg[scheme.Length..];
        var i = rest.IndexOf("url=", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) rest = rest[(i + 4)..];
        else
        {
            var slash = rest.IndexOf('/');
            rest = slash >= 0 ? rest[(slash + 1)..] : "";
        }
        // Unescaping happens only when an encoded colon is present, so a link that is already
        // plain is not decoded a second time.
        if (rest.Contains("%3A", StringComparison.OrdinalIgnoreCase))
            rest = Uri.UnescapeDataString(rest);
        if (rest.StartsWith("http", StringComparison.OrdinalIgnoreCase) || rest.Contains("://"))
            return rest;

        // As a last resort the remainder is decoded as base64 by LinkParser.B64, and the result is
        // accepted only if it is non-null and contains "://".
        var b64 = LinkParser.B64(rest);
        return b64 is not null && b64.Contains("://") ? b64 : null;
    }

    /// <summary>Драг окна без системной рамки.</summary>
    public static void BeginDrag(nint hwnd)
    {
        // Releasing mouse capture and then sending a caption click makes Windows run its own
        // title-bar move loop, so the borderless window drags like a normal one.
        ReleaseCapture();
        SendMessage(hwnd, 0xA1, 2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
    }

    /// <summary>Скруглённое окно Win11 + тёмная рамка DWM.</summary>
    public static void StyleWindow(nint hwnd)
    {
        int round = 2; // DWMWCP_ROUND
        // The HRESULTs are ignored, so on Windows builds that lack these attributes the calls
        // simply have no effect.
        DwmSetWindowAttribute(hwnd, 33, ref round, 4);
        int yes = 1;
        DwmSetWindowAttribute(hwnd, 20, ref yes, 4);
    }
}

/// <summary>Системный прокси Windows (HKCU) с восстановлением прежних значений.</summary>
public static class SystemProxy
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// Covers localhost, 127.*, the private ranges 10/8, 172.16/12 and 192.168/16, and
    /// &lt;local&gt; for host names without a dot. The 172.16 to 172.31 prefixes are listed one by
    /// one because each wildcard matches only a text prefix.
    /// </summary>
    private const string Bypass =
        "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;" +
        "172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;" +
        "172.30.*;172.31.*;192.168.*;<local>";

    [System.Runtime.InteropServices.DllImport("wininet.dll", SetLastError = true)]
    static extern bool InternetSetOption(nint hInternet, int option, nint buffer, int length);

    public static void Enable(int port, AppState st)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Key)!;
        // The previous values are captured only while ProxyWasSet is false. A second Enable, for
        // example with a new port, therefore keeps the user's original settings instead of saving
        // this app's own values.
        if (!st.ProxyWasSet)
        {
            st.PrevProxyEnable = k.GetValue("ProxyEnable") is int v ? v : 0;
            st.PrevProxyServer = k.GetValue("ProxyServer") as string;
            st.PrevProxyOverride = k.GetValue("ProxyOverride") as string;
            st.ProxyWasSet = true;
        }
        k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        k.SetValue("ProxyServer", $"127.0.0.1:{port}");
        k.SetValue("ProxyOverride", Bypass);
        Refresh();
    }

    public static void Restore(AppState st)
    {
        // Does nothing unless Enable captured values first. Values that were absent are deleted
        // instead of written back empty, and clearing ProxyWasSet makes a repeated Restore a
        // no-op.
        if (!st.ProxyWasSet) return;
        using var k = Registry.CurrentUser.CreateSubKey(Key)!;
        k.SetValue("ProxyEnable", st.PrevProxyEnable, RegistryValueKind.DWord);
        if (st.PrevProxyServer is not null) k.SetValue("ProxyServer", st.PrevProxyServer);
        else k.DeleteValue("ProxyServer", false);
        if (st.PrevProxyOverride is not null) k.SetValue("ProxyOverride", st.PrevProxyOverride);
        else k.DeleteValue("ProxyOverride", false);
        st.ProxyWasSet = false;
        Refresh();
    }

    /// <summary>
    /// Tells WinINet that the settings changed and asks it to reload them, so running programs
    /// notice the registry edit without restarting.
    /// </summary>
    private static void Refresh()
    {
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); // INTERNET_OPTION_REFRESH
    }
}
