/*
 * Plain data classes that make up the app's saved state: AppState holds the Subscription list,
 * each subscription with its Server entries, one Settings object, and the system-proxy values
 * captured before the app changed them. Store writes an AppState to JSON and reads it back using
 * the property names as keys, so renaming a property loses its stored value on the next load.
 * Defaults set in the initializers stay in place whenever a key is missing from the loaded JSON.
 */
using System.Text.Json.Serialization;

namespace Tonnel.Core;

public sealed class Server
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Country { get; set; } = "";
    public string SubId { get; set; } = "";
    public string OutboundJson { get; set; } = "";
    public string? Unsupported { get; set; }
    /// <summary>
    /// Готовый xray JSON для серверов цепочки — без резолва в sing-box (нет прямого аналога).
    /// </summary>
    public string? XrayJson { get; set; }
}

public sealed class Subscription
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, not null, so code can enumerate servers of a freshly created or
    /// partly loaded subscription without a null check.
    /// </summary>
    public List<Server> Servers { get; set; } = new();
    public long Upload { get; set; }
    public long Download { get; set; }
    public long Total { get; set; }
    public long Expire { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Defaults to 12 for each subscription, unlike Settings.UpdateIntervalHours, which has no
    /// initializer and therefore starts at 0.
    /// </summary>
    public int UpdateHours { get; set; } = 12;
    public string? SupportUrl { get; set; }
    public string? Announce { get; set; }
    public string? WebPage { get; set; }
    public string? LastError { get; set; }
}

public sealed class Settings
{
    public bool AutoStart { get; set; } = false;
    public bool AutoConnect { get; set; } = false;
    public string Theme { get; set; } = "glass"; // система · clair · pureglass · glass · graphite
    public string Mode { get; set; } = "tun";    // "tun" | "proxy"
    public bool BypassRu { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public string Selected { get; set; } = "auto";   // tag сервера в дефолтном глобальном режиме
    public string ActiveSub { get; set; } = "";      // выбранная подписка, tag сервера — под неё
    /// <summary>
    /// Starts empty; the dictionary's keys and values are both plain strings, and an absent key
    /// simply means no stored choice.
    /// </summary>
    public Dictionary<string, string> SelectedBySub { get; set; } = new();
    public int MixedPort { get; set; } = 2080;
    public string RemoteDns { get; set; } = "1.1.1.1";
    public string DirectDns { get; set; } = "77.88.8.8";
    public bool SendHwid { get; set; } = true;
    public bool AutoUpdateSubs { get; set; } = true;
    public int UpdateIntervalHours { get; set; }
    public bool UpdateOnStart { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>
    /// The four window-geometry values stay null until something assigns them, which lets a caller
    /// tell "never saved" apart from a real position of 0.
    /// </summary>
    public double? WinLeft { get; set; }
    public double? WinTop { get; set; }
    public double? WinWidth { get; set; }
    public double? WinHeight { get; set; }
    public bool WinMaximized { get; set; }
    public string ThemeBg { get; set; } = "#f4f1f6"; // кастомный фон темы clair
}

public sealed class AppState
{
    public List<Subscription> Subs { get; set; } = new();
    public Settings Settings { get; set; } = new();

    // состояние системного прокси для восстановления при выходе
    public bool ProxyWasSet { get; set; }
    /// <summary>
    /// Filled by SystemProxy.Enable from the DWORD ProxyEnable value; it is 0 when that value was
    /// missing or not an int, and the two strings below are null when their values were missing,
    /// which makes Restore delete them.
    /// </summary>
    public int PrevProxyEnable { get; set; }
    public string? PrevProxyServer { get; set; }
    public string? PrevProxyOverride { get; set; }
}
