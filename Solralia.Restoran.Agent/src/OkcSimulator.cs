/*
 * Answers one bridge command the same way a real bridge does: it reads a JSON line from standard
 * input, replies with one JSON line on standard output and exits. Issued sales are stored in
 * okc-simulator.json in the agent directory, keyed by referans. This lets a later sonuc-sor run,
 * in a new process, return the same receipt.
 */
using System.Text.Json;
using static System.Console;

namespace Solralia.Restoran.Agent;

/// <summary>
/// `RestoranAjan --okc-simulator` — kasaya cihaz bağlanmadan sahte fiş keserek ŞUNU KANITLAR:
/// kesme + «fiş no» + «z no» + referansla aynı fişi geri vermek. Mali değeri yoktur, yasal ÖKC değildir
/// — günlükte ve kasiyer ekranında hep yazar.
/// </summary>
public static class OkcSimulator
{
    public static int Run()
    {
        var dosya = Path.Combine(AgentConfig.Directory(), "okc-simulator.json");
        var girdi = Console.In.ReadLine();
        // Empty input leaves komut null, which falls through to Tanınmayan komut.
        var komut = string.IsNullOrWhiteSpace(girdi) ? null : JsonSerializer.Deserialize<OkcKomut>(girdi);
        var fisler = Oku(dosya);

        OkcSonuc sonuc;
        if (komut?.Komut == "satis" && komut.Is is { } @is)
        {
            // Example: 2 × 1500 plus 1 × 500 kuruş is 3500, which must equal TutarKurus, or the
            // sale is refused with hata.
            var kalemToplam = @is.Kalemler.Sum(k => k.BirimKurus * k.Adet);
            if (kalemToplam != @is.TutarKurus)
                sonuc = new OkcSonuc { Durum = "hata", Hata = $"Kalem toplamı ({kalemToplam}) tutarla ({@is.TutarKurus}) uyuşmuyor." };
            else
            {
                // Numbers follow the stored count: with three receipts saved, the next is
                // SIM-0004; a repeated referans replaces its entry without raising the count.
                sonuc = new OkcSonuc { Durum = "kesildi", FisNo = $"SIM-{fisler.Count + 1:D4}", ZNo = "SIM-Z" };
                fisler[@is.Referans] = sonuc;   // sonuc-sor aynı referansla bu sonucu geri verir
                Directory.CreateDirectory(AgentConfig.Directory());
                File.WriteAllText(dosya, JsonSerializer.Serialize(fisler));
            }
        }
        else if (komut?.Komut == "sonuc-sor" && komut.Referans is { } referans)
            sonuc = fisler.TryGetValue(referans, out var kayit) ? kayit : new OkcSonuc { Durum = "yok" };
        else if (komut?.Komut == "rapor" && komut.Tur is "x" or "z")
            sonuc = new OkcSonuc
            {
                Durum = "kesildi",
                Metin = $"SİMÜLATÖR {komut.Tur.ToUpperInvariant()} RAPORU — mali değeri yok\nSATIŞ ADEDİ {fisler.Count}",
            };
        else if (komut?.Komut is "kur" or "esle" or "durum")
            sonuc = new OkcSonuc { Durum = "kesildi", Metin = $"SİMÜLATÖR: {komut.Komut} tamam" };
        else if (komut?.Komut == "hazirla")
        {
            sonuc = new OkcSonuc { Durum = "yok" };
        }
        else
            sonuc = OkcSonuc.Bilinmiyor("Tanınmayan komut.");

        Out.WriteLine(JsonSerializer.Serialize(sonuc));
        // The exit code is 0 for every outcome; the result is carried only in durum.
        return 0;
    }

    static Dictionary<string, OkcSonuc> Oku(string yol)
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty store, so numbering restarts
            // at SIM-0001 and the next sale rewrites the file.
            return File.Exists(yol)
                ? (JsonSerializer.Deserialize<Dictionary<string, OkcSonuc>>(File.ReadAllText(yol)) ?? new())
                : new();
        }
        catch { return new(); }
    }
}
