/*
 * Runs a bridge program for each fiscal-device command and talks to it over standard streams. In
 * simulator mode, the bridge is this same executable started with --okc-simulator. Each public
 * command method picks a command name and a time limit, then hands off to CalistirAsync.
 * CalistirAsync writes one JSON line to the child, closes its input and reads one JSON line back
 * as OkcSonuc. Any failure after the child starts becomes bilinmiyor.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Ajan tarafı: köprü sürecini başlat, komutu BİR satır JSON olarak standart girişe yaz,
/// BİR satır JSON sonuç oku. Üretimde köprü `{dist}\okc\{marka}-kopru.exe`, simülatörde ajanın kendisi.
/// Ajan kendi başına «kesildi» dönmez: süreç zamanında ya da anlaşılır cevap vermezse `bilinmiyor` döner.
/// </summary>
public sealed class OkcKopru
{
    public const string SimulatorArg = "--okc-simulator";

    readonly OkcConfig _config;

    public OkcKopru(OkcConfig config) => _config = config;

    /// <summary>Günlüğe ve arayüze yazılan, HANGİ CİHAZ GÖRÜNTÜSÜ konuştuğunu söyleyen açıklama.</summary>
    public string Aciklama(string marka)
        => _config.Simulator ? "SİMÜLATÖR (mali değeri yok)" : Yol(marka);

    public string Yol(string marka)
    {
        // A non-empty KopruYolu wins for every brand, so marka is ignored here.
        if (_config.KopruYolu.Length > 0)
            return _config.KopruYolu;   // geliştirme: elle verilen köprü
        return Path.Combine(AppContext.BaseDirectory, "okc", $"{marka}-kopru.exe");
    }

    public Task<OkcSonuc> SatisAsync(OkcIsDto job, CancellationToken ct)
        => CalistirAsync(job.Marka, job.Kasa, new OkcKomut { Komut = "satis", Is = job }, Math.Clamp(_config.SatisBekleme, 30, 900), ct);

    public Task<OkcSonuc> SonucSorAsync(string marka, string? kasa, string referans, CancellationToken ct)
        => CalistirAsync(marka, kasa, new OkcKomut { Komut = "sonuc-sor", Referans = referans }, 120, ct);

    public Task<OkcSonuc> HazirlaAsync(string marka, string kasa, CancellationToken ct)
        => CalistirAsync(marka, kasa, new OkcKomut { Komut = "hazirla" }, 60, ct);

    public Task<OkcSonuc> RaporAsync(string marka, string kasa, string tur, CancellationToken ct)
        => CalistirAsync(marka, kasa, new OkcKomut { Komut = "rapor", Tur = tur }, 180, ct);

    public Task<OkcSonuc> KurulumAsync(string marka, string kasa, string komut, Dictionary<string, string> kurulum, CancellationToken ct)
        => CalistirAsync(marka, kasa, new OkcKomut { Komut = komut, Kurulum = kurulum }, 180, ct);

    public Task<OkcSonuc> GunlukAsync(string marka, string kasa, CancellationToken ct)
        => CalistirAsync(marka, kasa, new OkcKomut { Komut = "gunluk" }, 60, ct);

    /// <summary>Ajanın yanında hangi markaların köprüleri var.</summary>
    public IReadOnlyList<string> Markalar()
    {
        if (_config.Simulator) return Array.Empty<string>();   // tek sahte cihaz
        // A single empty brand is enough because Yol returns KopruYolu regardless of marka.
        if (_config.KopruYolu.Length > 0) return new[] { "" };  // geliştirme: tek cihaz
        var klasor = Path.Combine(AppContext.BaseDirectory, "okc");
        if (!Directory.Exists(klasor)) return Array.Empty<string>();
        return Directory.GetFiles(klasor, "*-kopru.exe")
            .Select(f => { var ad = Path.GetFileNameWithoutExtension(f); return ad[..^"-kopru".Length]; })
            .ToList();
    }

    async Task<OkcSonuc> CalistirAsync(string marka, string? kasa, OkcKomut komut, int saniye, CancellationToken ct)
    {
        // For a sale, failures before the child starts are reported as hata, since no receipt can
        // have been cut; other commands report bilinmiyor.
        var basSonuc = komut.Komut == "satis" ? "hata" : "bilinmiyor";

        var psi = _config.Simulator
            ? new ProcessStartInfo(Environment.ProcessPath ?? "RestoranAjan") { ArgumentList = { SimulatorArg } }
            : new ProcessStartInfo(Yol(marka));

        var anahtar = KasaAnahtari(kasa);
        // The cleaned register key is passed as --kasa only when something is left of it; in
        // simulator mode it follows --okc-simulator.
        if (anahtar is not null) { psi.ArgumentList.Add("--kasa"); psi.ArgumentList.Add(anahtar); }
        if (!_config.Simulator && !File.Exists(psi.FileName))
            return new OkcSonuc { Durum = basSonuc, Hata = $"Köprü programı bulunamadı: {psi.FileName}" };

        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.StandardOutputEncoding = System.Text.Encoding.UTF8;

        using var surec = new Process { StartInfo = psi };
        try { if (!surec.Start()) return new OkcSonuc { Durum = basSonuc, Hata = "Köprü başlatılamadı." }; }
        catch (Exception ex) { return new OkcSonuc { Durum = basSonuc, Hata = $"Köprü başlatılamadı: {ex.Message}" }; }
        // Hata akışı boşaltılır; dolarsa köprü yazarken takılır ve cevabı hiç gelmez.
        surec.BeginErrorReadLine();

        // A linked source, so both the caller's token and the per-command time limit end the wait.
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(TimeSpan.FromSeconds(saniye));
        try
        {
            await surec.StandardInput.WriteLineAsync(JsonSerializer.Serialize(komut));
            // Closing standard input marks the end of the command, so a bridge that reads to the
            // end of its input is not left waiting.
            surec.StandardInput.Close();

            var okuma = surec.StandardOutput.ReadLineAsync();
            var suresiz = await Task.WhenAny(okuma, Task.Delay(Timeout.Infinite, sure.Token));
            // A caller cancel and a timeout both reach the OperationCanceledException handler,
            // giving the same bilinmiyor result and a killed child.
            if (suresiz != okuma) { ct.ThrowIfCancellationRequested(); throw new OperationCanceledException(); }

            var satir = await okuma;
            // The answer is already in hand; a bridge still running 5 seconds later is killed, but
            // its line is still used.
            if (!surec.WaitForExit(5000)) Oldur(surec);

            var sonuc = string.IsNullOrWhiteSpace(satir) ? null : JsonSerializer.Deserialize<OkcSonuc>(satir);
            // Only the four known durum values pass through; an empty line, a null result or any
            // other status becomes bilinmiyor.
            return sonuc?.Durum is "kesildi" or "hata" or "yok" or "bilinmiyor" ? sonuc : OkcSonuc.Bilinmiyor("Köprüden anlaşılır cevap gelmedi.");
        }
        catch (OperationCanceledException)
        {
            Oldur(surec);
            return OkcSonuc.Bilinmiyor("Köprü zamanında cevap vermedi.");
        }
        catch (Exception ex)
        {
            // Covers write errors and malformed JSON alike; the child is killed and the message is
            // carried in Hata.
            Oldur(surec);
            return OkcSonuc.Bilinmiyor($"Köprü hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Kasa adından köprüye argüman olarak geçen anahtar: yalnız ASCII harf, rakam, '-' ve '_';
    /// en çok 40 karakter. Geriye bir şey kalmazsa null.
    /// </summary>
    public static string? KasaAnahtari(string? kasa)
    {
        // Example: "Kasa 1/Ön" keeps K, a, s, a, 1 and n, giving "Kasa1n"; null or all spaces
        // gives null.
        var temiz = new string((kasa ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(40).ToArray());
        return temiz.Length > 0 ? temiz : null;
    }

    /// <summary>
    /// Kill(false) ends only the bridge itself, not its children; errors, such as the process
    /// exiting between the check and the kill, are swallowed.
    /// </summary>
    static void Oldur(Process surec) { try { if (!surec.HasExited) surec.Kill(false); } catch { } }
}
