using System.IO;

namespace Tonnel.Core;

/// <summary>Журнал программы: app.log в AppPaths.Data, по строке с временем на запись.</summary>
public static class AppLog
{
    private static readonly string LogFile = Path.Combine(AppPaths.Data, "app.log");

    public static void Write(string line)
    {
        var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine;
        // Именованный мьютекс: в журнал пишут и программа, и процесс службы.
        using var mutex = new Mutex(false, "Tunnel.AppLog");
        try
        {
            try { mutex.WaitOne(2000); } catch (AbandonedMutexException) { }
            Directory.CreateDirectory(AppPaths.Data);
            File.AppendAllText(LogFile, text);
        }
        catch { }
        finally
        {
            try { mutex.ReleaseMutex(); } catch { }
        }
    }

    public static void Error(string what, Exception ex) => Write($"ошибка: {what}: {ex}");
}
