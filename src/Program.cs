// Точка входа. Окно программы (WPF + WebView2) в исходники не входит: здесь его место
// занимает консоль — каждая строка stdin это одно JSON-сообщение страницы,
// каждое сообщение для страницы печатается одной строкой в stdout.
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;

namespace Tonnel.Core;

public static class Program
{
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
        var state = Store.Load();
        Platform.RegisterProtocol();
        var outGate = new object();
        using var quit = new ManualResetEventSlim();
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

        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) controller.Handle(line);
            quit.Set();
        }) { IsBackground = true }.Start();
        quit.Wait();
        controller.Shutdown();
        return 0;
    }
}
