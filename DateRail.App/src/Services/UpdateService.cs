using System.Reflection;
using System.Security.Cryptography;
using DateRail.Core.Updates;

namespace DateRail.App.Services;

/// <summary>Programm-Updates: Manifest lesen, Datei laden und prüfen. Das Einspielen übernimmt die Plattform.</summary>
public static class UpdateService
{
    static readonly HttpClient Http = CreateHttp();

    static Version Current => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Die Programmversion, z. B. „1.0.0“.</summary>
    public static string DisplayVersion => Current.ToString(3);

    static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"DateRail/{DisplayVersion} ({Platform.Current.Name})");
        return c;
    }

    /// <summary>Das Angebot einer neueren Version oder null. Eine stille Prüfung schluckt jeden Fehler, eine manuelle lässt ihn durch.</summary>
    public static async Task<UpdateOffer?> CheckAsync(bool manual)
    {
        try
        {
            var url = CompanyBranding.UpdateUrl
                      ?? (Environment.GetEnvironmentVariable("DATERAIL_UPDATES") is { Length: > 0 } b
                          ? b.TrimEnd('/') + "/download/latest.json"
                          : "https://updates.example/download/latest.json");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var json = await Http.GetStringAsync(url, cts.Token);
            return UpdateManifest.Read(json, Platform.Current.UpdateEntry, Platform.Current.UpdateFileKey, Current);
        }
        catch when (!manual) { return null; }
    }

    /// <summary>Lädt die Datei in den Cache-Ordner, prüft Größe und SHA-256 und gibt ihren Pfad zurück.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double>? progress = null)
    {
        Directory.CreateDirectory(Platform.Current.CacheDirectory);
        var file = Path.Combine(Platform.Current.CacheDirectory, $"{AppInfo.Low}-{offer.Version}.{Platform.Current.UpdateFileKey}");
        var tmp = file + ".tmp";
        using var resp = await Http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long done = 0;
        await using (var src = await resp.Content.ReadAsStreamAsync())
        await using (var dst = File.Create(tmp))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                sha.AppendData(buf, 0, n);
                done += n;
                if (offer.Size > 0) progress?.Report(Math.Min(1, (double)done / offer.Size));
            }
        }
        // Reports are posted to the caller's thread; yielding once lets them run before the caller writes its next text.
        await Task.Yield();
        if (done != offer.Size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmp); } catch { }
            throw new InvalidDataException("Die geladene Datei ist unvollständig oder beschädigt.");
        }
        File.Move(tmp, file, true);
        return file;
    }
}
