/*
 * Runs one sale against a cash register through IYazarKasa and keeps a journal record per
 * reference in Gunluk so that a retried or queried reference can be resolved without cutting a
 * second receipt. SatisYap checks any earlier attempt, validates the job and payment plan, and
 * checks the device before anything is printed. It then advances the record's stage (Baslatiliyor,
 * Satista, Bitiriliyor, Bitti) and writes it after each step. SonucSor and retries use the stage
 * to decide whether to cancel a half-open receipt or wait for the payment outcome. Kapat writes
 * only results flagged as final.
 */
namespace Solralia.Restoran.OkcKopru.Inpos;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Satış akışı: fişi yazar kasada açar, kalemleri ve ödemeleri gönderir, sonucu doğrulayıp günlüğe yazar.
/// Ödeme alınamazsa açık satış yazar kasada iptal edilir.
/// </summary>
public sealed class Satis
{
    /// <summary>Sonuç sorgusu için toplam süre.</summary>
    public static readonly TimeSpan SorguSuresi = TimeSpan.FromSeconds(25);

    /// <summary>Satış sonrası ödeme ekranı gelmezse satışı kendimiz iptal etmek için geçen süre (yedek).</summary>
    private static readonly TimeSpan OdemeGecikmesi = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan Aralik = TimeSpan.FromSeconds(1);

    private readonly IYazarKasa _kasa;
    private readonly Gunluk _gunluk;
    private readonly Ayarlar _ayar;
    private readonly Saat _saat;

    public Satis(IYazarKasa kasa, Gunluk gunluk, Ayarlar ayar, Saat? saat = null)
    {
        _kasa = kasa;
        _gunluk = gunluk;
        _ayar = ayar;
        _saat = saat ?? new Saat();
    }

