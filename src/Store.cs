/*
 * Decides where the app keeps its files and loads and saves AppState as indented JSON. The data
 * folder is the TUNNEL_DATA environment variable when it is set and non-empty, otherwise Tonnel
 * under roaming AppData; state.json sits there, with config.json in its work subfolder. Load never
 * throws, and Save replaces the file in one step while holding a lock.
 */
using System.IO;
using System.Text.Json;

namespace Tonnel.Core;

public static class AppPaths
{
    /// <summary>
    /// Read once when AppPaths is first used, so changing TUNNEL_DATA later in the process has no
    /// effect.
    /// </summary>
    public static readonly string Data =
        Environment.GetEnvironmentVariable("TUNNEL_DATA") is { Length: > 0 } env
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tonnel");
    public static readonly string Work = Path.Combine(Data, "work");
    public static readonly string Config = Path.Combine(Work, "config.json");
    public static readonly string StateFile = Path.Combine(Data, "state.json");
    /// <summary>
    /// Always placed under local AppData, so TUNNEL_DATA does not move it.
    /// </summary>
    public static readonly string WebData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tonnel", "WebView2");

    public static IEnumerable<string> CoreDirs()
    {
        // рядом с приложением и в пользовательском data
        yield return Path.Combine(AppContext.BaseDirectory, "core");
        // The folder next to the app is yielded first, so a caller that stops at the first match
        // prefers it over the data folder.
        yield return Path.Combine(Data, "core");
    }
}

public static class Store
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    private static readonly object Gate = new();

    public static AppState Load()
    {
        try
        {
            if (File.Exists(AppPaths.StateFile))
                return JsonSerializer.Deserialize<AppState>(File.ReadAllText(AppPaths.StateFile), Opts)
                       ?? new AppState();
        }
        catch
        {
            // битый state.json: сохраняем копию (.bad), чтобы подписки не пропали бесследно
            try { File.Copy(AppPaths.StateFile, AppPaths.StateFile + ".bad", overwrite: true); }
            catch { }
        }
        // A missing file, a JSON null, or an unreadable file all end in a fresh default state.
        return new AppState();
    }

    public static void Save(AppState state)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AppPaths.Data);
            // The whole text goes to a .tmp file that is then moved over state.json, so a failure
            // mid-write leaves the old file intact. The lock stops concurrent saves in this
            // process from sharing the temp file.
            var tmp = AppPaths.StateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Opts));
            File.Move(tmp, AppPaths.StateFile, overwrite: true);
        }
    }
}
