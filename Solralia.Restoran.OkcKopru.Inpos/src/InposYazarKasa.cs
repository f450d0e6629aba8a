/*
 * Wraps the static InposExt API as a register the bridge drives over TCP, turning each non-None
 * error code into a KasaHatasi whose Baglanti flag marks connection-type failures. Baglan must
 * succeed first, and it keeps calling Initialize for as long as only connection errors come back.
 * A sale runs SatisBaslat, then KalemEkle for each line, then OdemeEkle and/or SatisBitir, or
 * SatisIptal instead. Durum, KagitVar, Kisimlar, SatisLimiti and FisBilgisi are queries. The only
 * instance state is _bagli; the connection itself lives behind the static library calls, which
 * Dispose closes.
 */
using System;
using System.Collections.Generic;
using Inpos;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// InposExt kütüphanesi üzerinden TCP ile bağlanan yazar kasa. Cihaz çağrılarına
    /// 3 sn'ye kadar cevap bekleniyor.
    /// </summary>
    public sealed class InposYazarKasa : IYazarKasa, IDisposable
    {
        /// <summary>
        /// Wait time in milliseconds passed to most device calls.
        /// </summary>
        private const uint Zaman = 3000;

        private readonly Ayarlar _ayar;
        /// <summary>
        /// True after a successful Initialize and until Close is called.
        /// </summary>
        private bool _bagli;

        public InposYazarKasa(Ayarlar ayar) => _ayar = ayar;

        /// <summary>Kütüphane sürümü. Yazar kasaya dokunmaz.</summary>
        public static string Surum() => InposExt.Version();

        public void Baglan(TimeSpan sure)
        {
            // When already connected, a 1-second state query checks the link. An error or an
            // Unknown state closes it and falls through to reconnect.
            if (_bagli)
            {
                var eski = InposExt.EcrState(1000, out var s);
                if (eski == InposExtError.None && s != InposEcrState.Unknown) return;
                InposExt.Close();
                _bagli = false;
            }
            // Retries until the deadline and always makes at least one attempt. Connection errors
            // are expected while the device has not connected yet; any other error is thrown at
            // once.
            var son = DateTime.Now + sure;
            do
            {
                var e = InposExt.Initialize(_ayar.Uygulama, _ayar.Sicil, _ayar.Ip, _ayar.DinlenenPort, 700);
                if (e == InposExtError.None) { _bagli = true; return; }
                if (e != InposExtError.Connection) throw Hata("Yazar kasaya bağlanılamadı", e);
            } while (DateTime.Now < son);
            // Marked as a connection error so callers can tell it apart from device refusals.
            throw new KasaHatasi($"Yazar kasa {sure.TotalSeconds:0} sn içinde bağlanmadı " +
                $"(sicil {_ayar.Sicil}, port {_ayar.DinlenenPort}). " +
                "Cihaz açık ve bu bilgisayarla eşli mi, güvenlik duvarında port açık mı?", baglanti: true);
        }

        public Durum Durum()
        {
            Kontrol(InposExt.EcrState(Zaman, out var ayrinti), "Yazar kasa durumu alınamadı");
            // An Unknown state is treated as a lost link rather than as a device state.
            if (ayrinti == InposEcrState.Unknown)
                throw new KasaHatasi("Yazar kasa bağlantısı yenilenmeli.", baglanti: true);
            var salis = InposEcrSaleState.None;
            // The sale sub-state is queried only in the two sale states, and that call also
            // refreshes ayrinti. Ham then reads, for example, "SaleInProgress/PaymentWaiting".
            if (ayrinti is InposEcrState.SaleError or InposEcrState.SaleInProgress)
                Kontrol(InposExt.EcrSaleState(Zaman, out ayrinti, out salis),
                    "Yazar kasa satış durumu alınamadı");
            return new Durum(EkranOf(ayrinti), AdimOf(salis),
                ayrinti is InposEcrState.SaleError or InposEcrState.SaleInProgress
                    ? $"{ayrinti}/{salis}" : ayrinti.ToString());
        }

        /// <summary>Cihazda kâğıt olup olmadığı.</summary>
        public bool KagitVar()
        {
            // PaperOut is returned as an answer; every other non-None error throws.
            var e = InposExt.CheckPrinterPaper(Zaman);
            if (e == InposExtError.PaperOut) return false;
            Kontrol(e, "Kâğıt durumu alınamadı");
            return true;
        }

        public IReadOnlyDictionary<int, byte> Kisimlar()
        {
            var sonuc = new Dictionary<int, byte>();
            // Scans sections 1..8 and maps multiplier/100 to the first section that gives it. For
            // example, 1800 gives key 18, while 1850 and unnamed sections are skipped.
            for (byte k = 1; k <= 8; k++)
            {
                var kisim = new InposEcrSaleItem { section = k };
                var e = InposExt.SectionData(Zaman, ref kisim);
                if (e != InposExtError.None)
                {
                    // Connection errors abort the whole scan; any other error skips just that
                    // section.
                    if (Baglanti(e)) throw Hata("Kısım bilgisi alınamadı", e);
                    continue;
                }
                if (string.IsNullOrEmpty(kisim.name) || kisim.multiplier % 100 != 0) continue;
                var kdv = (int)(kisim.multiplier / 100);
                if (!sonuc.ContainsKey(kdv)) sonuc[kdv] = k;
            }
            return sonuc;
        }

        /// <summary>Cihazın fiş limiti; bağlantı dışı bir hatada 0.</summary>
        public ulong SatisLimiti()
        {
            ulong limit = 0;
            var e = InposExt.SaleLimit(Zaman, ref limit);
            // Connection errors throw; other errors return 0 rather than failing the caller.
            if (e != InposExtError.None)
            {
                if (Baglanti(e)) throw Hata("Fiş limiti alınamadı", e);
                return 0;
            }
            return limit;
        }

        public void TusKilidi(bool kilitli) => Kontrol(
            kilitli ? InposExt.BlockEcrKeys() : InposExt.UnblockEcrKeys(),
            "Tuş kilidi");

        /// <summary>
        /// Starts the sale, then reads the open receipt to return its Z and receipt numbers.
        /// </summary>
        public (uint Z, uint Fis) SatisBaslat()
        {
            Kontrol(InposExt.StartSale(Zaman), "Satış başlatılamadı");
            var toplam = new InposEcrSaleTotals();
            var makbuz = new InposSaleReceipt();
            Kontrol(InposExt.SaleState(Zaman, out _, ref toplam, ref makbuz),
                "Satışın fiş numarası alınamadı");
            return (makbuz.zNo, makbuz.receiptNo);
        }

        /// <summary>
        /// Quantity is sent in thousandths, so adet 2 becomes 2000. A blank name becomes "Ürün" and
        /// a long one is cut to 96 characters. Returns the device's amount to pay after the line is
        /// added.
        /// </summary>
        public ulong KalemEkle(string ad, long birimKurus, int adet, byte kisim)
        {
            ad = ad.Trim();
            var kalem = new InposEcrSaleItem
            {
                unitPrice = (ulong)birimKurus,
                multiplier = (uint)(adet * 1000),
                discountRate = 0,
                discountAmount = 0,
                name = ad.Length == 0 ? "Ürün"
                    : ad.Length > 96 ? ad.Substring(0, 96) : ad,
                section = kisim,
                unit = Unit.Adet,
            };
            var toplam = new InposEcrSaleTotals();
            Kontrol(InposExt.AddSaleItem(Zaman, ref kalem, ref toplam),
                $"Kalem eklenemedi ({ad})");
            return toplam.amountToPay;
        }

        /// <param name="firma">Sıfırdan büyükse ve <paramref name="kalan"/> verilmişse kalan tutar bu
        /// firmaya ödeme olarak eklenir; aksi halde satış verilen ödeme tipiyle bitirilir.</param>
        public void SatisBitir(OdemeTipi tip, uint firma = 0, ulong kalan = 0)
        {
            // With both firma and kalan above zero, the remainder goes to AddPayment with that
            // acquirer; otherwise EndSale closes the sale with the payment type.
            if (firma > 0 && kalan > 0)
                Kontrol(InposExt.AddPayment(Tip(tip), kalan,
                    (Acquirer)firma, Acquirer.Otomatik), "Ödeme gönderilemedi");
            else
                Kontrol(InposExt.EndSale(Tip(tip)), "Ödeme gönderilemedi");
        }

        public void OdemeEkle(OdemeTipi tip, ulong kurus) => Kontrol(
            InposExt.AddPayment(Tip(tip), kurus), "Ödeme eklenemedi");

        /// <summary>
        /// Any value other than Kart or Yemek is sent as cash.
        /// </summary>
        private static PaymentType Tip(OdemeTipi tip) => tip switch
        {
            OdemeTipi.Kart => PaymentType.Kart,
            OdemeTipi.Yemek => PaymentType.Ticket,
            _ => PaymentType.Nakit,
        };

        public void SatisIptal() => Kontrol(InposExt.CancelSale(Zaman), "Satış iptal edilemedi");

        /// <summary>Kapanmış bir fişin toplamları. Fiş bilinmiyorsa null.</summary>
        public FisToplami? FisBilgisi(uint z, uint fis)
        {
            // The receipt is identified by its Z number and receipt number.
            var makbuz = new InposSaleReceipt { receiptNo = fis, zNo = z };
            var toplam = new InposEcrSaleTotals();
            var e = InposExt.ReceiptData(Zaman, ref makbuz, ref toplam);
            // Connection errors throw; any other error is taken to mean the receipt is not known
            // and returns null.
            if (e == InposExtError.None) return new FisToplami(toplam.totalAmount, toplam.amountToPay);
            if (Baglanti(e)) throw Hata("Fiş bilgisi alınamadı", e);
            return null;
        }

        public void Dispose()
        {
            // Errors from Close are swallowed so Dispose never throws, and _bagli is cleared
            // regardless.
            try { InposExt.Close(); }
            catch { }
            _bagli = false;
        }
        /// <summary>
        /// Folds the device states into the bridge's screen categories; unlisted states become
        /// Diger.
        /// </summary>
        private static Ekran EkranOf(InposEcrState s) => s switch
        {
            InposEcrState.ReadyForSale or InposEcrState.SaleSuccess => Ekran.AnaMenu,
            InposEcrState.CashierEntry => Ekran.KasiyerGirisi,
            InposEcrState.SaleError or InposEcrState.SaleInProgress => Ekran.Satis,
            InposEcrState.CardCancellation => Ekran.KartIptal,
            InposEcrState.PaymentSelection or InposEcrState.CardPayment
                or InposEcrState.CashPayment or InposEcrState.TicketPayment => Ekran.Odeme,
            InposEcrState.ZReportRequired => Ekran.ZGerekli,
            _ => Ekran.Diger,
        };

        /// <summary>
        /// Maps the sale sub-state to a step; unlisted values become Diger.
        /// </summary>
        private static Adim AdimOf(InposEcrSaleState s) => s switch
        {
            InposEcrSaleState.None => Adim.Yok,
            InposEcrSaleState.WaitingParam => Adim.GirdiBekliyor,
            InposEcrSaleState.PaymentWaiting => Adim.IslemBekliyor,
            _ => Adim.Diger,
        };

        /// <summary>
        /// These three codes set KasaHatasi.Baglanti, and they are what make Kisimlar, SatisLimiti
        /// and FisBilgisi throw instead of degrading.
        /// </summary>
        private static bool Baglanti(InposExtError e) =>
            e is InposExtError.Connection or InposExtError.NotInitialized or InposExtError.Timeout;

        private static void Kontrol(InposExtError e, string ne)
        {
            if (e != InposExtError.None) throw Hata(ne, e);
        }

        /// <summary>
        /// Builds "ne: reason (code)." or, for codes with no reason text, "ne (code)."; for
        /// example, Timeout with no detail gives "Satış başlatılamadı: cihaz zamanında cevap
        /// vermedi (Timeout).".
        /// </summary>
        private static KasaHatasi Hata(string ne, InposExtError e)
        {
            var neden = e switch
            {
                InposExtError.Connection => "bağlantı yok",
                InposExtError.NotInitialized => "bağlantı kurulmamış",
                InposExtError.Timeout => "cihaz zamanında cevap vermedi",
                InposExtError.PaperOut => "kâğıt yok",
                InposExtError.InvalidScreen => "cihaz bu işlem için uygun ekranda değil",
                InposExtError.ScreenFailure => "satış bu işlem için uygun durumda değil",
                InposExtError.Rejected => "cihaz işlemi kabul etmedi",
                InposExtError.PairingNeeded => "eşleme yok ya da bozuk; inposgmp3.exe ile yeniden eşleyin",
                InposExtError.HashCheck =>
                    "uygulama onayı (hash) reddedildi; uygulama no ya da köprü sürümü Inpos'ta tanımlı değil",
                InposExtError.EncryptionFailure => "GMP3 şifreleme hatası",
                InposExtError.TsmMissing => "cihazın TSM bağlantısı yok",
                _ => null,
            };
            // The library detail is appended as "error/detail" only when it is not NoError.
            var detay = InposExt.ErrorDetail();
            var kod = detay == InposExtErrorDetail.NoError
                ? e.ToString() : $"{e}/{detay}";
            return new KasaHatasi(neden == null
                ? $"{ne} ({kod})."
                : $"{ne}: {neden} ({kod}).", Baglanti(e));
        }
    }

    /// <summary>Cihazın ekranı ve satış adımı.</summary>
    public readonly struct Durum
    {
        /// <summary>
        /// Ham keeps the raw state text for messages and logs.
        /// </summary>
        public Durum(Ekran ekran, Adim adim, string ham) { Ekran = ekran; Adim = adim; Ham = ham; }
        public Ekran Ekran { get; }
        public Adim Adim { get; }
        public string Ham { get; }
    }

    /// <summary>Kasadaki fişin toplamı ve ödenecek tutarı.</summary>
    public readonly struct FisToplami
    {
        /// <summary>
        /// Both amounts are passed through from the device's receipt totals.
        /// </summary>
        public FisToplami(ulong toplam, ulong kalanOdeme)
        {
            Toplam = toplam;
            KalanOdeme = kalanOdeme;
        }

        public ulong Toplam { get; }
        public ulong KalanOdeme { get; }
    }

    /// <summary>
    /// InposExt'in döndürdüğü hata. <see cref="Baglanti"/> doğruysa hata bağlantıyla ilgilidir.
    /// </summary>
    public sealed class KasaHatasi : Exception
    {
        /// <summary>
        /// Baglanti tells callers whether reconnecting makes sense.
        /// </summary>
        public KasaHatasi(string mesaj, bool baglanti) : base(mesaj) => Baglanti = baglanti;
        public bool Baglanti { get; }
    }
}