    public Sonuc SatisYap(Is job)
    {
        // One deadline covers the whole sale, including resolving an earlier attempt; every later
        // wait and connect timeout is cut to what remains of it.
        var bitis = _saat.Simdi + _ayar.SatisSuresi;
        var referans = job.Referans ?? "";
        if (referans.Length == 0)
            return Sonuc.HataOldu("Satışın referansı yok.");

        // Aynı referansın önceki denemesi — daha yeni denemenin sonucunu yoklamak yetiyor.
        var onceki = _gunluk.Bul(referans);
        // A reference already recorded as cut returns its stored result, so resubmitting the same
        // job never prints a second receipt.
        if (onceki != null && onceki.Asama == Kayit.Bitti && onceki.Sonuc?.Durum == "kesildi") return onceki.Sonuc;
        if (onceki != null && onceki.Asama != Kayit.Bitti)
        {
            // An unfinished earlier attempt is resolved first. If it ends in an error, the sale
            // goes on and reuses that record at the record-creation step below.
            var eski = Kapat(onceki, Baglanip(() => SonucuBul(onceki, bitis)));
            if (eski.Durum is "kesildi" or "bilinmiyor") return eski; // önceki deneme belirsizse aynı referansı yeniden kesmeyelim
        }

        var hata = Dogrula(job);
        if (hata != null) return Sonuc.HataOldu(hata);

        // Dogrula has already rejected a plan error, so Plan is not null here.
        var odemeler = OdemePlani(job).Plan;

        var kalemler = job.Kalemler;
        IReadOnlyDictionary<int, byte> kisimlar;
        try
        {
            _kasa.Baglan(Kalan(_ayar.BaglantiSuresi, bitis));
            var hazir = Hazir(_kasa.Durum());
            if (hazir != null) return Sonuc.HataOldu(hazir);
            if (!_kasa.KagitVar()) return Sonuc.HataOldu("Yazar kasada kâğıt yok.");

            kisimlar = KisimHaritasi();
            // Example: items with KDV 10 and 20 against a map holding only 10 gives eksik = [20],
            // and the message names %20.
            var eksik = kalemler.Select(k => k.Kdv).Distinct().Where(k => !kisimlar.ContainsKey(k)).ToList();
            if (eksik.Count > 0)
            {
                var tanimli = kisimlar.Count == 0 ? "hiç" : string.Join(", ", kisimlar.Select(k => $"%{k.Key} → kısım {k.Value}"));
                return Sonuc.HataOldu($"Yazar kasada KDV %{string.Join(", %", eksik)} için kısım yok (tanımlı: {tanimli}).");
            }

            var limit = _kasa.SatisLimiti();
            // A limit of 0 skips the check. With limit 500000 and TutarKurus 600000, the message
            // shows 5000.00 TL.
            if (limit > 0 && (ulong)job.TutarKurus > limit)
                return Sonuc.HataOldu($"Tutar yazar kasanın fiş limitini ({limit / 100m:0.00} TL) aşıyor; fatura kesilmeli.");
        }
        catch (KasaHatasi e) { return Sonuc.HataOldu(e.Message); } // hiçbir şey yazılmadı — güvenle hatalı

        // The record is reset and written before SatisBaslat. After a crash it is left in
        // Baslatiliyor, which SonucuBul treats as a half-open sale to cancel rather than wait on.
        var kayit = onceki ?? new Kayit { Referans = referans };
        kayit.Asama = Kayit.Baslatiliyor;
        kayit.TutarKurus = job.TutarKurus;
        kayit.Z = null;
        kayit.Fis = null;
        kayit.Sonuc = null;
        _gunluk.Yaz(kayit);

        try
        {
            // Lock failures are ignored, and the finally block unlocks on every exit path after
            // this point.
            if (_ayar.Kilitle) Dene(() => _kasa.TusKilidi(true));
            try
            {
                (uint z, uint fis) = _kasa.SatisBaslat();
                // Z and receipt numbers are stored as soon as the receipt opens, because
                // FisiDogrula and YarimSatisiKapat need them later to look the receipt up on the
                // device.
                kayit.Z = z;
                kayit.Fis = fis;
                kayit.Asama = Kayit.Satista;
                _gunluk.Yaz(kayit);

                ulong toplam = 0;
                // KalemEkle returns the device's running total, so only the value from the last
                // item is compared. Example: 2×1250 plus 1×500 must come back as 3000.
                foreach (var kalem in kalemler)
                    toplam = _kasa.KalemEkle(kalem.Ad ?? "", kalem.BirimKurus, kalem.Adet, kisimlar[kalem.Kdv]);
                if ((long)toplam != job.TutarKurus)
                    throw new KasaHatasi($"Yazar kasa toplamı {toplam / 100m:0.00} TL, satış {job.TutarKurus / 100m:0.00} TL; satış iptal edildi.", false);
                // Bitiriliyor is written before any payment command. From then on a retry waits
                // for the outcome instead of cancelling, since payment may already be in progress.
                kayit.Asama = Kayit.Bitiriliyor;
                _gunluk.Yaz(kayit);
            }
            catch (KasaHatasi e)
            {
                // Any device error while opening or filling the receipt, including the total
                // mismatch, cancels the open receipt through YarimSatisiKapat.
                return Kapat(kayit, YarimSatisiKapat(kayit, e.Message));
            }

            try
            {
                // Yemek kartında ödeme biten fiş için, karttan öncekiler de birer komut — fiş hâlâ açık.
                foreach (var (tip, tutar) in odemeler.Onceden) _kasa.OdemeEkle(tip, (ulong)tutar);
                _kasa.SatisBitir(odemeler.Son, odemeler.Firma, (ulong)odemeler.SonKurus);
            }
            catch (KasaHatasi)
            {
                // Sonuç aşağıda yazar kasanın durumundan bulunur.
            }
            // Errors from the payment commands are not final. Bekle polls the device to learn
            // whether the receipt closed, payment failed or nothing is known.
            return Kapat(kayit, Bekle(kayit, bitis));
        }
        finally
        {
            if (_ayar.Kilitle) Dene(() => _kasa.TusKilidi(false));
        }
    }

