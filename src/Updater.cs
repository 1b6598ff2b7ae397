/*
 * Checks a JSON manifest on the site for a newer version and downloads the installer it names into
 * a fixed folder under the temp directory. Check reads the manifest, normalises its version to
 * four parts and returns an UpdateInfo only when that version is newer than this assembly's.
 * Download takes that UpdateInfo, streams the file while hashing it and reporting progress, and
 * deletes the file if its length or SHA-256 disagree. Cleanup removes the whole folder, including
 * files from earlier downloads. The shared HttpClient's ten-minute timeout covers whole downloads,
 * and Check narrows its own request to 20 seconds with a token.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tonnel.Core;

/// <summary>Обновление программы: манифест на сайте, загрузка установщика с проверкой размера и SHA-256.</summary>
public static class Updater
{
    private const string ManifestUrl = "https://vpn.example/update.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "TunnelUpdate");

    public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Копию поставил установщик: рядом лежит его деинсталлятор.</summary>
    public static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>Новая версия из манифеста или null, если установлена последняя.</summary>
    public static async Task<UpdateInfo?> Check()
    {
        // An empty variable counts as unset, so the built-in address is used.
        var url = Environment.GetEnvironmentVariable("TUNNEL_UPDATE_URL") is { Length: > 0 } env ? env : ManifestUrl;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Network errors and the 20-second timeout propagate from here unchanged; only parsing
        // failures below become InvalidDataException.
        var text = await Http.GetStringAsync(url, cts.Token);
        UpdateInfo u;
        try
        {
            var j = JsonNode.Parse(text)!;
            // A missing or malformed version or size makes Version.Parse or the casts throw one of
            // the caught types; notes defaults to empty, and sha256 and date may be null.
            u = new UpdateInfo(Version.Parse((string)j["version"]!), (string?)j["notes"] ?? "", (string)j["url"]!,
                (long)j["size"]!, (string?)j["sha256"], (string?)j["date"]);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException or NullReferenceException)
        {
            throw new InvalidDataException("файл версии на сайте повреждён.");
        }
        u = u with { Version = Full(u.Version) };
        return u.Version > Full(Current) ? u : null;
    }

    // 1.2 и 1.2.0.0 — одна версия
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Скачивает установщик в свою папку во временной; неверный размер или SHA-256 — файл удаляется, исключение.</summary>
    public static async Task<string> Download(UpdateInfo u, Action<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Dir);
        // The name comes from the URL path, e.g. ".../TunnelSetup.exe"; a path ending in "/" gives
        // an empty name and the default one, and File.Create overwrites an existing file of that
        // name.
        var name = Path.GetFileName(new Uri(u.Url).LocalPath);
        var file = Path.Combine(Dir, name.Length > 0 ? name : "TunnelSetup.exe");
        // ResponseHeadersRead streams the body instead of buffering it whole, so progress can be
        // reported as bytes arrive.
        using var resp = await Http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long done = 0;
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(file))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                done += n;
                // Progress is reported only when the size is known and positive, and is clamped to
                // 1 if more bytes arrive than announced.
                if (u.Size > 0) progress(Math.Min(1, (double)done / u.Size));
            }
        }
        var hash = Convert.ToHexString(sha.GetHashAndReset());
        // Size is checked first, so a manifest saying 1000 bytes with 1200 received reports the
        // size; the hash is compared only when the manifest gives one, case-insensitively.
        var why = done != u.Size ? $"размер {done} байт вместо {u.Size}."
            : u.Sha256 != null && !hash.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase) ? "контрольная сумма SHA-256 не совпала."
            : null;
        if (why != null)
        {
            File.Delete(file);
            throw new InvalidDataException("файл повреждён: " + why);
        }
        return file;
    }

    /// <summary>Удаляет то, что осталось от прошлых обновлений.</summary>
    public static void Cleanup()
    {
        // Failures such as a file still in use are swallowed, and the leftovers stay until a later
        // call.
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { }
    }
}
