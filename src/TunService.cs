using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tonnel.Core;

// Служба для TUN. TUN-адаптер можно поднять
// только из процесса с правами администратора / LocalSystem (манифест
// заставил бы UAC запрашиваться при каждом запуске программы). Поэтому
// штатный способ TUN — отдать запуск этой службе, работающей под
// LocalSystem. Программа пользователя по именованному каналу шлёт ей
// ровно столько: собранный конфиг sing-box и, если нужен, конфиг Xray.
// Остальное — манифест без requireAdministrator, и программа запускается
// обычным образом, без UAC.
public sealed class TunServiceHost : IDisposable
{
    readonly CoreRunner _sing = new();
    readonly CoreRunner _xray = new();
    readonly List<string> _log = new();
    readonly object _gate = new();
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Absolute number of the first line still held in _log. Example: after 1001 lines, 200 have
    /// been dropped, so _logBase is 200, 801 lines remain and next is 1001.
    /// </summary>
    int _logBase;            // сколько строк уже уехало в кольцевой буфер
    string? _lastError;

    public TunServiceHost()
    {
        _sing.Line += l => Add(l);
        _xray.Line += l => Add("xray: " + l);
        // If sing-box dies, Xray is stopped with it. If only Xray dies, sing-box keeps running and
        // only the error is recorded.
        _sing.Died += () =>
        {
            _lastError = _sing.LastError ?? "sing-box завершился";
            Add("ядро остановилось: " + _lastError);
            _xray.Stop();
        };
        _xray.Died += () =>
        {
            _lastError = _xray.LastError ?? "xray завершился";
            Add("xray остановился: " + _lastError);
        };
    }

    void Add(string line)
    {
        lock (_gate)
        {
            _log.Add(DateTime.Now.ToString("HH:mm:ss ") + line);
            if (_log.Count > 1000)
            {
                // Dropping 200 at once means the trim runs only once every 200 lines past 1000,
                // not on every add.
                _log.RemoveRange(0, 200);     // чтобы не рос бесконечно
                _logBase += 200;
            }
        }
    }