    /// <summary>
    /// Sonucu zaten biliyorsak onu döner; bilmiyorsak yazar kasaya bağlanıp sonucu bulmaya çalışır.
    /// Hatalı sonuç "yok" olarak döner.
    /// </summary>
    public Sonuc SonucSor(string referans)
    {
        // A record with no final result is worked out live from its stored stage.
        var kayit = _gunluk.Bul(referans);
        if (kayit == null) return Sonuc.Yok(null);
        // Error results are reported as "no receipt" and carry the error text.
        if (kayit.Asama == Kayit.Bitti && kayit.Sonuc != null) return kayit.Sonuc.Durum == "hata" ? Sonuc.Yok(kayit.Sonuc.Hata) : kayit.Sonuc;

        var bitis = _saat.Simdi + SorguSuresi;
        var sonuc = Kapat(kayit, Baglanip(() => SonucuBul(kayit, bitis)));
        return sonuc.Durum == "hata" ? Sonuc.Yok(sonuc.Hata) : sonuc;
    }

    /// <summary>
    /// Satış bitirme aşamasına gelmemişse yarım kalan satışı kapatır; gelmişse satışın sonucunu bekler.
    /// </summary>
    private Sonuc SonucuBul(Kayit kayit, DateTime bitis)
    {
        // Any stage other than Bitiriliyor means the payment commands were never sent, so an open
        // receipt is cancelled.
        if (kayit.Asama != Kayit.Bitiriliyor) return YarimSatisiKapat(kayit, "Satış yazar kasada yarım kalmıştı");
        return Bekle(kayit, bitis);
    }

    private Sonuc Baglanip(Func<Sonuc> islem)
    {
        // The connect timeout is BaglantiSuresi capped by a fresh SorguSuresi window. If
        // connecting fails, islem does not run and the result is unknown.
        try { _kasa.Baglan(Kalan(_ayar.BaglantiSuresi, _saat.Simdi + SorguSuresi)); }
        catch (KasaHatasi e) { return Sonuc.Bilinmiyor(e.Message); }
        return islem();
    }

    private Sonuc YarimSatisiKapat(Kayit kayit, string neden)
    {
        try
        {
            // DurumYeniden reconnects once on a connection error. A second failure goes to the
            // catch below and gives an unknown result.
            var durum = DurumYeniden();
            switch (durum.Ekran)
            {
                case Ekran.Satis or Ekran.KartIptal: // fiş hâlâ açık — iptal edilir
                    _kasa.SatisIptal();
                    durum = _kasa.Durum();
                    // Cancelling counts as done only when the device is back at the main menu. Any
                    // other screen leaves the outcome unknown.
                    return durum.Ekran is Ekran.AnaMenu
                        ? Sonuc.HataOldu($"{neden}; satış yazar kasada iptal edildi.")
                        : Sonuc.Bilinmiyor($"{neden}; açık satış iptal edilemedi (yazar kasa: {durum.Ham}). Cihazda kontrol edin.");
                case Ekran.AnaMenu or Ekran.KasiyerGirisi:
                    // Fiş kapanmış olabilir — yazar kasadaki fişle karşılaştırılır.
                    if (kayit != null && kayit.Z is { } z && kayit.Fis is { } fis && Tamam(_kasa.FisBilgisi(z, fis), kayit))
                        return Sonuc.Kesildi(fis, z);
                    return Sonuc.HataOldu($"{neden}.");
                default:
                    return Sonuc.Bilinmiyor($"{neden}; yazar kasa beklenmeyen durumda ({durum.Ham}). Cihazda kontrol edin.");
            }
        }
        catch (KasaHatasi e) { return Sonuc.Bilinmiyor($"{neden}; yazar kasadaki açık satış kontrol edilemedi: {e.Message}"); }
    }

