/*
 * Tests checking for and installing updates against a manifest served by HttpStub; the controller
 * finds the manifest through the TUNNEL_UPDATE_URL environment variable. Each test gets its own
 * stub: /update.json returns the current _manifest text, and any other path returns the
 * 300,000-byte _setup payload. An empty unins000.exe next to the test binaries makes the copy
 * count as installed, and Dispose deletes that file and stops the stub.
 */
using System.Security.Cryptography;
using System.Text;
using Tonnel.Core;

namespace Tunnel.Tests;

public class UpdateTests : IDisposable
{
    private readonly HttpStub _http = new();
    /// <summary>
    /// The byte values cycle through 0 to 255, so the payload has a fixed, repeatable SHA-256.
    /// </summary>
    private readonly byte[] _setup = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
    private readonly string _uninstaller = Path.Combine(AppContext.BaseDirectory, "unins000.exe");
    private string _manifest = "";

    public UpdateTests()
    {
        _http.Reply = path => path == "/update.json"
            ? (200, "", Encoding.UTF8.GetBytes(_manifest))
            : (200, "", _setup);
        Environment.SetEnvironmentVariable("TUNNEL_UPDATE_URL", _http.Url("/update.json"));
    }

    /// <summary>
    /// size always equals the payload length; sha256 is added only when one is given.
    /// </summary>
    private void Manifest(string version, string? sha256 = null)
        => _manifest = $$"""{"version":"{{version}}","notes":"Новое","url":"{{_http.Url("/TunnelSetup.exe")}}","size":{{_setup.Length}}""" +
                       (sha256 == null ? "}" : $$""","sha256":"{{sha256}}"}""");

    [Fact]
    public void CheckUpdateTellsANewerVersionOrTheLatest()
    {
        using var app = new App();
        Manifest("1.0.0");
        app.Send(new { type = "checkUpdate" });
        app.Toast("Установлена последняя версия 1.0.0.");

        // версия из двух частей — та же 1.2.0
        Manifest("1.2");
        var mark = app.Mark();
        app.Send(new { type = "checkUpdate" });
        app.Toast("Доступна версия 1.2.0.", mark);
        // Starting at Mark() - 1 includes the newest state, then waits until checking is false and
        // reads the offered update.
        var upd = app.WaitFor("state", s => !s.GetProperty("app").GetProperty("checking").GetBoolean(), app.Mark() - 1)
            .GetProperty("app").GetProperty("update");
        Assert.Equal(("1.2.0", "Новое"), (upd.GetProperty("version").GetString(), upd.GetProperty("notes").GetString()));

        // A manifest with no version gives an error toast.
        _manifest = "{\"notes\":1}";
        mark = app.Mark();
        app.Send(new { type = "checkUpdate" });
        Assert.Equal("error", app.Toast("Не удалось проверить обновления", mark).GetProperty("kind").GetString());
    }

    [Fact]
    public void InstallUpdateDownloadsChecksAndHandsOverTheFile()
    {
        using var app = new App();
        string? ready = null;
        // UpdateReady receives the path of the checked download, so the test gets the file instead
        // of it being run.
        app.C.UpdateReady = f => ready = f;
        Manifest("2.0.0", Convert.ToHexString(SHA256.HashData(_setup)));
        app.Send(new { type = "checkUpdate" });
        app.Toast("Доступна версия 2.0.0.");

        // не установленная копия: только на сайт
        var mark = app.Mark();
        app.Send(new { type = "installUpdate" });
        app.Toast("Эта копия не установлена", mark);
        // Only the manifest was requested, so nothing was downloaded for a copy that is not
        // installed.
        Assert.Single(_http.Requests);

        File.WriteAllBytes(_uninstaller, []);
        app.Send(new { type = "installUpdate" });
        // Progress p reaches 1 once the download completes.
        app.WaitFor("updProgress", p => p.GetProperty("p").GetDouble() >= 1, mark);
        app.Toast("Устанавливаю обновление", mark);
        var until = DateTime.UtcNow.AddSeconds(10);
        while (ready == null && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.Equal(_setup, File.ReadAllBytes(ready!));
    }

    [Fact]
    public void AWrongChecksumStopsTheUpdate()
    {
        using var app = new App();
        Manifest("2.0.0", new string('0', 64));
        app.Send(new { type = "checkUpdate" });
        app.Toast("Доступна версия 2.0.0.");
        File.WriteAllBytes(_uninstaller, []);
        app.Send(new { type = "installUpdate" });
        // A checksum that differs from the payload's gives an error toast naming SHA-256, and no
        // file is left in the TunnelUpdate temp folder.
        Assert.Equal("error", app.Toast("SHA-256").GetProperty("kind").GetString());
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "TunnelUpdate")));
    }

    public void Dispose()
    {
        File.Delete(_uninstaller);
        _http.Dispose();
    }
}