    public void Start() => Task.Run(() => Loop(_cts.Token));

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Доступ к каналу: LocalSystem, администраторы, текущий
                // пользователь процесса и интерактивные пользователи.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                // пользователь, от имени которого работает процесс службы
                using (var cur = WindowsIdentity.GetCurrent())
                    security.AddAccessRule(new PipeAccessRule(cur.User!,
                        PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                // Interactive users get read/write only, so they can send commands but cannot
                // change the pipe's ACL.
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                    PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                // Passing -1 allows any number of instances. A new instance is created for each
                // client, and Serve runs detached so the next accept can start at once.
                server = NamedPipeServerStreamAcl.Create("Tunnel.Service",
                    PipeDirection.InOut, -1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 0, 0, security);
                await server.WaitForConnectionAsync(ct);
                _ = Task.Run(() => Serve(server));
            }
            catch (OperationCanceledException) { server?.Dispose(); break; }
            catch (Exception ex)
            {
                server?.Dispose();
                Add("канал: " + ex.Message);
                // The pause keeps a failure that repeats from becoming a busy loop that floods the
                // log.
                await Task.Delay(500);
            }
        }
    }

    async Task Serve(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var line = await reader.ReadLineAsync();
                // A line over 8 MiB characters, or a closed connection, gets no reply at all.
                if (line is null || line.Length > 8 * 1024 * 1024) return;   // одна команда на подключение

                object reply;
                // Any parse or command error goes back to the client as {ok:false,error} instead
                // of closing the pipe silently.
                try { reply = Handle(JsonNode.Parse(line)!.AsObject()); }
                catch (Exception ex) { reply = new { ok = false, error = ex.Message }; }

                var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + "\n");
                await pipe.WriteAsync(data);
                await pipe.FlushAsync();
            }
            catch
            {
                // попытка подключения не должна ронять службу
            }
        }
    }

    object Handle(JsonObject req)
    {
        switch (req["cmd"]?.ToString())
        {
            case "status":
                // Программа сверяет свою версию с этой и при расхождении
                // переустанавливает службу: без этого после обновления
                // поверх оставался старый бинарник.
                var v = typeof(TunServiceHost).Assembly.GetName().Version;
                // ToString(3) gives major.minor.build, e.g. "1.2.3", which is what the client
                // compares.
                return new { ok = true, version = v == null ? null : v.ToString(3), running = _sing.Running, lastError = _lastError };
            case "logs":
            {
                // Абсолютная нумерация: кольцо только укорачивается с начала,
                // а клиент просит строки начиная с номера from.
                var node = req["from"];
                // A missing from means 0. A value that is not an int throws, and Serve turns that
                // into an error reply.
                int from = node is null ? 0 : node.GetValue<int>();
                lock (_gate)
                {
                    int skip = Math.Max(0, from - _logBase);
                    string[] chunk = skip < _log.Count ? _log.Skip(skip).ToArray() : Array.Empty<string>();
                    // next is the next absolute number, which the client sends back as from on
                    // its next request.
                    return new { ok = true, lines = chunk, next = _logBase + _log.Count };
                }
            }
            case "stop":
                _xray.Stop();
                _sing.Stop();
                Add("остановлено по команде");
                return new { ok = true };
            case "start":
            {
                string? sing = req["sing"]?.ToString();
                if (sing is null) throw new InvalidOperationException("нет конфига");
                // проверяем присланные конфиги перед запуском
                sing = ConfigGuard.SingBox(sing);
                string? xray = req["xray"]?.ToString();
                xray = string.IsNullOrEmpty(xray) ? null : ConfigGuard.Xray(xray);
                string work = TunServiceInfo.WorkDir;
                Directory.CreateDirectory(work);

                var core = Path.Combine(AppContext.BaseDirectory, "core");
                string singExe = Path.Combine(core, "sing-box.exe");
                string xrayExe = Path.Combine(core, "xray.exe");
                if (!File.Exists(singExe))
                    throw new InvalidOperationException("в службе нет ядра sing-box — переустановите службу");

                // останавливаем текущие ядра перед запуском с новым конфигом
                _xray.Stop();
                _sing.Stop();
                // The error is cleared before the restart so status does not report the previous
                // run's failure.
                _lastError = null;
                var path = Path.Combine(work, "config.json");
                File.WriteAllText(path, sing);
                if (xray != null)
                {
                    // When xray.exe is missing, this throws after the old cores are stopped and
                    // config.json is written, so nothing is left running.
                    if (!File.Exists(xrayExe))
                        throw new InvalidOperationException("в службе нет ядра Xray — переустановите службу");
                    var xrayPath = Path.Combine(work, "xray.json");
                    File.WriteAllText(xrayPath, xray);
                    // Xray is started before sing-box, which gets the work directory through -D.
                    _xray.Start(xrayExe, new[] { "run", "-c", xrayPath }, work);
                }
                _sing.Start(singExe, new[] { "run", "-c", path, "-D", work }, work);
                Add("запуск по команде");
                return new { ok = true };
            }
            default:
                return new { ok = false, error = "неизвестная команда" };
        }
    }

    public void Dispose()
    {
        // Cancelling ends the pending WaitForConnectionAsync with OperationCanceledException,
        // which breaks the accept loop.
        _cts.Cancel();
        _xray.Stop();
        _sing.Stop();
    }
}

// Обёртка над установленной службой: реализует ServiceBase, чтобы её можно
// было зарегистрировать через sc.exe create binPath=...Tunnel.exe --service.
public sealed class TunWindowsService : ServiceBase
{
    TunServiceHost? _host;

    public TunWindowsService()
    {
        ServiceName = "TunnelService";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        // A new host is created on each start, because Dispose cancels a token that cannot be
        // reset.
        _host = new TunServiceHost();
        _host.Start();
    }

    protected override void OnStop() => _host?.Dispose();
    protected override void OnShutdown() => _host?.Dispose();
}