    /// <summary>
    /// Polls the status once per second until the deadline. Each loop sleeps first, so the device
    /// gets time to react to the payment command.
    /// </summary>
    private Sonuc Bekle(Kayit kayit, DateTime bitis)
    {
        var ilk = _saat.Simdi;
        var ekranGordu = false;
        var son = "durum alınamadı";
        while (_saat.Simdi < bitis)
        {
            _saat.Uyu(Aralik);
            Durum durum;
            try { durum = _kasa.Durum(); }
            catch (KasaHatasi e)
            {
                son = e.Message;
                // On a connection error it tries to reconnect for up to 5 seconds, never past the
                // deadline, and polling continues.
                if (e.Baglanti) Dene(() => _kasa.Baglan(Kalan(TimeSpan.FromSeconds(5), bitis)));
                continue;
            }

            son = durum.Ham;
            switch (durum.Ekran)
            {
                case Ekran.AnaMenu or Ekran.KasiyerGirisi: // bitti ya da ödeme komutuyla birlikte kapandı
                    return FisiDogrula(kayit, bitis);
                case Ekran.KartIptal: // ödeme alınamadı
                    return OdemeAlinamadi();
                case Ekran.Satis when durum.Adim == Adim.IslemBekliyor: // ödeme başlamıştı
                case Ekran.Odeme:
                    ekranGordu = true;
                    break;
                case Ekran.Satis:
                    // A sale screen waiting for input means payment was abandoned, but only once a
                    // payment screen was seen or 8 seconds have passed. Example: at 3 s with no
                    // payment screen seen it keeps waiting, and at 8 s it cancels.
                    if (durum.Adim == Adim.GirdiBekliyor && (ekranGordu || _saat.Simdi - ilk >= OdemeGecikmesi))
                        return OdemeAlinamadi();
                    break;
            }
        }
        // When the deadline passes with no decisive screen, the last status text or error is
        // reported.
        return Sonuc.Bilinmiyor($"Yazar kasadan satış sonucu gelmedi (son durum: {son}). Fiş {kayit.Fis} için cihaza bakın.");
    }

    /// <summary>
    /// After a failed payment the open receipt is cancelled, and the sale counts as failed only
    /// when the device confirms the main menu.
    /// </summary>
    private Sonuc OdemeAlinamadi()
    {
        try
        {
            _kasa.SatisIptal();
            var durum = _kasa.Durum();
            return durum.Ekran is Ekran.AnaMenu
                ? Sonuc.HataOldu("Ödeme alınamadı; satış yazar kasada iptal edildi.")
                : Sonuc.Bilinmiyor($"Ödeme alınamadı, satış iptal edilemedi (yazar kasa: {durum.Ham}). Cihazda kontrol edin.");
        }
        catch (KasaHatasi e) { return Sonuc.Bilinmiyor($"Ödeme alınamadı, satış iptal edilemedi: {e.Message}"); }
    }

    private Sonuc FisiDogrula(Kayit kayit, DateTime bitis)
    {
        if (kayit == null || kayit.Z is not { } z || kayit.Fis is not { } fis)
            return Sonuc.Bilinmiyor("Satışın fiş numarası bilinmiyor; yazar kasada kontrol edin.");

        // Tries up to five times, one second apart, stopping at the deadline. A null receipt
        // lookup or a connection error leads to another try.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                if (_kasa.FisBilgisi(z, fis) is { } fisBilgisi)
                    return Tamam(fisBilgisi, kayit) ? Sonuc.Kesildi(fis, z)
                        : Sonuc.Bilinmiyor($"Fiş {fis} (Z {z}) yazar kasada farklı: toplam {fisBilgisi.Toplam / 100m:0.00} TL, kalan {fisBilgisi.KalanOdeme / 100m:0.00} TL. Cihazda kontrol edin.");
            }
            catch (KasaHatasi e) when (e.Baglanti) { Dene(() => _kasa.Baglan(Kalan(TimeSpan.FromSeconds(5), bitis))); }

