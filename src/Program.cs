// Точка входа. Окно программы (WPF + WebView2) в исходники не входит: здесь его место
// занимает консоль — каждая строка stdin это одно JSON-сообщение страницы,
// каждое сообщение для страницы печатается одной строкой в stdout.
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;

namespace Tonnel.Core;

public static class Program
{
    private const string Instance = "Tunnel.App";

    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--service":
                ServiceBase.Run(new TunWindowsService());
                return 0;
            case "--install-service":
                return TunServiceSetup.Install();
            case "--uninstall-service":
                return TunServiceSetup.Uninstall();
        }

        Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        // Tunnel уже работает (ссылка tunnel:// открыта при нём): первый аргумент — ему. Если он как раз
        // закрывается (копия с правами администратора после elevate), ждём его и работаем вместо него.
        using var single = new Mutex(true, @"Local\" + Instance, out var first);
        if (!first)
        {
            if (HandOver(args.FirstOrDefault() ?? "")) return 0;
            try { if (!single.WaitOne(TimeSpan.FromSeconds(30))) return 1; } catch (AbandonedMutexException) { }
        }
        var state = Store.Load();
        Platform.RegisterProtocol();
        var outGate = new object();
        using var quit = new ManualResetEventSlim();
        // Ctrl+C закрывает консоль, как окно: ядра, системный прокси и состояние — через Shutdown
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            quit.Set();
        };
        var controller = new Controller(state, line =>
        {
            lock (outGate) Console.WriteLine(line);
        });
        controller.WindowCommand = a =>
        {
            if (a == "close") quit.Set();
        };
        controller.UpdateReady = file =>
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            quit.Set();
        };
        controller.ElevateRequested = () =>
        {
            if (Platform.StartElevated(string.Join(" ", args.Select(a => "\"" + a + "\"")))) quit.Set();
        };
        NetworkChange.NetworkAddressChanged += (_, _) => _ = controller.CheckHealth("сеть изменилась");

        if (args.Length > 0 && Platform.ImportFromArg(args[0]) is { } link) controller.Import(link);
        if (state.Settings.AutoConnect) _ = controller.Connect();
        new Thread(() => TakeHandOvers(controller, quit)) { IsBackground = true }.Start();

        new Thread(() =>
        {
            // без консоли (копию после elevate Wine запускает без неё) ввод кончается сразу
            try { while (Console.ReadLine() is { } line) controller.Handle(line); } catch (IOException) { }
            quit.Set();
        }) { IsBackground = true }.Start();
        quit.Wait();
        controller.Shutdown();
        return 0;
    }

    /// <summary>Отдаёт аргумент запуска работающему экземпляру; false — его нет или он закрывается.</summary>
    public static bool HandOver(string arg)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Instance, PipeDirection.InOut);
            pipe.Connect(3000);
            new BinaryWriter(pipe).Write(arg);
            return pipe.ReadByte() == 1;
        }
        catch (Exception ex) when (ex is IOException or System.TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Аргументы вторых запусков, пока не закрываемся, идут в Import, как свой при старте.</summary>
    public static void TakeHandOvers(Controller controller, ManualResetEventSlim quit)
    {
        while (!quit.IsSet)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(Instance, PipeDirection.InOut, 1);
                pipe.WaitForConnection();
                var arg = new BinaryReader(pipe).ReadString();
                if (quit.IsSet) return;
                pipe.WriteByte(1);
                if (Platform.ImportFromArg(arg) is { } link) controller.Import(link);
            }
            catch (IOException) { }
        }
    }
}