// Сторона клиента: пишет в канал JSON-строку.
public static class TunServiceClient
{
    // (status json с полем version, logs json, ответ start/stop) или null,
    // если до службы не достучаться. Через pipe: она у нас запускается
    // из Tunnel.exe --service и больше ни на чём не слушает.
    public static async Task<JsonElement?> Call(object request, int timeoutMs = 3000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", "Tunnel.Service",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // The connect wait is capped at 1500 ms, while cts bounds the whole exchange at
            // timeoutMs.
            await pipe.ConnectAsync(Math.Min(timeoutMs, 1500), cts.Token);

            var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n");
            await pipe.WriteAsync(data, cts.Token);
            await pipe.FlushAsync(cts.Token);

            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var line = await reader.ReadLineAsync(cts.Token);
            if (line is null) return null;
            using var doc = JsonDocument.Parse(line);
            // Clone is needed because doc is disposed on return.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    public static bool Installed()
    {
        try
        {
            using var sc = new ServiceController("TunnelService");
            // Reading Status throws when no service by that name exists. That exception is the
            // "not installed" signal.
            _ = sc.Status;
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public static class TunServiceSetup
{
    // Создание/удаление службы выполняем тем же Tunnel.exe с ключами.
    // sc.exe выбран вместо New-Service/InstallUtil: он есть везде и
    // корректно описывает binPath со служебной кавычкой у пробелов.

    static int Sc(string args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sc.exe", args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        // Output is read to the end before WaitForExit so that a full stdout pipe cannot block
        // sc.exe.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    static void StopIfRunning()
    {
        try
        {
            using var sc = new ServiceController("TunnelService");
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }
        catch { }
    }

    public static int Install()
    {
        try
        {
            AppLog.Write("установка службы TUN");
            // The running service is stopped first so its files are not locked during the copy.
            StopIfRunning();

            string install = TunServiceInfo.InstallDir;
            string source = AppContext.BaseDirectory.TrimEnd('\\');

            Directory.CreateDirectory(install);

            // Копируем всё из каталога программы, кроме wwwroot.
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(source, file);
                // Any relative path that begins with "wwwroot" is skipped, whether it is a file or
                // a directory.
                if (rel.StartsWith("wwwroot", StringComparison.OrdinalIgnoreCase)) continue;
                var dest = Path.Combine(install, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }

            Directory.CreateDirectory(Path.Combine(install, "core"));
            foreach (var exe in new[] { "sing-box.exe", "xray.exe" })
            {
                var dest = Path.Combine(install, "core", exe);
                // A core copied from the program directory takes priority. FindCore is used only
                // when the core is still missing.
                if (File.Exists(dest)) continue;
                // запасной путь: ищем ядро там, где его находит CoreRunner
                if (CoreRunner.FindCore(exe) is { } src)
                    File.Copy(src, dest, true);
            }

            var workDir = Directory.CreateDirectory(TunServiceInfo.WorkDir);
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Inherited rules are removed, so only SYSTEM and Administrators can reach the
            // directory where configs are written. Child items inherit these rules.
            security.SetAccessRuleProtection(true, false);
            foreach (var who in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new SecurityIdentifier(who, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            workDir.SetAccessControl(security);

            var serviceExe = Path.Combine(install, "Tunnel.exe");
            // The inner \" quotes keep a path with spaces as one token after sc.exe unquotes the
            // outer binPath value.
            string binPath = $"\\\"{serviceExe}\\\" --service";

            int code;
            // config updates an existing registration and create makes a new one. Both set auto
            // start.
            if (TunServiceClient.Installed())
                code = Sc($"config TunnelService binPath= \"{binPath}\" start= auto");
            else
                code = Sc($"create TunnelService binPath= \"{binPath}\" start= auto DisplayName= \"Tunnel VPN — служба TUN\"");
            if (code != 0)
            {
                AppLog.Write($"sc create/config: код {code}");
                // On failure, sc.exe's own exit code is returned as is.
                return code;
            }

            Sc("description TunnelService \"Держит VPN-туннель Tunnel в режиме TUN, чтобы программе не нужны были права администратора.\"");
            // Restart after 3 s, then after 10 s. The third action is empty. The failure count
            // resets after 86400 s, which is one day.
            Sc("failure TunnelService reset= 86400 actions= restart/3000/restart/10000//");

            using (var sc = new ServiceController("TunnelService"))
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
            AppLog.Write("служба TUN установлена и запущена");
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("установка службы", ex);
            return 1;
        }
    }

    public static int Uninstall()
    {
        try
        {
            StopIfRunning();
            Sc("delete TunnelService");
            // даём процессу службы завершиться и освободить файлы
            Thread.Sleep(1500);
            try { Directory.Delete(TunServiceInfo.InstallDir, true); } catch { }
            try { Directory.Delete(TunServiceInfo.WorkDir, true); } catch { }
            AppLog.Write("служба TUN удалена");
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("удаление службы", ex);
            return 1;
        }
    }
}
