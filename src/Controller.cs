/*
 * Sits between a web-style UI and the proxy cores. The UI sends JSON commands into Handle and
 * receives JSON messages through the post callback, while the cores run either as local child
 * processes or inside a TUN service. Connect, Disconnect and the first half of Recover take one
 * semaphore, so only one of them changes the connection at a time. Connect builds configs, starts
 * the cores, waits for the ClashApi to answer, then starts a stats loop that reports traffic and
 * calls Recover when the core stops responding. Nearly every change ends in PushState, which posts
 * a full snapshot, and timers drive subscription refresh, app update checks and batched log
 * delivery.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Tonnel.Core;

/// <summary>
/// Связывает окно с ядрами: принимает команды интерфейса, отправляет ему состояние,
/// запускает и останавливает подключение, восстанавливает его при падении,
/// обновляет подписки и саму программу.
/// </summary>
public sealed class Controller
{
    /// <summary>
    /// Receives every outgoing message as a JSON string; only Post calls it, and Post drops any
    /// serialization or callback error.
    /// </summary>
    private readonly Action<string> _post;
    /// <summary>
    /// Fires AutoUpdate 8 seconds after construction and then every 10 minutes; AutoUpdate itself
    /// decides whether any subscription is due.
    /// </summary>
    private readonly System.Threading.Timer _autoUpdate;
    /// <summary>
    /// Every 500 ms moves buffered log lines to the UI in one message, so busy core output does not
    /// turn into one post per line.
    /// </summary>
    private readonly System.Threading.Timer _logFlush;
    /// <summary>
    /// Control client for the running core, created in Connect with a fresh port and secret, and
    /// disposed and nulled in StopCores.
    /// </summary>
    private ClashApi? _api;
    /// <summary>
    /// Cancels the stats loop and traffic stream of the current connection; StartStats replaces it
    /// and StopAll cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _statsCts;
    /// <summary>
    /// Anonymous { code, text } object set by Fail and sent as-is in the state snapshot; cleared on
    /// a successful start, on Disconnect and by the clearError command.
    /// </summary>
    private object? _error;
    /// <summary>
    /// UTC time the connection came up; PushState sends it as Unix milliseconds, or 0 when null.
    /// </summary>
    private DateTime? _since;
    /// <summary>
    /// Local mixed inbound port in proxy mode, 0 in TUN mode.
    /// </summary>
    private int _mixedPort;
    /// <summary>
    /// Server the "auto" group currently uses, as reported by the API; reset when the subscription
    /// changes or the connection stops.
    /// </summary>
    private string? _autoNow;
    private string? _singVer;
    private string? _xrayVer;
    /// <summary>
    /// Import text that arrived before the UI sent "init"; it is offered once on init and then
    /// cleared.
    /// </summary>
    private string? _pendingImport;
    /// <summary>
    /// True while subscriptions are being fetched; AutoUpdate skips its tick while it is set.
    /// </summary>
    private bool _busy;
    private bool _pinging;
    /// <summary>
    /// Set by the first "init" message; Import uses it to choose between asking now and holding the
    /// text.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// _up and _down are the current rates from the traffic stream, and _totUp and _totDown are
    /// session totals from the API's Totals call.
    /// </summary>
    private long _up;
    private long _down;
    private long _totUp;
    private long _totDown;

    /// <summary>
    /// Hooks set by the host after construction; every call site uses ?., so an unset hook turns
    /// its command into a no-op.
    /// </summary>
    public Action<string>? WindowCommand;
    public Action<bool>? StatusChanged;
    public Action? ElevateRequested;
    public Action? AttentionNeeded;
    public Func<string>? ReadClipboard;
    public Action<string>? ThemeBackground;
    public Action<string>? UpdateReady;

    /// <summary>
    /// Newer version found by the last successful check; null means none was found or no check has
    /// finished yet.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Download progress from 0 to 1; while non-null it blocks both new checks and a second
    /// install. A failure resets it to null, a success leaves it set.
    /// </summary>
    private double? _updProgress;
    private bool _updChecking;
    private string? _updError;
    private System.Threading.Timer? _updTimer;
    /// <summary>
    /// True when the current connection runs inside the TUN service instead of local processes;
    /// StopCores, PullServiceLogs and the stats loop branch on it.
    /// </summary>
    private bool _viaService;
    /// <summary>
    /// Index of the next service log line to fetch; Connect moves it to the service's current end
    /// so only lines from this run are shown.
    /// </summary>
    private int _svcLogFrom;
    private bool _svcInstalled;
    private bool _svcBusy;
    private string? _svcVersion;
    /// <summary>
    /// Counts Recover attempts inside a 5-minute window that starts at _recoveryWindow; once it
    /// reaches 3, Recover gives up with an error.
    /// </summary>
    private int _recoveries;
    /// <summary>
    /// Makes the update-on-start run happen only once, on the first AutoUpdate tick that is not
    /// skipped.
    /// </summary>
    private bool _startUpdateDone;

    /// <summary>
    /// Local child processes of the two cores, used only when the connection is not running through
    /// the service.
    /// </summary>
    private readonly CoreRunner _sing = new();
    private readonly CoreRunner _xray = new();
    /// <summary>
    /// Single-entry gate held by Connect, Disconnect and the teardown part of Recover; callers such
    /// as UseSub run Disconnect and Connect one after the other, never nested.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Last latency per server tag in milliseconds, -1 for a failed probe; entries persist across
    /// subscription switches.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pings = new();
    /// <summary>
    /// _logs keeps the last 500 stamped lines to replay on "init", and _pendingLogs holds lines not
    /// yet flushed; both are guarded by _logGate.
    /// </summary>
    private readonly List<string> _logs = [];
    private readonly List<string> _pendingLogs = [];
    private readonly object _logGate = new();
    /// <summary>
    /// Takes the values "off", "connecting", "on" and "error".
    /// </summary>
    private string _status = "off";
    /// <summary>
    /// Mode the running connection was started with; SetMode compares it with the requested mode to
    /// decide whether to reconnect.
    /// </summary>
    private string _runMode = "tun";
    /// <summary>
    /// MinValue means no check has finished; PushState then sends an empty time.
    /// </summary>
    private DateTime _updCheckedAt = DateTime.MinValue;
    private DateTime _recoveryWindow = DateTime.MinValue;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Only these values are accepted by the "theme" setting.
    /// </summary>
    private static readonly string[] Themes = ["terminal", "route", "glass", "oled", "tiles"];

    public AppState State { get; }

    /// <summary>
    /// "connecting" counts as active, so a connect or toggle during startup does not start a second
    /// connection.
    /// </summary>
    public bool IsActive => _status is "on" or "connecting";

    /// <summary>
    /// Wires core output into the log and core exits into recovery, then starts the timers and
    /// background work. The constructor returns before DetectCores and RefreshService finish, so
    /// their PushState can come before the UI has sent "init".
    /// </summary>
    public Controller(AppState state, Action<string> post)
    {
        State = state;
        _post = post;
        _sing.Line += l => Log(l);
        // Only Xray lines get a prefix, which tells the two cores apart in the shared log.
        _xray.Line += l => Log("xray: " + l);
        // Fire-and-forget: Recover waits on _gate and acts only while the status is "on", so an
        // exit reported during Connect or Disconnect is judged only after they finish.
        _sing.Died += () => _ = OnCoreDied("sing-box", _sing.LastError);
        _xray.Died += () => _ = OnCoreDied("Xray", _xray.LastError);
        _autoUpdate = new System.Threading.Timer(_ => _ = AutoUpdate(), null, TimeSpan.FromSeconds(8), TimeSpan.FromMinutes(10));
        _logFlush = new System.Threading.Timer(_ => FlushLogs(), null, 500, 500);
        _ = DetectCores();
        _ = RefreshService();
        Updater.Cleanup();
        StartUpdateChecks();
    }

    /// <summary>
    /// The first check runs after 15 seconds and then every 6 hours. The setting is read on each
    /// tick, so turning it off takes effect without recreating the timer.
    /// </summary>
    private void StartUpdateChecks()
    {
        _updTimer = new System.Threading.Timer(_ =>
        {
            if (State.Settings.AutoCheckUpdates) _ = CheckUpdate(false);
        }, null, TimeSpan.FromSeconds(15), TimeSpan.FromHours(6));
    }

    /// <summary>
    /// Returns at once while a check or a download is running. A manual check pushes state first to
    /// show its progress and toasts the outcome, while an automatic one only logs a found version
    /// and records any error in _updError.
    /// </summary>
    private async Task CheckUpdate(bool manual)
    {
        if (_updChecking || _updProgress.HasValue) return;
        _updChecking = true;
        _updError = null;
        if (manual) PushState();
        try
        {
            _update = await Updater.Check();
            _updCheckedAt = DateTime.Now;
            if (_update != null) AppLog.Write($"доступно обновление {_update.Version}");
            if (manual)
                Toast(_update == null
                    ? "Установлена последняя версия " + Updater.Current.ToString(3) + "."
                    : "Доступна версия " + _update.Version.ToString(3) + ".", "ok");
        }
        catch (Exception ex)
        {
            _updError = Friendly(ex);
            if (manual) Toast("Не удалось проверить обновления: " + _updError, "error");
        }
        finally
        {
            _updChecking = false;
            PushState();
        }
    }

    /// <summary>
    /// Only an installed copy can update itself; otherwise the download site is opened. On success
    /// the downloaded file path goes to UpdateReady after a short delay, so the toast can be seen
    /// first, and _updProgress stays set.
    /// </summary>
    private async Task InstallUpdate()
    {
        var u = _update;
        if (u == null || _updProgress.HasValue) return;
        if (!Updater.IsInstalled)
        {
            Platform.OpenUrl("https://vpn.example/");
            Toast("Эта копия не установлена — скачайте установщик на сайте.", "info");
            return;
        }
        _updProgress = 0;
        PushState();
        var last = 0d;
        try
        {
            var file = await Updater.Download(u, p =>
            {
                _updProgress = p;
                // Progress is posted only after a rise of at least 2 points or at completion. For
                // example, with last at 0, a report of 0.013 is skipped, while 0.021 is posted and
                // becomes the new baseline.
                if (p - last >= 0.02 || p >= 1)
                {
                    last = p;
                    Post(new { type = "updProgress", p });
                }
            }, CancellationToken.None);
            AppLog.Write($"обновление {u.Version} скачано и проверено, запускаю установку");
            Toast("Устанавливаю обновление, программа перезапустится…", "ok");
            await Task.Delay(800);
            UpdateReady?.Invoke(file);
        }
        catch (Exception ex)
        {
            _updProgress = null;
            _updError = Friendly(ex);
            Toast("Обновление не удалось: " + _updError, "error");
            PushState();
        }
    }

    /// <summary>
    /// Parses one UI message and dispatches on its "type"; malformed JSON and unknown types are
    /// ignored. Long operations start without being awaited, so Handle returns at once and their
    /// errors reach the UI through toasts or state.
    /// </summary>
    public void Handle(string json)
    {
        JsonElement m;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone lets the element outlive the disposed document, which the local Str function
            // and the async SetSetting call rely on.
            m = doc.RootElement.Clone();
        }
        catch { return; }

        // Returns null for a missing key and for a non-string value, so a numeric "id" is treated
        // like an absent one.
        string? Str(string key)
            => m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        switch (Str("type"))
        {
            case "init":
                _uiReady = true;
                PushState();
                // Sends the whole buffer with reset so a reloaded UI replaces its list; the lock
                // keeps a concurrent Log from changing the list during the copy.
                lock (_logGate)
                    Post(new { type = "log", lines = _logs.ToArray(), reset = true });
                if (_pendingImport != null)
                {
                    Post(new { type = "importAsk", text = _pendingImport });
                    _pendingImport = null;
                }
                break;
            case "connect":
                _ = Connect();
                break;
            case "disconnect":
                _ = Disconnect();
                break;
            case "toggle":
                if (!IsActive) _ = Connect();
                else _ = Disconnect();
                break;
            case "select":
                // A missing tag means automatic selection.
                _ = Select(Str("tag") ?? "auto");
                break;
            case "mode":
                _ = SetMode(Str("mode"));
                break;
            case "addSub":
                _ = AddFromText(Str("text") ?? "");
                break;
            case "updateSub":
                _ = UpdateSub(Str("id"));
                break;
            case "updateAll":
                _ = UpdateAll(false);
                break;
            case "removeSub":
                RemoveSub(Str("id"));
                break;
            case "useSub":
                _ = UseSub(Str("id"));
                break;
            case "ping":
                _ = PingAll();
                break;
            case "setting":
                // The raw element is passed on, and SetSetting checks its kind per key.
                if (m.TryGetProperty("value", out var value))
                    _ = SetSetting(Str("key"), value);
                break;
            case "win":
                WindowCommand?.Invoke(Str("a") ?? "");
                break;
            case "themeBg":
                var bg = Str("bg") ?? "#000000";
                ThemeBackground?.Invoke(bg);
                // The store is written only when the color actually changed.
                if (State.Settings.ThemeBg != bg)
                {
                    State.Settings.ThemeBg = bg;
                    Store.Save(State);
                }
                break;
            case "paste":
                Post(new { type = "clipboard", text = ReadClipboard?.Invoke() ?? "" });
                break;
            case "openUrl":
                Platform.OpenUrl(Str("url") ?? "");
                break;
            case "openCoreDir":
                OpenCoreDir();
                break;
            case "elevate":
                ElevateRequested?.Invoke();
                break;
            case "checkUpdate":
                _ = CheckUpdate(true);
                break;
            case "installService":
                _ = ServiceAction(true);
                break;
            case "removeService":
                _ = ServiceAction(false);
                break;
            case "installUpdate":
                _ = InstallUpdate();
                break;
            case "clearError":
                _error = null;
                // Only the error state falls back to "off"; a running connection keeps its status.
                if (_status == "error") _status = "off";
                PushState();
                break;
        }
    }

    /// <summary>
    /// Text opened with the app is held until the UI is ready; if several arrive before then, only
    /// the latest is kept.
    /// </summary>
    public void Import(string text)
    {
        if (_uiReady)
        {
            Post(new { type = "importAsk", text });
            return;
        }
        _pendingImport = text;
    }

    public void Toast(string text, string kind = "info")
        => Post(new { type = "toast", text, kind });

    /// <summary>
    /// Servers across every subscription; used by NameOf to find a display name.
    /// </summary>
    private IEnumerable<Server> AllServers() => State.Subs.SelectMany(s => s.Servers);

    /// <summary>
    /// Falls back to the first subscription when the stored id is missing or stale, and writes that
    /// fallback into settings without saving. It returns null only when no subscriptions exist.
    /// </summary>
    private Subscription? ActiveSub()
    {
        var sub = State.Subs.FirstOrDefault(x => x.Id == State.Settings.ActiveSub) ?? State.Subs.FirstOrDefault();
        if (sub != null && State.Settings.ActiveSub != sub.Id)
            State.Settings.ActiveSub = sub.Id;
        return sub;
    }

    private IEnumerable<Server> ActiveServers() => ActiveSub()?.Servers ?? Enumerable.Empty<Server>();

    /// <summary>
    /// Keeps a tag only when it names a server of sub, otherwise returns "auto". For example, tag
    /// "x" whose server vanished on refresh gives "auto".
    /// </summary>
    private string SelectedFor(Subscription? sub, string? tag)
    {
        if (tag == null || tag == "auto" || sub == null || !sub.Servers.Any(s => s.Tag == tag))
            return "auto";
        return tag;
    }

    /// <summary>
    /// Saves the current selection under the old subscription and restores the one remembered for
    /// the new one. An active connection is restarted, since its config holds only the old servers.
    /// An unknown id or the already active subscription just refreshes the UI.
    /// </summary>
    private async Task UseSub(string? id)
    {
        var sub = State.Subs.FirstOrDefault(s => s.Id == id);
        var current = ActiveSub();
        if (sub == null || sub == current)
        {
            PushState();
            return;
        }
        var st = State.Settings;
        if (current != null) st.SelectedBySub[current.Id] = st.Selected;
        st.ActiveSub = sub.Id;
        st.Selected = SelectedFor(sub, st.SelectedBySub.GetValueOrDefault(sub.Id));
        _autoNow = null;
        Store.Save(State);
        Log("подписка: " + sub.Name);
        if (IsActive)
        {
            Toast("Переключаюсь на «" + sub.Name + "»…", "info");
            await Disconnect();
            await Connect();
        }
        else
        {
            Toast($"Подписка «{sub.Name}»: серверов {sub.Servers.Count}.", "ok");
            PushState();
        }
        // Latencies are measured again for the newly active server list.
        _ = PingAll();
    }

    /// <summary>
    /// Returns the first reason a server cannot be used, or null if it can: the parser's own
    /// Unsupported text, then an Xray-based server without xray.exe, then a server with neither
    /// config. Connect uses it as a filter and PushState shows the reasons.
    /// </summary>
    private string? Unusable(Server s, bool xrayFound)
        => s.Unsupported
           ?? (s.XrayJson != null && !xrayFound ? "Нужно ядро Xray (xray.exe в папке core)" : null)
           ?? (s.XrayJson != null || s.OutboundJson.Length != 0 ? null : "Неизвестный формат сервера");

    /// <summary>
    /// Under _gate, checks for the core, usable servers and, for TUN without admin rights, a
    /// responding service. It then allocates ports and a secret, builds the configs, starts the
    /// cores or hands the configs to the service, and polls the API for up to 30 s. Every failure
    /// after startup begins calls StopCores before Fail, so no half-started core is left behind.
    /// </summary>
    public async Task Connect()
    {
        await _gate.WaitAsync();
        try
        {
            // A second call queued behind a successful one returns here.
            if (IsActive) return;
            var singExe = CoreRunner.FindCore("sing-box.exe");
            if (singExe == null)
            {
                Fail("noCore", "Не найдено ядро sing-box. Запустите scripts\\get-cores.ps1 или положите sing-box.exe в папку core.");
                return;
            }
            var xrayExe = CoreRunner.FindCore("xray.exe");
            var sub = ActiveSub();
            var servers = ActiveServers().Where(s => Unusable(s, xrayExe != null) == null).ToList();
            if (servers.Count == 0)
            {
                // Three cases: servers exist but none is usable, the subscription is empty, or
                // there is no subscription at all.
                Fail("noServers", ActiveServers().Any()
                    ? "Ни один сервер не подходит: для этой подписки нужно ядро Xray. Запустите scripts\\get-cores.ps1."
                    : sub != null
                        ? "В подписке «" + sub.Name + "» нет серверов. Обновите её или выберите другую."
                        : "Сначала добавьте подписку: ссылку выдаёт Telegram-бот.");
                return;
            }

            var st = State.Settings;
            // The proxy-only build forces proxy mode into the settings.
            if (Platform.ProxyOnly) st.Mode = "proxy";
            // TUN needs admin rights; without them, the service runs the cores instead.
            var viaService = st.Mode == "tun" && !Platform.IsAdmin;
            if (viaService)
            {
                // A null reply means the service did not answer; Installed then tells a stopped
                // service apart from a missing one.
                var ping = await TunServiceClient.Call(new { cmd = "status" }, 3000);
                if (ping == null)
                {
                    if (TunServiceClient.Installed())
                    {
                        Fail("serviceDown", "Служба TUN установлена, но не отвечает. Переустановите её в настройках или перезагрузите компьютер.");
                        return;
                    }
                    Fail("needService", "Для режима TUN без прав администратора нужна служба TUN. Её ставят один раз — Windows спросит разрешение.");
                    return;
                }
            }

            // Set before the slow work so the UI shows progress and IsActive turns true.
            _status = "connecting";
            _error = null;
            PushState();
            Directory.CreateDirectory(AppPaths.Work);
            // Each Xray-based server gets its own free local port, and both config builders
            // receive the same tag-to-port map.
            var viaXray = new Dictionary<string, int>();
            foreach (var s in servers.Where(s => s.XrayJson != null))
                viaXray[s.Tag] = Platform.FreePort();
            var clashPort = Platform.FreePort();
            // A random 32-hex-digit secret per connection, shared only between the generated
            // config and this session's ClashApi.
            var secret = Guid.NewGuid().ToString("N");
            // Uses the configured port if it is free, otherwise any free port, which PushState
            // then reports as mixedPort.
            _mixedPort = st.Mode == "proxy"
                ? (Platform.PortFree(st.MixedPort) ? st.MixedPort : Platform.FreePort())
                : 0;
            var singJson = ConfigBuilder.Build(st, servers, clashPort, secret, _mixedPort, viaXray);
            var xrayJson = viaXray.Count > 0 ? ConfigBuilder.BuildXray(servers, viaXray) : null;
            Log($"запуск: режим {(st.Mode == "tun" ? "TUN" : "системный прокси")}{(viaService ? " через службу" : "")}, серверов {servers.Count}"
                + (viaXray.Count > 0 ? $", через Xray {viaXray.Count}" : ""));
            // Set before starting, so StopCores on a later failure also stops the service side.
            _viaService = viaService;

            if (viaService)
            {
                // Asking from int.MaxValue returns no lines but does return "next", the service's
                // current end, so later pulls read only this run's lines.
                var logs = await TunServiceClient.Call(new { cmd = "logs", from = int.MaxValue }, 3000);
                _svcLogFrom = logs is { } l ? l.GetProperty("next").GetInt32() : 0;
                var reply = await TunServiceClient.Call(new { cmd = "start", sing = singJson, xray = xrayJson }, 10000);
                // A missing reply or ok=false counts as failure; the reply's error text is used
                // when it has one.
                if (reply is not { } started || !started.GetProperty("ok").GetBoolean())
                {
                    var why = reply is { } answer && answer.TryGetProperty("error", out var err)
                        ? err.GetString()
                        : "служба не ответила";
                    StopCores();
                    Fail("coreExit", "Служба TUN не смогла подключиться: " + why);
                    return;
                }
            }
            else
            {
                // xrayExe is non-null whenever xrayJson is, because Xray-based servers pass the
                // filter only when xray.exe was found.
                await File.WriteAllTextAsync(AppPaths.Config, singJson);
                if (xrayJson != null)
                {
                    var xcfg = Path.Combine(AppPaths.Work, "xray.json");
                    await File.WriteAllTextAsync(xcfg, xrayJson);
                    _xray.Start(xrayExe!, new[] { "run", "-c", xcfg }, AppPaths.Work);
                }
                _sing.Start(singExe, new[] { "run", "-c", AppPaths.Config, "-D", AppPaths.Work }, AppPaths.Work);
            }

            _api?.Dispose();
            _api = new ClashApi(clashPort, secret);
            // Polls the API every 300 ms. It stops early when the local core has exited or, in
            // service mode, when the service reports its core is no longer running.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            var ok = false;
            string? svcErr = null;
            var n = 0;
            while (DateTime.UtcNow < deadline)
            {
                if (viaService)
                {
                    // The service is asked only every fourth round, roughly every 1.2 s plus call
                    // time, to limit IPC calls.
                    if (n % 4 == 0
                        && await TunServiceClient.Call(new { cmd = "status" }, 3000) is { } status
                        && !status.GetProperty("running").GetBoolean())
                    {
                        svcErr = status.TryGetProperty("lastError", out var le) ? le.GetString() : null;
                        break;
                    }
                }
                else if (!_sing.Running)
                {
                    break;
                }
                if (await _api.Alive())
                {
                    ok = true;
                    break;
                }
                await Task.Delay(300);
                n++;
            }

            if (!ok)
            {
                // Service log lines are pulled first so the cause appears in the log.
                await PullServiceLogs();
                // Reason priority: the service's last error, the core's last error, then a timeout
                // or an immediate exit depending on whether the process is still running.
                var reason = viaService
                    ? svcErr ?? "ядро не ответило за 30 секунд"
                    : _sing.LastError ?? (_sing.Running ? "ядро не ответило за 30 секунд" : "ядро сразу завершилось");
                StopCores();
                Fail("coreExit", "Не удалось подключиться: " + Short(reason));
                return;
            }

            // The system proxy is switched on only after the core answers, so the system never
            // points at a dead port. State is saved right after, since StopAll later restores from
            // State.ProxyWasSet.
            if (st.Mode == "proxy")
            {
                SystemProxy.Enable(_mixedPort, State);
                Store.Save(State);
            }
            _runMode = st.Mode;
            _since = DateTime.UtcNow;
            _status = "on";
            // Counters start from zero for each connection.
            _up = _down = _totUp = _totDown = 0;
            StartStats();
            PushState();
            StatusChanged?.Invoke(true);
            // Latencies are now measured through the core's API instead of plain ICMP.
            _ = PingAll();
        }
        catch (Exception ex)
        {
            StopCores();
            Fail("coreExit", "Не удалось подключиться: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops everything under the gate, reports "off", clears any error and notifies the host.
    /// </summary>
    public async Task Disconnect()
    {
        await _gate.WaitAsync();
        try
        {
            StopAll();
            _status = "off";
            _error = null;
            PushState();
            StatusChanged?.Invoke(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Used on exit: stops without taking the gate and without posting state, and ignores save
    /// errors.
    /// </summary>
    public void Shutdown()
    {
        StopAll();
        _status = "off";
        try { Store.Save(State); } catch { }
    }

    /// <summary>
    /// The stats loop is cancelled first; it checks cancellation before calling Recover, so
    /// stopping the cores is not taken for a failure. The system proxy is restored only if this
    /// program set it.
    /// </summary>
    private void StopAll()
    {
        _statsCts?.Cancel();
        _statsCts = null;
        StopCores();
        if (State.ProxyWasSet)
        {
            try { SystemProxy.Restore(State); } catch { }
            try { Store.Save(State); } catch { }
        }
        _since = null;
        _up = _down = 0;
        _autoNow = null;
    }

    /// <summary>
    /// Fetches lines after _svcLogFrom and advances the cursor; does nothing outside service mode
    /// or when the service does not reply.
    /// </summary>
    private async Task PullServiceLogs()
    {
        if (!_viaService) return;
        if (await TunServiceClient.Call(new { cmd = "logs", from = _svcLogFrom }, 3000) is not { } reply) return;
        foreach (var line in reply.GetProperty("lines").EnumerateArray())
            Log("служба: " + line.GetString());
        _svcLogFrom = reply.GetProperty("next").GetInt32();
    }

    /// <summary>
    /// The service stop runs on the thread pool with a 4-second wait, so this synchronous method
    /// does not block much longer than that even if the service hangs. The local runners and the
    /// API client are then stopped as well.
    /// </summary>
    private void StopCores()
    {
        if (_viaService)
        {
            try
            {
                Task.Run(() => TunServiceClient.Call(new { cmd = "stop" }, 3000)).Wait(4000);
            }
            catch { }
            _viaService = false;
        }
        _sing.Stop();
        _xray.Stop();
        _api?.Dispose();
        _api = null;
    }

    private async Task OnCoreDied(string name, string? lastError)
    {
        await Recover("ядро " + name + " неожиданно завершилось" + (lastError != null ? ": " + Short(lastError) : ""));
    }

    /// <summary>
    /// Refreshes the installed flag and the version from the service's status reply; the version is
    /// null when the service is not installed or does not answer. Skipped in the proxy-only build.
    /// </summary>
    private async Task RefreshService()
    {
        if (Platform.ProxyOnly) return;
        _svcInstalled = TunServiceClient.Installed();
        var status = _svcInstalled ? await TunServiceClient.Call(new { cmd = "status" }, 3000) : null;
        _svcVersion = status is { } s ? s.GetProperty("version").GetString() : null;
        PushState();
    }

    /// <summary>
    /// Runs this program elevated with an install or uninstall flag and waits for its exit code: -1
    /// means permission was refused, and any other non-zero value means failure. Removing the
    /// service used by the active connection disconnects first, and a successful install retries a
    /// connection that had failed.
    /// </summary>
    private async Task ServiceAction(bool install)
    {
        if (Platform.ProxyOnly || _svcBusy) return;
        if (!install && _viaService && IsActive) await Disconnect();
        _svcBusy = true;
        PushState();
        var rc = await Platform.RunElevatedAndWait(install ? "--install-service" : "--uninstall-service");
        _svcBusy = false;
        await RefreshService();
        if (rc == -1)
        {
            Toast("Windows не дал разрешение — служба не " + (install ? "установлена." : "удалена."), "error");
            return;
        }
        if (rc != 0)
        {
            Toast("Не получилось " + (install ? "установить" : "удалить") + " службу. Подробности в журнале программы.", "error");
            return;
        }
        Toast(install ? "Служба TUN установлена: режим TUN работает без прав администратора." : "Служба TUN удалена.", "ok");
        if (install && _error != null && _status == "error")
        {
            _error = null;
            _status = "off";
            await Connect();
        }
    }

    /// <summary>
    /// Takes the gate only for the decision and teardown, then waits outside it so Disconnect can
    /// step in. At most 3 attempts fit in a 5-minute window counted from its first failure, with
    /// delays of 1, 2 and 3 s. For example, failures at 0:00, 0:30 and 1:00 use attempts 1 to 3, a
    /// fourth at 2:00 ends in Fail, and one at 6:00 opens a new window.
    /// </summary>
    private async Task Recover(string reason)
    {
        await _gate.WaitAsync();
        int attempt;
        try
        {
            // Only a connection that is up is recovered; every other status ignores the request.
            if (_status != "on") return;
            StopAll();
            if (DateTime.UtcNow - _recoveryWindow > TimeSpan.FromMinutes(5))
            {
                _recoveries = 0;
                _recoveryWindow = DateTime.UtcNow;
            }
            if (_recoveries >= 3)
            {
                Fail("coreExit", "Связь несколько раз обрывалась, переподключение не помогло: " + reason);
                return;
            }
            attempt = ++_recoveries;
            Log($"восстановление {attempt}/3: {reason}");
            AppLog.Write($"восстановление {attempt}/3: {reason}");
            _status = "connecting";
            PushState();
        }
        finally
        {
            _gate.Release();
        }
        await Task.Delay(1000 * attempt);
        // A disconnect during the delay has moved the status off "connecting"; it stands.
        if (_status != "connecting") return;
        // Reset to "off" so Connect's IsActive check lets it start.
        _status = "off";
        await Connect();
        if (_status == "on") Toast("Связь восстановлена.", "ok");
    }

    /// <summary>
    /// Waits 2.5 s, then needs two failed Alive probes in a row before recovering, so one slow
    /// answer does not cause a reconnect.
    /// </summary>
    public async Task CheckHealth(string why)
    {
        if (_status != "on" || _api == null) return;
        await Task.Delay(2500);
        if (_status == "on" && _api != null && !await _api.Alive() && !await _api.Alive())
            await Recover(why);
    }

    /// <summary>
    /// Records the error, logs it to both logs and notifies the host. It does not stop the cores
    /// itself; callers call StopCores first when needed.
    /// </summary>
    private void Fail(string code, string text)
    {
        _status = "error";
        _error = new { code, text };
        Log("ошибка: " + text);
        AppLog.Write("ошибка: " + text);
        PushState();
        StatusChanged?.Invoke(false);
        AttentionNeeded?.Invoke();
    }

    /// <summary>
    /// Cuts to the first "FATAL", else the first "ERROR", and caps the result at 240 characters
    /// plus an ellipsis. For example, "setup: ERROR dial tcp" becomes "ERROR dial tcp".
    /// </summary>
    private static string Short(string s)
    {
        s = s.Trim();
        var at = s.IndexOf("FATAL", StringComparison.Ordinal);
        if (at < 0) at = s.IndexOf("ERROR", StringComparison.Ordinal);
        if (at >= 0) s = s[at..];
        return s.Length <= 240 ? s : s[..240] + "…";
    }

    /// <summary>
    /// Stores the selection globally and per subscription. While connected, it switches through the
    /// API without a restart; if the API refuses, it does a full reconnect.
    /// </summary>
    private async Task Select(string tag)
    {
        var sub = ActiveSub();
        tag = SelectedFor(sub, tag);
        State.Settings.Selected = tag;
        if (sub != null) State.Settings.SelectedBySub[sub.Id] = tag;
        Store.Save(State);
        if (_status == "on" && _api != null)
        {
            if (await _api.Select(tag))
                Log("выбран сервер: " + NameOf(tag));
            else
            {
                Toast("Не удалось переключить сервер на лету, переподключаюсь.", "info");
                await Disconnect();
                await Connect();
                return;
            }
        }
        PushState();
    }

    /// <summary>
    /// Reconnects only when active and the running mode differs; otherwise it just saves and
    /// refreshes. TUN is refused in the proxy-only build.
    /// </summary>
    private async Task SetMode(string? mode)
    {
        if (mode is not ("tun" or "proxy")) return;
        if (Platform.ProxyOnly && mode == "tun")
        {
            Toast("Tunnel Proxy работает только как системный прокси. Для TUN скачайте обычную версию Tunnel.", "info");
            return;
        }
        State.Settings.Mode = mode;
        Store.Save(State);
        if (IsActive && _runMode != mode)
        {
            await Disconnect();
            await Connect();
        }
        else
        {
            PushState();
        }
    }

    /// <summary>
    /// Each key accepts only its own JSON kind; an unknown key or a wrong kind falls to default and
    /// returns without saving. Only bypassRu changes routing, so only it forces a reconnect while
    /// the connection is on.
    /// </summary>
    private async Task SetSetting(string? key, JsonElement v)
    {
        var st = State.Settings;
        var reconnect = false;
        var isBool = v.ValueKind is JsonValueKind.True or JsonValueKind.False;
        switch (key)
        {
            case "theme" when v.ValueKind == JsonValueKind.String && Themes.Contains(v.GetString()):
                st.Theme = v.GetString();
                break;
            case "bypassRu" when isBool:
                st.BypassRu = v.GetBoolean();
                reconnect = true;
                break;
            case "autoStart" when isBool:
                st.AutoStart = v.GetBoolean();
                // A failed autostart registration is reported, but the new value stays in the
                // settings.
                try { Platform.SetAutoStart(st.AutoStart); }
                catch (Exception ex) { Toast("Не удалось изменить автозапуск: " + ex.Message, "error"); }
                break;
            case "autoConnect" when isBool:
                st.AutoConnect = v.GetBoolean();
                break;
            case "closeToTray" when isBool:
                st.CloseToTray = v.GetBoolean();
                break;
            case "sendHwid" when isBool:
                st.SendHwid = v.GetBoolean();
                break;
            case "autoCheckUpdates" when isBool:
                st.AutoCheckUpdates = v.GetBoolean();
                break;
            case "autoUpdateSubs" when isBool:
                st.AutoUpdateSubs = v.GetBoolean();
                break;
            case "updateOnStart" when isBool:
                st.UpdateOnStart = v.GetBoolean();
                break;
            // Only the listed values are accepted; 0 means each subscription follows its own
            // interval, as IntervalFor shows.
            case "updateIntervalHours" when v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var hours)
                                            && hours is 0 or 1 or 3 or 6 or 12 or 24:
                st.UpdateIntervalHours = hours;
                break;
            default:
                return;
        }
        Store.Save(State);
        if (reconnect && _status == "on")
        {
            await Disconnect();
            await Connect();
        }
        else
        {
            PushState();
        }
    }

    /// <summary>
    /// A single line starting with "http" is fetched as a subscription URL, and anything else is
    /// parsed as keys or a config. A URL equal to an existing one, ignoring case, refreshes that
    /// subscription instead of adding a copy. A new subscription becomes active only when not
    /// connected or when it is the only one.
    /// </summary>
    private async Task AddFromText(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            Toast("Вставьте ссылку на подписку или ключ.", "error");
            return;
        }
        _busy = true;
        PushState();
        try
        {
            if (text.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !text.Contains('\n'))
            {
                var existing = State.Subs.FirstOrDefault(s => string.Equals(s.Url, text, StringComparison.OrdinalIgnoreCase));
                var sub = await Subscriptions.Fetch(text, existing, State.Settings.SendHwid);
                if (existing == null)
                {
                    State.Subs.Add(sub);
                    if (!IsActive || State.Subs.Count == 1)
                    {
                        State.Settings.ActiveSub = sub.Id;
                        State.Settings.Selected = "auto";
                    }
                    else
                    {
                        Toast("«" + sub.Name + "» добавлена. Переключиться на неё можно в списке подписок.", "info");
                    }
                }
                Toast($"Подписка «{sub.Name}» {(existing == null ? "добавлена" : "обновлена")}: серверов {sub.Servers.Count}.", "ok");
            }
            else
            {
                var parsed = Subscriptions.ParseBody(text);
                if (parsed.Count == 0)
                    throw new InvalidOperationException("Не получилось разобрать ни одной ссылки. Подходят https://-подписки, ключи vless://, vmess://, trojan://, ss://, hysteria://, hysteria2://, tuic://, wireguard://, socks://, anytls:// и файл WireGuard .conf.");
                // Pasted keys go into one subscription with an empty Url, created on first use
                // with id "manual".
                var manual = State.Subs.FirstOrDefault(s => s.Url == "");
                if (manual == null)
                {
                    manual = new Subscription { Id = "manual", Name = "Мои ключи", UpdatedAt = DateTime.UtcNow };
                    State.Subs.Add(manual);
                    if (!IsActive || State.Subs.Count == 1)
                    {
                        State.Settings.ActiveSub = manual.Id;
                        State.Settings.Selected = "auto";
                    }
                }
                foreach (var s in parsed) s.SubId = manual.Id;
                // New servers whose tag already exists are skipped, and Dedupe then works on the
                // merged list.
                manual.Servers.AddRange(parsed.Where(n => manual.Servers.All(o => o.Tag != n.Tag)));
                Subscriptions.Dedupe(manual.Servers);
                Toast($"Добавлено ключей: {parsed.Count}.", "ok");
            }
            Store.Save(State);
            // The running config is not rebuilt, so new servers only take part after a reconnect.
            if (_status == "on") Toast("Новые серверы появятся после переподключения.", "info");
        }
        catch (Exception ex)
        {
            Toast(Friendly(ex), "error");
        }
        finally
        {
            _busy = false;
            PushState();
        }
        _ = PingAll();
    }

    /// <summary>
    /// Maps timeouts, network errors and unreadable JSON to fixed user messages; anything else
    /// shows its own message.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        TaskCanceledException => "Сервер подписки не ответил вовремя. Проверьте интернет и попробуйте ещё раз.",
        HttpRequestException => "Не удалось загрузить подписку: нет связи с сервером.",
        JsonException => "Подписка пришла в непонятном формате.",
        _ => ex.Message,
    };

    /// <summary>
    /// Fetch refreshes the subscription in place; on failure the message is stored on the
    /// subscription and shown. Manual subscriptions are skipped, and state is saved in both
    /// outcomes.
    /// </summary>
    private async Task UpdateSub(string? id)
    {
        var sub = State.Subs.FirstOrDefault(v => v.Id == id);
        if (sub == null || sub.Url == "") return;
        _busy = true; PushState();
        try
        {
            await Subscriptions.Fetch(sub.Url, sub, State.Settings.SendHwid);
            Toast($"«{sub.Name}» обновлена: серверов {sub.Servers.Count}.", "ok");
        }
        catch (Exception ex)
        {
            sub.LastError = Friendly(ex);
            Toast(sub.LastError, "error");
        }
        finally { _busy = false; Store.Save(State); PushState(); }
    }

    /// <summary>
    /// Fetches one subscription at a time, counts successes and stores each failure on its
    /// subscription. quiet hides the toasts, which AutoUpdate uses.
    /// </summary>
    private async Task UpdateAll(bool quiet)
    {
        var subs = State.Subs.Where(v => v.Url != "").ToList();
        if (subs.Count == 0) { if (!quiet) Toast("Нет подписок для обновления.", "info"); return; }
        _busy = true; PushState();
        var ok = 0;
        foreach (var sub in subs)
        {
            try { await Subscriptions.Fetch(sub.Url, sub, State.Settings.SendHwid); ok++; }
            catch (Exception ex) { sub.LastError = Friendly(ex); }
        }
        _busy = false; Store.Save(State); PushState();
        if (!quiet) Toast(ok == subs.Count ? "Подписки обновлены." : $"Обновлено {ok} из {subs.Count}. Ошибка указана у подписки.", ok == subs.Count ? "ok" : "error");
    }

    /// <summary>
    /// A non-zero global interval wins; otherwise the subscription's UpdateHours is used, with a
    /// minimum of 1. For example, 0 globally with UpdateHours 0 gives 1 hour, and 6 globally gives
    /// 6 regardless.
    /// </summary>
    private int IntervalFor(Subscription s)
        => State.Settings.UpdateIntervalHours > 0 ? State.Settings.UpdateIntervalHours : Math.Max(1, s.UpdateHours);

    /// <summary>
    /// If _busy, it returns before marking the start run done, so the update-on-start waits for the
    /// next tick. Later ticks update everything once any URL subscription was never updated or is
    /// older than its interval.
    /// </summary>
    private async Task AutoUpdate()
    {
        if (_busy) return;
        var st = State.Settings;
        var onStart = !_startUpdateDone && st.UpdateOnStart;
        _startUpdateDone = true;
        if (onStart)
        {
            await UpdateAll(true);
            return;
        }
        if (!st.AutoUpdateSubs) return;
        if (State.Subs.Any(s => s.Url != ""
                && (s.UpdatedAt is not { } at || DateTime.UtcNow - at > TimeSpan.FromHours(IntervalFor(s)))))
            await UpdateAll(true);
    }

    /// <summary>
    /// If the removed subscription was active, the first remaining one becomes active with its
    /// remembered selection. A running connection restarts on it in a background task, or just
    /// disconnects when none are left.
    /// </summary>
    private void RemoveSub(string? id)
    {
        var sub = State.Subs.FirstOrDefault(s => s.Id == id);
        if (sub == null) return;
        var wasActive = ActiveSub() == sub;
        State.Subs.Remove(sub);
        State.Settings.SelectedBySub.Remove(sub.Id);
        if (wasActive)
        {
            var next = State.Subs.FirstOrDefault();
            State.Settings.ActiveSub = next?.Id ?? "";
            State.Settings.Selected = SelectedFor(next, next == null ? null : State.Settings.SelectedBySub.GetValueOrDefault(next.Id));
        }
        Store.Save(State);
        Toast("«" + sub.Name + "» удалена.", "info");
        if (wasActive && IsActive)
        {
            _ = Task.Run(async () =>
            {
                await Disconnect();
                if (State.Subs.Count > 0) await Connect();
            });
            return;
        }
        PushState();
    }

    /// <summary>
    /// Probes at most 6 servers at once. While connected it measures through the core's API;
    /// otherwise it sends an ICMP ping to the host with a 2-second timeout, with -1 on failure.
    /// Each result pushes state, so the UI fills in gradually.
    /// </summary>
    private async Task PingAll()
    {
        if (_pinging) return;
        var list = ActiveServers().ToList();
        if (list.Count == 0) return;
        _pinging = true;
        PushState();
        // The API is captured once, so every probe in this run uses the same path.
        var api = _status == "on" ? _api : null;
        using var limit = new SemaphoreSlim(6);
        await Task.WhenAll(list.Select(async s =>
        {
            await limit.WaitAsync();
            try
            {
                int ms;
                if (api != null)
                {
                    ms = await api.Delay(s.Tag);
                }
                else
                {
                    try
                    {
                        using var p = new Ping();
                        var reply = await p.SendPingAsync(s.Host, 2000);
                        ms = reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : -1;
                    }
                    catch
                    {
                        ms = -1;
                    }
                }
                _pings[s.Tag] = ms;
                PushState();
            }
            finally
            {
                limit.Release();
            }
        }));
        _pinging = false;
        PushState();
    }

    /// <summary>
    /// Starts two tasks per connection: the traffic stream that updates the rates, and a loop that
    /// ticks once a second. Each tick fetches totals, posts stats and, every fifth tick with "auto"
    /// selected, refreshes the group's current server. Recover is called after 6 failed totals in a
    /// row, or when the service reports its core stopped.
    /// </summary>
    private void StartStats()
    {
        _statsCts?.Cancel();
        var cts = new CancellationTokenSource();
        _statsCts = cts;
        // Captured so the loop keeps using this connection's client after _api is replaced.
        var api = _api!;
        _ = api.StreamTraffic((u, d) =>
        {
            _up = u;
            _down = d;
        }, cts.Token);
        _ = Task.Run(async () =>
        {
            var n = 0;
            var dead = 0;
            while (!cts.IsCancellationRequested)
            {
                // Cancellation makes the delay throw, which ends the loop.
                try { await Task.Delay(1000, cts.Token); }
                catch { break; }

                // Service logs are pulled every second tick and the service status is checked
                // every fourth, both using n before this tick's increment.
                if (_viaService && n % 2 == 0)
                {
                    await PullServiceLogs();
                    if (n % 4 == 0
                        && await TunServiceClient.Call(new { cmd = "status" }, 3000) is { } status
                        && !status.GetProperty("running").GetBoolean() && !cts.IsCancellationRequested)
                    {
                        var err = status.TryGetProperty("lastError", out var le) ? le.GetString() : null;
                        _ = Recover("служба: ядро остановилось" + (err != null ? ": " + Short(err) : ""));
                        break;
                    }
                }

                var totals = await api.Totals();
                if (totals is { } t)
                {
                    _totUp = t.Item1;
                    _totDown = t.Item2;
                    dead = 0;
                }
                else if (++dead >= 6 && !cts.IsCancellationRequested)
                {
                    _ = Recover("ядро перестало отвечать");
                    break;
                }

                if (n++ % 5 == 0 && State.Settings.Selected == "auto")
                {
                    var now = await api.Now("auto");
                    if (now != _autoNow)
                    {
                        _autoNow = now;
                        PushState();
                    }
                }
                if (!cts.IsCancellationRequested)
                    Post(new { type = "stats", up = _up, down = _down, totalUp = _totUp, totalDown = _totDown });
            }
        });
    }

    /// <summary>
    /// Lines are stamped with local time; the buffer is capped at 500 by dropping the oldest, so a
    /// 501st line removes the first.
    /// </summary>
    private void Log(string line)
    {
        var stamped = DateTime.Now.ToString("HH:mm:ss") + " " + line;
        lock (_logGate)
        {
            _logs.Add(stamped);
            if (_logs.Count > 500) _logs.RemoveRange(0, _logs.Count - 500);
            _pendingLogs.Add(stamped);
        }
    }

    /// <summary>
    /// Swaps out the pending lines under the lock and posts them outside it.
    /// </summary>
    private void FlushLogs()
    {
        string[] lines;
        lock (_logGate)
        {
            if (_pendingLogs.Count == 0) return;
            lines = _pendingLogs.ToArray();
            _pendingLogs.Clear();
        }
        Post(new { type = "log", lines });
    }

    /// <summary>
    /// Runs once at startup; a missing core leaves its version null, while PushState still rechecks
    /// whether the file exists.
    /// </summary>
    private async Task DetectCores()
    {
        var sing = CoreRunner.FindCore("sing-box.exe");
        if (sing != null) _singVer = await CoreRunner.Version(sing);
        var xray = CoreRunner.FindCore("xray.exe");
        if (xray != null) _xrayVer = await CoreRunner.Version(xray);
        PushState();
    }

    private void OpenCoreDir()
    {
        var dir = Path.Combine(AppPaths.Data, "core");
        // The folder is created so the file manager can open it before any core has been placed
        // there.
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Searches every subscription; otherwise it gives the localized label for "auto", or the raw
    /// tag.
    /// </summary>
    private string NameOf(string tag)
        => AllServers().FirstOrDefault(s => s.Tag == tag)?.Name ?? (tag == "auto" ? "Авто" : tag);

    /// <summary>
    /// Posts a full snapshot on each call. Core presence is checked again each time, so cores added
    /// later show up. Servers come only from the active subscription, with their latencies and any
    /// reason they cannot be used.
    /// </summary>
    public void PushState()
    {
        var xrayFound = CoreRunner.FindCore("xray.exe") != null;
        Countries.Info? home = null;
        // A failed region lookup leaves home null instead of breaking the snapshot.
        try { home = Countries.Get(RegionInfo.CurrentRegion.TwoLetterISORegionName); } catch { }
        Post(new
        {
            type = "state",
            status = _status,
            error = _error,
            since = _since.HasValue ? new DateTimeOffset(_since.Value).ToUnixTimeMilliseconds() : 0L,
            isAdmin = Platform.IsAdmin,
            runMode = _runMode,
            mixedPort = _mixedPort,
            busy = _busy,
            pinging = _pinging,
            autoNow = _autoNow,
            cores = new
            {
                singBox = _singVer,
                xray = _xrayVer,
                singFound = CoreRunner.FindCore("sing-box.exe") != null,
                xrayFound,
            },
            coreDir = Path.Combine(AppPaths.Data, "core"),
            proxyOnly = Platform.ProxyOnly,
            service = Platform.ProxyOnly ? null : new { installed = _svcInstalled, version = _svcVersion, busy = _svcBusy },
            app = new
            {
                version = Updater.Current.ToString(3),
                installed = Updater.IsInstalled,
                checking = _updChecking,
                progress = _updProgress,
                error = _updError,
                checkedAt = _updCheckedAt == DateTime.MinValue ? "" : _updCheckedAt.ToString("HH:mm"),
                update = _update == null ? null : new
                {
                    version = _update.Version.ToString(3),
                    notes = _update.Notes,
                    size = _update.Size,
                    date = _update.Date,
                },
            },
            settings = State.Settings,
            home = home == null ? null : new { cc = home.Code, name = home.Name, lon = home.Lon, lat = home.Lat },
            activeSub = ActiveSub()?.Id ?? "",
            servers = ActiveServers().Select(s =>
            {
                // An unknown country code yields null coordinates and an empty name.
                var country = Countries.Get(s.Country);
                return new
                {
                    tag = s.Tag,
                    name = s.Name,
                    cc = s.Country,
                    country = country?.Name ?? "",
                    lon = country?.Lon,
                    lat = country?.Lat,
                    proto = s.Protocol,
                    host = s.Host,
                    port = s.Port,
                    subId = s.SubId,
                    ping = _pings.TryGetValue(s.Tag, out var ms) ? ms : (int?)null,
                    unsupported = Unusable(s, xrayFound),
                    xray = s.XrayJson != null,
                };
            }),
            subs = State.Subs.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                url = s.Url,
                manual = s.Url == "",
                used = s.Upload + s.Download,
                total = s.Total,
                expire = s.Expire,
                updatedAt = s.UpdatedAt.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(s.UpdatedAt.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                    : 0L,
                panelHours = s.UpdateHours,
                nextAt = s.Url != "" && State.Settings.AutoUpdateSubs && s.UpdatedAt.HasValue
                    ? new DateTimeOffset(DateTime.SpecifyKind(s.UpdatedAt.Value, DateTimeKind.Utc).AddHours(IntervalFor(s))).ToUnixTimeMilliseconds()
                    : 0L,
                count = s.Servers.Count,
                error = s.LastError,
                support = s.SupportUrl,
                web = s.WebPage,
                announce = s.Announce,
            }),
        });
    }

    /// <summary>
    /// Serialization or host errors are dropped, so a UI problem cannot interrupt a caller in the
    /// middle of an operation.
    /// </summary>
    private void Post(object o)
    {
        try
        {
            _post(JsonSerializer.Serialize(o, Json));
        }
        catch { }
    }
}
