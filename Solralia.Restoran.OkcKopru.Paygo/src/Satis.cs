/*
 * Works out and settles the outcome of a sale sent to the fiscal cash register, deciding only from
 * what the device reports. SonucSor looks the sale up in the journal and returns a stored decisive
 * result; otherwise it connects through Baglanip and lets Coz choose between closing without
 * payment and Bekle. Bekle polls the device's open document every two seconds until a deadline.
 * When the open document is no longer ours, or has closed, it asks about the receipt by its Z and
 * receipt number through SonFis or GecmisDurum. KagitSonrasi runs the same kind of polling after a
 * paper-out stop. Results go through Kapat, which writes only decisive ones back to the journal,
 * so undecided sales are resolved again on the next query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>
    /// Satışı yazar kasaya gönderir ve sonucunu izler.
    /// Ödeme bir kez denenir; sonuç alınamazsa "bilinmiyor" döner ve yazar kasada doğrulanır.
    /// "Satış yok" ASLA yalnız sessizlikten çıkarılmaz — gerçeğin doğrulanması gerekir.
    /// </summary>
    public sealed partial class Satis
    {
        /// <summary>
        /// Coz sets the Bekle deadline to this long after the moment it starts resolving.
        /// </summary>
        public static readonly TimeSpan SorguSuresi = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Wait between two polls of the device. Every loop here sleeps this long through _saat
        /// between reads.
        /// </summary>
        private static readonly TimeSpan Aralik = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Maps the job's payment type codes to device payment types. "KARMA" is not a key, so a
        /// mixed payment must be split into parts before any lookup here.
        /// </summary>
        private static readonly Dictionary<string, OdemeTipi> Tipler = new Dictionary<string, OdemeTipi>
        {
            ["NAKIT"] = OdemeTipi.Nakit,
            ["KART"] = OdemeTipi.Kart,
            ["YEMEK"] = OdemeTipi.Yemek,
            ["HAVALE"] = OdemeTipi.Havale,
            ["ACIK_HESAP"] = OdemeTipi.AcikHesap,
        };

        private readonly IYazarKasa _kasa;
        private readonly Gunluk _gunluk;
        private readonly Ayarlar _ayar;
        private readonly Saat _saat;

        /// <summary>
        /// Every wait and deadline goes through _saat, so a supplied clock controls all polling
        /// timing. Without one, a default Saat is created.
        /// </summary>
        public Satis(IYazarKasa kasa, Gunluk gunluk, Ayarlar ayar, Saat saat = null)
        {
            _kasa = kasa;
            _gunluk = gunluk;
            _ayar = ayar;
            _saat = saat ?? new Saat();
        }

        /// <summary>Bu çalıştırmada fatura/perakende fiş cihaza gitti mi (durum tespitinde yolu belirler)</summary>
        public bool BelgeGonderildi { get; private set; }

        /// <summary>
        /// Waits for paper to be loaded, then continues the same sale. It polls the open document
        /// until the device shows a receipt whose subtotal equals the sale amount, and then hands
        /// over to OdemeleriAl. A receipt closing, payment already taken, a wrong subtotal or the
        /// deadline ends the wait instead.
        /// </summary>
        private Sonuc KagitSonrasi(Is job, Kayit kayit,
            List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> odemeler, DateTime bitis, string neden)
        {
            // The receipt number is cleared and the paper note is journalled first, so an
            // interrupted wait leaves no stale number and carries the operator instruction.
            kayit.Fis = null;
            kayit.Not = "Yazar kasada kâğıt bitti: kâğıt takın, ekranda mesaj varsa cihazda bir tuşa basın. " +
                        "Ödeme henüz alınmadı; kâğıt takılınca satış kaldığı yerden devam eder.";
            _gunluk.Yaz(kayit);

            // onceki and ayni detect a subtotal that has stopped changing. bosluk counts
            // consecutive reads with no open document. Reads that fail with an exception change
            // neither counter.
            long? onceki = null;
            int ayni = 0;
            int bosluk = 0;
            while (true)
            {
                try
                {
                    var belge = _kasa.AcikBelge();
                    if (!belge.AcikMi)
                    {
                        // Only five closed reads in a row count as "not issued". Any open read in
                        // between resets bosluk to zero.
                        if (++bosluk >= 5) return OdemesizKapat(kayit, neden); // kesilmedi
                    }
                    else
                    {
                        if (belge.Durum == BelgeDurumu.KapanisBekliyor)
                            return KapatVeNumara(kayit, neden); // kâğıt takılırken ödeme alınmış
                        // An open receipt that is no longer unpaid means payment was taken on the
                        // device, so the sale is not cancelled or continued automatically.
                        if (!belge.OdemesizAcik)
                            return Sonuc.Bilinmiyor($"{neden.TrimEnd('.')}; yazar kasadaki açık fişte ödeme alınmış ({belge.Ham}). Cihazda kontrol edin.");
                        bosluk = 0;

                        var (toplam, acikZ, acikFis) = _kasa.AraToplamFis();
                        // A matching subtotal means the device's receipt carries exactly this
                        // sale. The receipt number comes from the subtotal reply first and falls
                        // back to the open document.
                        if (toplam == job.TutarKurus)
                        {
                            var fis = acikFis ?? belge.Fis;
                            if (fis == null)
                                return Iptal($"{neden.TrimEnd('.')}; kâğıt takılınca yazar kasadaki fişin numarası alınamadı");
                            kayit.Z = acikZ ?? kayit.Z;
                            kayit.Fis = fis;
                            kayit.Not = null;
                            _gunluk.Yaz(kayit);
                            return OdemeleriAl(job, kayit, odemeler, bitis);
                        }
                        // ayni counts repeats of the same subtotal. With a sale of 120.00 TL and
                        // reads of 50.00, 50.00, 50.00, 50.00, ayni goes 0, 1, 2, 3, and the
                        // fourth read cancels. A subtotal above the sale amount cancels at once.
                        ayni = toplam == onceki ? ayni + 1 : 0;
                        onceki = toplam;
                        if (toplam > job.TutarKurus || ayni >= 3)
                            return Iptal($"{neden.TrimEnd('.')}; kâğıt takılınca yazar kasadaki fişin toplamı {toplam / 100m:0.00} TL (satış {job.TutarKurus / 100m:0.00} TL)");
                    }
                }
                catch (KasaHatasi h) when (h.Baglanti)
                {
                    // A failed reconnect is swallowed, and the next loop round reads again.
                    Dene(() => _kasa.Baglan());
                }
                catch (KasaHatasi h) when (h.Kod == 2)
                {
                }
                catch (KasaHatasi)
                {
                    // geçici hata — bekleyip yokla
                }
                // The loop stops once the next sleep would reach the deadline. kayit.Not still
                // holds the paper message set above, so that message is what the caller sees.
                if (_saat.Simdi + Aralik >= bitis) return Sonuc.Bilinmiyor(kayit.Not ?? neden);
                _saat.Uyu(Aralik);
            }
        }

        /// <summary>Kâğıt/hafıza takılırken ödeme alınmışsa fiş kapat ve numarayı oku (sessizce atlanmaz)</summary>
        private Sonuc KapatVeNumara(Kayit kayit, string neden)
        {
            try
            {
                // Closes the receipt that is waiting to close, then reads the device's next
                // receipt number to recover this one.
                _kasa.BelgeKapat(null);
                var sira = _kasa.SiradakiFis();
                // The closed receipt is one before the next number: Sonraki 43 gives receipt 42 in
                // the returned Z. A missing reply, or Sonraki of 1 or less, leaves no number to
                // derive, so the result is unknown.
                if (sira != null && sira.Value.Sonraki > 1)
                    return Sonuc.Kesildi(sira.Value.Sonraki - 1, sira.Value.Z);
                return Sonuc.Bilinmiyor(
                    $"{neden.TrimEnd('.')}; ödeme alındı ve fiş kapandı ama numarası alınamadı. Fiş no'yu cihazdan elle girin.");
            }
            catch (KasaHatasi h)
            {
                return Sonuc.Bilinmiyor(
                    $"{neden.TrimEnd('.')}; ödeme alındı ama fiş kapatılamadı: {h.Message} Cihazda kontrol edin.");
            }
        }

        /// <summary>
        /// Belirli bir satışın sonucu, kuyruk durumu bakılmadan. Kayıt yoksa "yok".
        /// </summary>
        public Sonuc SonucSor(string referans)
        {
            var kayit = _gunluk.Bul(referans);
            if (kayit == null) return Sonuc.Yok();
            // A finished record answers from its stored result without touching the device. A
            // stored "hata" is reported as "no sale" with its message.
            if (kayit.Asama == Kayit.Bitti)
            {
                var bitti = kayit.Sonuc;
                if (bitti != null) return bitti.Durum == "hata" ? Sonuc.Yok(bitti.Hata) : bitti; // kapalı fişi iptal edilmiş ya da kesilmiş: gerçek sonuç
            }
            // Unfinished records are resolved on the device. Kapat persists the result only if it
            // is decisive, so a later call can try again.
            var r = Kapat(kayit, Baglanip(() => Coz(kayit), kayit.Not));
            return r.Durum == "hata" ? Sonuc.Yok(r.Hata) : r;
        }

        /// <summary>Kısım haritası: cihazdaki kısımlar, üzerine ayarlardaki eşlemeler</summary>
        private IReadOnlyDictionary<int, int> KisimHaritasi()
        {
            var harita = new Dictionary<int, int>();
            // Device sections are copied first and the settings are applied after them. On the
            // same key the settings value wins.
            foreach (var kv in _kasa.Kisimlar()) harita[kv.Key] = kv.Value;
            foreach (var kv in _ayar.KisimHaritasi()) harita[kv.Key] = kv.Value;
            return harita;
        }

        /// <summary>
        /// Sonuç alınamayan bir satışın neydiğine yalnız yazar kasadaki fiş karar verir.
        /// </summary>
        private Sonuc Coz(Kayit kayit)
        {
            // A record that never reached the finishing stage is closed as unpaid and is not
            // counted as issued.
            if (kayit.Asama != Kayit.Bitiriliyor)
                // Fiş hiç açılmamış: bunu "kesildi" sanıp muhasebede satış saymayız.
                return OdemesizKapat(kayit, "Satış yazar kasada yarım kalmıştı");

            // Once the sale's allowed time has passed, Bekle may cancel an open receipt that is
            // still unpaid. Before that it only waits.
            var dolmus = _saat.Simdi - kayit.Zaman >= _ayar.SatisSuresi;
            return Bekle(kayit, _saat.Simdi + SorguSuresi, dolmus);
        }

        /// <summary>
        /// Port da oturumluk olduğundan her iş için önce bağlanılır.
        /// Bağlantı kurulamazsa ödeme gitmediği kesin değil: bilinmiyor sayılır, asla hata.
        /// </summary>
        private Sonuc Baglanip(Func<Sonuc> islem, string not = null)
        {
            // Connecting is the first step for every operation. A failure returns "unknown",
            // preferring the caller's note over the device message.
            try { _kasa.Baglan(); }
            catch (KasaHatasi h) { return Sonuc.Bilinmiyor(not ?? h.Message); }
            return islem();
        }

        /// <summary>Fişin yazar kasadaki gerçek durumuna bakılır: iptal edilmişse hata, değilse bilinmiyor.</summary>
        private Sonuc GecmisFis(Kayit kayit, string neden)
        {
            // Expects kayit.Z and kayit.Fis both set, because .Value is read directly. Only a
            // cancelled receipt gives a decisive error here.
            var durum = _kasa.FisDurumu(kayit.Z.Value, kayit.Fis.Value);
            switch (durum)
            {
                case BelgeDurumu.Iptal:
                    return Sonuc.HataOldu($"{neden}; fiş yazar kasada iptal edilmiş.");
                case BelgeDurumu.Kapali:
                    return Sonuc.Bilinmiyor($"{neden}; fiş {kayit.Fis} (Z {kayit.Z}) yazar kasada kapanmış. Tutarı cihazda kontrol edin, fiş no elle girilmeli.");
                default:
                    return Sonuc.Bilinmiyor($"{neden}; fiş {kayit.Fis} (Z {kayit.Z}) yazar kasada {durum}. Cihazda kontrol edin.");
            }
        }

        /// <summary>Yazar kasadaki açık fişi süre dolana dek yokla; sonuç belli olunca döndür</summary>
        private Sonuc Bekle(Kayit kayit, DateTime bitis, bool iptalEdilebilir = false)
        {
            // son keeps the last raw device state or error text for the final unknown message.
            var son = "durum alınamadı";
            while (true)
            {
                try
                {
                    var belge = _kasa.AcikBelge();
                    son = belge.Ham;
                    // Bizim matches the open document to this sale by receipt number. A closed
                    // document means the sale has finished, so it is checked by number. An open
                    // document that is not ours is just waited on.
                    if (Bizim(belge, kayit))
                    {
                        switch (belge.Durum)
                        {
                            case BelgeDurumu.OdemeBasarisiz:
                                return Iptal("Ödeme alınamadı");
                            case BelgeDurumu.KapanisBekliyor:
                                return Tamamla(kayit, belge, "Ödeme alındı");
                            case BelgeDurumu.Acik:
                                // An open, unpaid receipt is cancelled only when Coz allowed it
                                // after the sale time ran out. Otherwise polling continues.
                                if (belge.OdemesizAcik && iptalEdilebilir) return Iptal("Ödeme alınamadı");
                                break;
                            case BelgeDurumu.KalanVar: // ödeme sürüyor
                            case BelgeDurumu.KartliOdeme:
                                break;
                            // SonFis runs inside the try, so a device error while reading by
                            // number falls into the catch below and polling goes on.
                            default:
                                // Fiş bizim, yazar kasa bitirmiş: numarasıyla sor.
                                return SonFis(kayit);
                        }
                    }
                    else if (!belge.AcikMi)
                    {
                        // Bu sırada başka bir satış gelmiş olabilir: fişi kendi numarasından sor
                        return SonFis(kayit);
                    }
                    // Aksi halde başkasının satışı kendi işi bitince kapanır; fiş alanlarına bakılmaz.
                }
                catch (KasaHatasi h)
                {
                    son = h.Message;
                    // A lost connection triggers a reconnect attempt. Any other device error tries
                    // the by-number lookup, which returns null unless the answer is closed or
                    // cancelled.
                    if (h.Baglanti) Dene(() => _kasa.Baglan());
                    else { var gecmis = GecmisDurum(kayit); if (gecmis != null) return gecmis; }
                }
                // With a 25 s deadline and instant device calls, polls run at 0, 2 … 24 s. At 24
                // s, 24 + 2 ≥ 25, so the loop stops after 13 reads.
                if (_saat.Simdi + Aralik >= bitis) break;
                _saat.Uyu(Aralik);
            }
            return Sonuc.Bilinmiyor(kayit.Not ?? $"Yazar kasadan satış sonucu gelmedi (son durum: {son}). Fiş {kayit.Fis} için cihaza bakın.");
        }

        /// <summary>
        /// Ödeme uygulanamadı: fiş bizimse ve ödemesiz açıksa iptal edilir;
        /// değilse sonuç yazar kasadan yoklanarak beklenir.
        /// </summary>
        private Sonuc OdemeAlinamadi(Kayit kayit, string neden, DateTime bitis)
        {
            try
            {
                var belge = _kasa.AcikBelge();
                // The cancel happens only if the open document is this sale's and nothing has been
                // paid. In every other case, including a device error, the outcome is polled by
                // Bekle without cancel permission.
                if (Bizim(belge, kayit) && belge.OdemesizAcik) return Iptal(neden);
            }
            catch (KasaHatasi) { /* yazar kasa yanıtsız: sorgu aşağıda denemeyi sürdürür */ }
            return Bekle(kayit, bitis);
        }

        /// <summary>Fişin durumunu numarasıyla yazar kasadan doğrudan oku</summary>
        private Sonuc SonFis(Kayit kayit)
        {
            // Without both Z and receipt number, the receipt cannot be asked about. A device error
            // from FisDurumu propagates to the caller.
            if (kayit?.Z == null || kayit.Fis == null)
                return Sonuc.Bilinmiyor("Satışın fiş numarası bilinmiyor; yazar kasada kontrol edin.");
            var durum = _kasa.FisDurumu(kayit.Z.Value, kayit.Fis.Value);
            switch (durum)
            {
                case BelgeDurumu.Kapali: return Sonuc.Kesildi(kayit.Fis.Value, kayit.Z.Value);
                case BelgeDurumu.Iptal: return Sonuc.HataOldu($"Fiş {kayit.Fis} yazar kasada iptal edildi; ödeme alınmadı.");
                default: return Sonuc.Bilinmiyor($"Fiş {kayit.Fis} (Z {kayit.Z}) yazar kasada doğrulanamadı ({durum}). Cihazda kontrol edin.");
            }
        }

        /// <summary>Fişin durumunu numarasıyla sor; sonuç kesin değilse null</summary>
        private Sonuc GecmisDurum(Kayit kayit)
        {
            // Unlike SonFis, any state other than closed or cancelled, and any device error,
            // returns null, so the caller treats it as "keep waiting".
            if (kayit?.Z == null || kayit.Fis == null) return null;
            try
            {
                switch (_kasa.FisDurumu(kayit.Z.Value, kayit.Fis.Value))
                {
                    case BelgeDurumu.Kapali: return Sonuc.Kesildi(kayit.Fis.Value, kayit.Z.Value);
                    case BelgeDurumu.Iptal: return Sonuc.HataOldu($"Fiş {kayit.Fis} yazar kasada iptal edildi; ödeme alınmadı.");
                    default: return null;
                }
            }
            catch (KasaHatasi) { return null; }
        }

        /// <summary>Açık fişi iptal et: ödeme hiç alınmadıysa satış hiç olmamış sayılır</summary>
        private Sonuc Iptal(string neden)
        {
            // The trailing period is trimmed so that the reason joins cleanly with "; " in every
            // message below.
            neden = neden.TrimEnd('.');
            try
            {
                _kasa.BelgeIptal();
                return Sonuc.HataOldu($"{neden}; satış yazar kasada iptal edildi.");
            }
            catch (KasaHatasi h) when (h.Kod == 2)
            {
                // kod 2 = fiş/rapor yazılırken kâğıt bitmiş: fiş iptal EDİLMEMİŞ, satış durmuş
                return Sonuc.Bilinmiyor("Ödeme ALINMADI. Yazar kasada kâğıt bitti: kâğıt takın, ekranda mesaj varsa cihazda bir tuşa basın; yarım kalan fiş iptal edilir, sonra ödemeyi yeniden alın.");
            }
            catch (KasaHatasi h)
            {
                // Any other failure leaves the receipt's state unconfirmed, so the result is
                // unknown rather than an error.
                return Sonuc.Bilinmiyor($"{neden}; açık fiş iptal edilemedi: {h.Message} Cihazda kontrol edin.");
            }
        }

        /// <summary>
        /// Ours when either side has no receipt number or the numbers match. Record 42 against open
        /// receipt 43 is not ours, and a missing number on either side counts as a match.
        /// </summary>
        private static bool Bizim(Belge belge, Kayit kayit) =>
            kayit.Fis == null || belge.Fis == null || belge.Fis == kayit.Fis;

        /// <summary>Açık belgeyi oku; bağlantı koptuysa bir kez yeniden bağlanıp tekrar dene</summary>
        private Belge BelgeYeniden()
        {
            // Retries exactly once after reconnecting. A second failure, or a non-connection
            // error, reaches the caller.
            try { return _kasa.AcikBelge(); }
            catch (KasaHatasi h) when (h.Baglanti) { _kasa.Baglan(); return _kasa.AcikBelge(); }
        }

        /// <summary>Kesin olan sonucu kalıcılaştır. Aynı anahtar gelirse bu kaydın sonucu dönsün.</summary>
        private Sonuc Kapat(Kayit kayit, Sonuc sonuc)
        {
            // Only decisive results move the record to finished and are journalled. Others leave
            // the stage unchanged, so SonucSor resolves them again through Coz.
            if (sonuc.Kesin)
            {
                kayit.Asama = Kayit.Bitti;
                kayit.Sonuc = sonuc;
                _gunluk.Yaz(kayit);
            }
            return sonuc;
        }

        /// <summary>Ödeme parçaları: tek ödemede tutarın tamamı, karmada saklanan parçalar (nakit önce)</summary>
        private static List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> Odemeler(Is job)
        {
            // Any type other than KARMA or YEMEK becomes one part for the full amount. Tipler
            // throws on an unknown code, which Dogrula rejects beforehand.
            if (job.OdemeTipi != "KARMA" && job.OdemeTipi != "YEMEK")
                return new List<(OdemeTipi, long, string, string)>
                {
                    (Tipler[job.OdemeTipi], job.TutarKurus, null, null),
                };
            // Cash and card rank 0 and other types rank 1. OrderBy is stable, so [Yemek 50, Kart
            // 30, Nakit 20] becomes [Kart 30, Nakit 20, Yemek 50].
            return job.Odemeler
                .Select(o => (Tip: Tipler[o.Tip], o.TutarKurus, o.Ad, Kod: (string)null))
                .OrderBy(o => o.Tip == OdemeTipi.Nakit || o.Tip == OdemeTipi.Kart ? 0 : 1)
                .ToList();
        }

        /// <summary>Yemek parçaları paketle gelmez: cihazda kayıtlı yemek kartı uygulamasına eşlenir</summary>
        private List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> YemekKodlari(List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> odemeler)
        {
            // Without a meal-card part, the list is returned unchanged and the device is not
            // asked.
            if (!odemeler.Any(o => o.Tip == OdemeTipi.Yemek)) return odemeler;
            var uygulamalar = _kasa.YemekUygulamalari();
            return odemeler.Select(o =>
            {
                if (o.Tip != OdemeTipi.Yemek) return o;
                // Only words of four or more characters are matched, and the empty strings that
                // Split leaves from repeated spaces are dropped. "Öğle Kartı" becomes "OGLE KARTI"
                // and both words are kept.
                var kelimeler = Sade(o.Ad ?? "").Split(' ').Where(k => k.Length >= 4).ToList();
                // With no usable word, the part matches only when the device has exactly one
                // meal-card application. Otherwise every application containing any of the words
                // is a candidate, and the first candidate's code is used.
                var aday = kelimeler.Count > 0
                    ? uygulamalar.Where(u => kelimeler.Any(k => Sade(u.Ad).Contains(k))).ToList()
                    : uygulamalar.Count == 1 ? uygulamalar : new List<(string, string)>();
                var liste = aday.Count == 0
                    ? $"cihazdakiler: {(uygulamalar.Count == 0 ? "yok" : string.Join(", ", uygulamalar.Select(u => u.Ad)))}"
                    : "";
                // With no match, the error lists the device's application names, or "yok" if it
                // has none.
                if (aday.Count == 0) throw new KasaHatasi($"Yazar kasada \"{(string.IsNullOrEmpty(o.Ad) ? "yemek kartı" : o.Ad)}\" uygulaması bulunamadı ({liste}); fiş no elle girilmeli.");
                return (o.Tip, o.TutarKurus, o.Ad, aday[0].Kod);
            }).ToList();
        }

        /// <summary>
        /// Upper-cases invariantly, maps Turkish letters to ASCII and turns every non-letter,
        /// non-digit into a space, so that names compare by plain words.
        /// </summary>
        private static string Sade(string s) =>
            new string(s.ToUpperInvariant().Replace('İ', 'I').Replace('Ş', 'S').Replace('Ğ', 'G').Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C').Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());

        /// <summary>
        /// The paid amount is in kuruş: 2050 is shown as 20.50 TL.
        /// </summary>
        private static string KismiOdeme(Kayit kayit, long odenen, string neden) =>
            $"Karma ödemenin {odenen / 100m:0.00} TL'si alındı, {neden.TrimEnd('.')}. Fiş {kayit.Fis} yazar kasada açık: kalanı cihazdan tamamlayın, fiş no elle girilmeli.";

        /// <summary>Satış yazar kasaya gönderilebilir mi: değilse nedeni, uygunsa null</summary>
        private static string Dogrula(Is job)
        {
            // Mixed and meal-card payments are checked part by part. Every other type must be a
            // key of Tipler.
            if (job.OdemeTipi == "KARMA" || job.OdemeTipi == "YEMEK")
            {
                var parcalar = job.Odemeler ?? new List<Odeme>();
                // A meal-card part is accepted only as the sole part.
                if (parcalar.Count > 1 && parcalar.Any(o => o.Tip == "YEMEK"))
                    return "Yemek kartı yazar kasada parçalı alınamıyor; fiş no elle girilmeli.";
                // Every part needs a known type and a positive amount, and the parts must add up
                // to the sale amount: 2000 + 1500 for a 3500 sale passes.
                if (parcalar.Count == 0 || parcalar.Any(o => !Tipler.ContainsKey(o.Tip) || o.TutarKurus <= 0) ||
                    parcalar.Sum(o => o.TutarKurus) != job.TutarKurus)
                    return "Ödemenin parçaları geçersiz (nakit, kart, yemek kartı, havale, açık hesap; toplamı satış tutarı olmalı); fiş no elle girilmeli.";
            }
            else if (!Tipler.ContainsKey(job.OdemeTipi))
                return "Bu ödeme tipi yazar kasaya otomatik gönderilmiyor (nakit, kart, yemek kartı, havale, açık hesap); fiş no elle girilmeli.";
            if (job.Belge != null)
            {
                // && binds tighter than ||, so an invoice number is only length-checked when one
                // is given.
                if (job.Belge.Tip != "EARSIV" && job.Belge.Tip != "EFATURA" && job.Belge.Tip != "FATURA" ||
                    (job.Belge.Vkn.Length != 10 && job.Belge.Vkn.Length != 11) ||
                    !string.IsNullOrEmpty(job.Belge.FaturaNo) && job.Belge.FaturaNo.Length < 7)
                    return "Fatura bilgisi geçersiz (tür, 10/11 haneli vergi no, en az 7 karakter fatura no); fiş no elle girilmeli.";
            }
            var kalemler = job.Kalemler;
            if (kalemler == null || kalemler.Count <= 0) return "Satışta kalem yok.";
            if (kalemler.Any(k => k.Adet <= 0 || k.BirimKurus <= 0)) return "Satışta adedi ya da fiyatı sıfır kalem var.";
            // Line totals are unit price times quantity in kuruş: 2 × 1500 + 1 × 750 = 3750 must
            // equal TutarKurus.
            var toplam = kalemler.Sum(k => k.BirimKurus * k.Adet);
            if (toplam != job.TutarKurus)
                return $"Kalem toplamı ({toplam}) tutarla ({job.TutarKurus}) uyuşmuyor.";
            return null;
        }

        /// <summary>
        /// Time left until the deadline, never less than ten seconds. 4 s left, or a past deadline,
        /// gives 10 s; 30 s left gives 30 s.
        /// </summary>
        private TimeSpan Kalan(DateTime bitis) => (bitis - _saat.Simdi) is var t && t <= TimeSpan.FromSeconds(10) ? TimeSpan.FromSeconds(10) : t;

        /// <summary>Hedef uygulama geç kapanmış olabilir: bağlantı hatası işi düşürmez, bir sonraki turda tekrar denenir</summary>
        private static void Dene(Action islem)
        {
            // Only device errors are swallowed; any other exception still reaches the caller.
            try { islem(); }
            catch (KasaHatasi) { /* yeniden denenir */ }
        }
    }
}