            if (_saat.Simdi >= bitis) break;
            _saat.Uyu(Aralik);
        }
        return Sonuc.Bilinmiyor($"Satış bitti ama fiş {fis} (Z {z}) yazar kasada doğrulanamadı. Cihazda kontrol edin.");
    }

    private static bool Tamam(FisToplami? fis, Kayit kayit)
        => fis is { } f && (long)f.Toplam == kayit.TutarKurus && f.KalanOdeme == 0;

    private Durum DurumYeniden()
    {
        try { return _kasa.Durum(); }
        catch (KasaHatasi e) when (e.Baglanti) { _kasa.Baglan(TimeSpan.FromSeconds(5)); return _kasa.Durum(); }
    }

    private Sonuc Kapat(Kayit kayit, Sonuc sonuc)
    {
        // Unknown results are not written, so the record stays open and a later query or retry can
        // resolve it.
        if (sonuc.Kesin)
        {
            kayit.Asama = Kayit.Bitti;
            kayit.Sonuc = sonuc;
            _gunluk.Yaz(kayit);
        }
        return sonuc;
    }

    private IReadOnlyDictionary<int, byte> KisimHaritasi()
    {
        var harita = new Dictionary<int, byte>();
        // The device's map comes first and settings override it. Settings keys must parse as
        // integers and values must be 1 to 8. Example: device {10→2} with settings {"10":3,"20":9}
        // gives {10→3}.
        foreach (var kv in _kasa.Kisimlar()) harita[kv.Key] = kv.Value;
        foreach (var kv in _ayar.Kisimlar ?? new())
            if (int.TryParse(kv.Key, out var oran) && kv.Value is >= 1 and <= 8) harita[oran] = (byte)kv.Value;
        return harita;
    }

    private static string? Hazir(Durum durum) => durum.Ekran switch
    {
        Ekran.AnaMenu => null,
        Ekran.KasiyerGirisi => "Yazar kasada kasiyer girişi yapılmamış.",
        Ekran.Satis or Ekran.KartIptal => "Yazar kasada açık bir satış var; cihazda tamamlayın ya da iptal edin.",
        Ekran.ZGerekli => "Yazar kasa Z raporu istiyor.",
        _ => $"Yazar kasa satışa hazır değil ({durum.Ham}).",
    };

    /// <summary>
    /// Ödeme planı: tek ödemede tek parça; karmada kart ya da yemek kartı en fazla bir parça olabilir ve
    /// fişi o bitirir, gerisi ondan önce ödeme komutu olarak eklenir.
    /// </summary>
    public static (Plan Plan, string Hata) OdemePlani(Is job)
    {
        // A non-mixed payment becomes a single part for the full amount, and its name comes from
        // the first listed payment.
        var odemeler = job.OdemeTipi == "KARMA"
            ? job.Odemeler ?? new List<Odeme>()
            : new List<Odeme> { new() { Tip = job.OdemeTipi, TutarKurus = job.TutarKurus, Ad = job.Odemeler?.FirstOrDefault()?.Ad } };
        if (odemeler.Count == 0 || odemeler.Sum(p => p.TutarKurus) != job.TutarKurus || odemeler.Any(p => p.TutarKurus <= 0))
            return (null, "Ödeme parçaları satış tutarını tutmuyor.");

        var cozuldu = new List<(OdemeTipi Tip, Odeme Odeme)>();
        foreach (var p in odemeler)
        {
            OdemeTipi? tip = p.Tip switch { "NAKIT" => OdemeTipi.Nakit, "KART" => OdemeTipi.Kart, "YEMEK" => OdemeTipi.Yemek, _ => null };
            if (tip == null)
                return (null, "Bu ödeme tipi Inpos'a otomatik gönderilmiyor (nakit, kart, yemek kartı); fiş no elle girilmeli.");
            cozuldu.Add((tip.Value, p));
        }

        var kartParcalari = cozuldu.Where(t => t.Tip != OdemeTipi.Nakit).ToList();
        if (kartParcalari.Count > 1)
            return (null, "Karma ödemede yazar kasanın çektiği tek parça olabilir (kart ya da yemek kartı); fiş no elle girilmeli.");

        var plan = new Plan();
        // With exactly one card-type part, that part finishes the receipt. With cash only, the
        // last listed part does. Example: cash 1000 plus card 2000 gives Onceden [(Nakit,1000)]
        // and Son Kart with 2000.
        var son = kartParcalari.Count == 1 ? kartParcalari[0] : cozuldu[cozuldu.Count - 1]; // kart ya da yemek kartı yoksa son parça
        foreach (var (tip, odeme) in cozuldu.Where(t => t.Odeme != son.Odeme))
            plan.Onceden.Add((tip, odeme.TutarKurus));
        plan.Son = son.Tip;
        plan.SonKurus = son.Odeme.TutarKurus;
        plan.Firma = son.Tip == OdemeTipi.Yemek ? Firma(son.Odeme.Ad) : 0;
        return (plan, null);
    }

    /// <summary>Ödeme kartındaki yemek firması adından teknik kodu — liste komutta çekilen firmayla eşleşmelidir.</summary>
    public static uint Firma(string? ad)
    {
        // The match is on lowercase substrings, checked in the order written. The first match wins
        // and a name with no match gives 0.
        var u = (ad ?? "").ToLowerInvariant();
        return u.Contains("multinet") ? 10002u
             : (u.Contains("sodexo") || u.Contains("pluxee")) ? 10004u
             : u.Contains("setcard") ? 10003u
             : (u.Contains("ticket") || u.Contains("edenred")) ? 10005u
             : u.Contains("metropol") ? 10001u
             : u.Contains("tokenflex") ? 10006u
             : u.Contains("paycell") ? 10007u
             : u.Contains("iwallet") ? 10008u
             : 0u;
    }

    private static string? Dogrula(Is job)
    {
        // The payment plan is built here once and again in SatisYap, so plan errors are reported
        // before any device contact.
        var (_, hata) = OdemePlani(job);
        if (hata != null) return hata;
        if (job.Kalemler is not { Count: > 0 } kalemler) return "Satışta kalem yok.";
        if (kalemler.Any(k => k.Adet <= 0 || k.BirimKurus <= 0)) return "Satışta adedi ya da fiyatı sıfır kalem var.";
        // Example: items 2×1250 and 1×500 sum to 3000, which must equal TutarKurus.
        var toplam = kalemler.Sum(k => k.BirimKurus * k.Adet);
        if (toplam != job.TutarKurus) return $"Kalem toplamı ({toplam}) tutarla ({job.TutarKurus}) uyuşmuyor.";
        return null;
    }

    private TimeSpan Kalan(TimeSpan istenen, DateTime bitis)
    {
        var kalan = bitis - _saat.Simdi;
        // The result is the smaller of istenen and the time left, but never under one second.
        // Example: 10 s wanted with 3.5 s left gives 3.5 s, and a passed deadline gives 1 s.
        return kalan < istenen ? (kalan > TimeSpan.FromSeconds(1) ? kalan : TimeSpan.FromSeconds(1)) : istenen;
    }

    /// <summary>
    /// Swallows only KasaHatasi. Other exceptions still propagate.
    /// </summary>
    private static void Dene(Action islem) { try { islem(); } catch (KasaHatasi) { } }

    /// <summary>Satışın ödeme komutları: bitirici ödeme ve ondan önce eklenen parçalar.</summary>
    public sealed class Plan
    {
        /// <summary>Bitirici ödeme — yemek, nakit ya da kart.</summary>
        public OdemeTipi Son { get; set; }

        /// <summary>Bitirici parçanın tutarı (kuruş).</summary>
        public long SonKurus { get; set; }

        /// <summary>Son == Yemek iken Inpos firma kodu; öbür türlerde kullanılmaz.</summary>
        public uint Firma { get; set; }

        /// <summary>Bitiriciden önce, sırasıyla.</summary>
        public List<(OdemeTipi Tip, long TutarKurus)> Onceden { get; } = new();
    }
}
