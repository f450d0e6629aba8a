using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PCPOSOKC;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>
    /// PayGo yazar kasa sürücüsü (PCPOSOKC kütüphanesi üzerinden).
    /// Seri ya da TCP bağlantıyla çalışır; kalem adı ve fiş notu cihaza UTF-8 Hex olarak gönderilir.
    /// </summary>
    public sealed class PaygoYazarKasa : IYazarKasa, IDisposable
    {
        /// <summary>
        /// Used as the floor for every command timeout. Payment and transaction calls take the
        /// larger of this and the caller's duration.
        /// </summary>
        private const int Zaman = 30000;            // echo/ping/rapor gibi basit komutlar (ms)
        /// <summary>
        /// This is a byte limit, not a character limit. Turkish letters such as Ç, Ş or Ö take 2
        /// bytes each, so a name of all such letters fits only 6 of them.
        /// </summary>
        private const int AdBayt = 13;              // kalem adı en çok bu kadar UTF-8 bayt
        private readonly Ayarlar _ayar;
        private bool _acik;
        private int _sonIletisim;
        /// <summary>
        /// This cap is applied in characters before the text is turned into UTF-8 bytes.
        /// </summary>
        private const int FisSonuKarakter = 13;     // fiş notu en çok bu kadar karakter

        /// <summary>Son bağlantı denemesi başarısız olduysa true.</summary>
        public bool Bozuk { get; private set; }

        /// <summary>
        /// The port is not opened here. Baglan or Esle must be called before any command.
        /// </summary>
        public PaygoYazarKasa(Ayarlar ayar) { _ayar = ayar; }

        /// <summary>
        /// After this returns, the port is open, echo has succeeded and the device is in sales mode
        /// (or it reported no mode). Bozuk is set only by the paths that fail to reach the device.
        /// </summary>
        public void Baglan()
        {
            // Açık port varsa tekrar açma: direkt satış moduna bak.
            if (_acik)
            {
                // When the port is already open, a connection-level failure here falls through to
                // a full reopen. Any other device error goes straight to the caller.
                try { SatisModu(); Bozuk = false; return; }
                catch (KasaHatasi h) when (h.Baglanti) { /* düşmüşse olsun, aç */ }
            }
            try
            {
                // Ac closes any earlier handle first, so reopening never leaves two handles open.
                Ac();
                // Cihazla gerçekten konuş: port açık olsa da cihaz kapalı/karışık olabilir.
                Gonder(Tags.Echo, new Members(), "Yazar kasa bağlantı denetimi (echo)", Zaman);
            }
            catch (KasaHatasi h) when (h.Baglanti) { Bozuk = true; throw; }
            catch (Exception e) when (!(e is KasaHatasi)) { Bozuk = true; throw new KasaHatasi("Yazar kasaya bağlanılamadı (" + e.Message + ").", baglanti: true); }

            // Echo has already succeeded at this point, so a connection-type failure while
            // changing mode is reported as the device being stuck in a service menu, not as a
            // broken link.
            try { SatisModu(); }
            catch (KasaHatasi h) when (h.Baglanti) { throw ServisModu(); }
            Bozuk = false;
        }

        private static KasaHatasi ServisModu() => new KasaHatasi(
            "Yazar kasa servis modunda ya da bir menüde: cihazda 29. SERVİS KONUMUNDAN ÇIK ile çıkıp ana menüye dönün (ekranda mesaj varsa bir tuşa basın).",
            baglanti: false, kod: 1072);
        /// <summary>
        /// _acik is cleared even if closing throws, so the next Baglan always reopens the port.
        /// </summary>
        public void Birak() { try { Kapat(); } catch { /* port zaten kapalı, önemli değil */ } finally { _acik = false; } }

        /// <summary>
        /// Mali fiş kesmek için yazar kasanın satış modunda olması gerek (EcrMode '02').
        /// Değilse ayarlardaki kasiyerle giriş yapılır, olmazsa satış moduna geçiş istenir.
        /// </summary>
        private void SatisModu()
        {
            // A missing or unparsable EcrMode counts as "already in sales mode" here and after
            // each retry below.
            var p = Gonder(Tags.Ping, new Members(), "Yazar kasa durumu (ping)", Zaman);
            if (Sayi(p.EcrMode) is null or 2) return;

            if (!string.IsNullOrWhiteSpace(_ayar.KasiyerNo))
            {
                // A cashier login alone may switch the device to sales mode. The explicit mode
                // change below is only tried if it does not.
                KasiyerGirisi(_ayar.KasiyerNo.Trim(), _ayar.KasiyerSifre ?? "");
                if (Sayi(Gonder(Tags.Ping, new Members(), "Yazar kasa durumu (ping)", Zaman).EcrMode) is null or 2) return;
            }

            var istek = new Members { EcrMode = "02" };
            // The error text quotes the mode from the first ping, not from the ping after login.
            Gonder(Tags.ChangeMode, istek, "Yazar kasa satış moduna alınamadı (mod " + p.EcrMode + ")", Zaman);
            var durum = Gonder(Tags.Ping, new Members(), "Yazar kasa durumu (ping)", Zaman);
            // This throws only when a mode is reported and it is not 2. No mode at all is
            // accepted.
            if (Sayi(durum.EcrMode) is { } m && m != 2)
                throw new KasaHatasi("Yazar kasa satış moduna geçmedi (mod " + durum.EcrMode + "); paygo-kopru.json'da kasiyer_no/kasiyer_sifre doğru mu?", baglanti: false, kod: 4);
        }

        /// <summary>Yazar kasa bağlantısını açıp cihazla eşleme yapar.</summary>
        public void Esle()
        {
            Ac();
            // Pairing waits for someone at the device, so it gets 90 s instead of the default.
            Gonder(Tags.Pairing, new Members(), "Eşleme", 90000);
        }

        /// <summary>Ping'den özet bilgi: uygulama, mali no, Z, son fiş, mod, kasiyer.</summary>
        public string Bilgi()
        {
            var p = Gonder(Tags.Ping, new Members(), "Ping");
            return $"Uygulama {p.AppVersion} · mali no {p.FiscalId} · Z {p.ZNum} · son fiş {p.ReceiptNum} · mod {p.EcrMode} · kasiyer {p.CashierId}";
        }

        /// <summary>Cihazda tanımlı KDV oranları.</summary>
        public string KdvOranlari() =>
            Gonder(Tags.GetVatRates, new Members(), "KDV oranları").VatRates ?? "";

        /// <summary>Cihazdaki kısım listesi.</summary>
        public string KisimListesi() => Metin(Gonder(Tags.DeptInfo, new Members(), "Kısım listesi").DepartmentInfo);
        /// <summary>Tanımlı yemek kartı uygulamaları.</summary>
        public string YemekKartlari() => Metin(Gonder(Tags.GetConfigure, new Members(), "Yemek kartı listesi").MealAppList);

        /// <summary>
        /// KDV oranı → kısım numarası eşlemesi; her oran için listedeki ilk kısım alınır.
        /// </summary>
        public IReadOnlyDictionary<int, int> Kisimlar()
        {
            var sonuc = new Dictionary<int, int>();
            foreach (var satir in KisimListesi().Split('\n'))
            {
                // This matches lines like "3. ... %10", giving kısım 3 for VAT rate 10. Lines in
                // any other shape are ignored.
                var m = Regex.Match(satir, @"^\s*(\d+)\..*%(\d+)\s*$");
                // The first kısım listed for a rate wins. Later kısım lines with the same rate are
                // skipped.
                if (m.Success && !sonuc.ContainsKey(int.Parse(m.Groups[2].Value)))
                    sonuc[int.Parse(m.Groups[2].Value)] = int.Parse(m.Groups[1].Value);
            }
            return sonuc;
        }

        public void KasiyerGirisi(string no, string sifre)
        {
            Gonder(Tags.CashierLogin, new Members { CashierId = no, CashierPwd = sifre }, "Kasiyer girişi");
        }

        /// <summary>Cihazda açık belge var mı; açıksa fiş numarası ve kalan tutar da sorgulanır.</summary>
        public Belge AcikBelge()
        {
            var p = Gonder(Tags.Ping, new Members(), "Yazar kasa durumu (ping)");
            var durum = Durum(p.TranStatus);
            uint? zNo = null; long? kalanKurus = null;
            // An empty Belge is built only to reuse its AcikMi rule on this status.
            if (new Belge(durum, null, null, null, "").AcikMi)
            {
                try
                {
                    var f = Gonder(Tags.QueryPairing, new Members(), "Açık belge sorgusu");
                    // _sonIletisim holds the library return code of the last command. If it is
                    // non-zero, the fields in the reply may be left over from an earlier exchange.
                    if (_sonIletisim == 0) // cihaz cevap vermediyse eski değerler okunmasın
                    { zNo = Fis(f.ReceiptNum); kalanKurus = Kurus(f.RemainAmount); }
                }
                catch (KasaHatasi h) when (!h.Baglanti) { /* belge bilgisi alınamadı; durum yine de belli */ }
            }
            // The third Belge value is always null here. The Z slot is filled from ReceiptNum of
            // the open-document query.
            return new Belge(durum, zNo, null, kalanKurus, $"{p.TranStatus} ({durum})");
        }

        /// <summary>Fiş açar; (Z, fiş) numarasını döndürür.</summary>
        public (uint Z, uint Fis) BelgeAc(FaturaBelgesi belge = null)
        {
            var istek = new Members();
            // Members is passed by ref so the fields set by BelgeAlanlari stay on this local copy.
            BelgeAlanlari(ref istek, belge);
            var cevap = Gonder(Tags.IssueReceipt, istek, "Fiş açılamadı");
            var z = Fis(cevap.ZNum);
            // The receipt number is read only when a Z number came back. Either one missing counts
            // as a broken exchange.
            var fis = z == null ? null : Fis(cevap.ReceiptNum);
            if (z == null || fis == null)
                throw new KasaHatasi("Fiş açıldı ama Z/fiş numarası gelmedi (Z '" + cevap.ZNum + "', fiş '" + cevap.ReceiptNum + "').", baglanti: true);
            return (z.Value, fis.Value);
        }

        /// <summary>Fatura bilgilerini yazar kasa belge alanlarına yazar; fatura yoksa arşiv fişi.</summary>
        private static void BelgeAlanlari(ref Members istek, FaturaBelgesi belge)
        {
            // When there is no invoice, "00" stands. With an invoice, the type is overwritten
            // below.
            istek.DocumentType = "00"; // arşiv fişi
            if (belge != null)
            {
                istek.DocumentType = belge.Tip == "EARSIV" ? "03"
                    : belge.Tip == "EFATURA" ? "02" : "01"; // 01: kâğıt fatura
                istek.Vkn = belge.Vkn;
                istek.DispatchNote = "00";
                // otomatik no (numarasız fatura) veya manuel seri + sıra.
                istek.IsLaterOn = string.IsNullOrEmpty(belge.FaturaNo) ? "01" : "00";
                if (!string.IsNullOrEmpty(belge.FaturaNo))
                {
                    istek.BillSerialNo = belge.FaturaNo;
                    // If no order number is given, "1" is sent.
                    istek.OrderNo = string.IsNullOrEmpty(belge.SiparisNo) ? "1" : belge.SiparisNo;
                }
            }
        }

        /// <summary>Kalemleri açık fişe tek toplu komutla ekler.</summary>
        public void KalemlerEkle(IReadOnlyList<FisKalemi> kalemler)
        {
            var istek = new Members();
            KalemAlanlari(ref istek, kalemler);
            Gonder(Tags.BeginReceiptBatch, istek, "Kalemler eklenemedi");
        }

        /// <summary>
        /// Tüm akış (fiş açma, kalemler, ödeme, kapatma) tek Transaction komutunda.
        /// </summary>
        public (uint? Z, uint? Fis) TekSeferde(FaturaBelgesi belge, IReadOnlyList<FisKalemi> kalemler, OdemeTipi tip, long kurus, string yemekKodu, string fisSonu, TimeSpan sure)
        {
            var istek = new Members();
            BelgeAlanlari(ref istek, belge);
            KalemAlanlari(ref istek, kalemler);
            // This throws for a meal-card payment with no application code, before anything is
            // sent.
            istek.PaymentType = OdemeKodu(tip, yemekKodu);
            istek.Amount = kurus.ToString();
            istek.CurrencyFlag = "00";
            istek.FreeText = FisSonu(fisSonu);
            // Gonder hands every reply to this callback before it checks for errors. So when the
            // transaction fails, son still holds the last step the device confirmed.
            Members son = default;  // ara adımlardan gelen son cevap
            Members cevap;
            try
            {
                // The transaction gets at least Zaman, or longer if the caller asks for it.
                cevap = Gonder(Tags.Transaction, istek, "Satış", (int)Math.Max(Zaman, sure.TotalMilliseconds), c => son = c);
            }
            catch (KasaHatasi h)
            {
                // Hata metni, akışın hangi adımda kaldığına göre adlandırılır.
                var (adim, olay) = Adim(son.ResponsedTag);
                // Most Gonder messages start with the ne text ("Satış"). Cutting it off and putting the
                // step name first turns "Satış: zaman aşımı" into "Ödeme alınamadı: zaman aşımı";
                // the DF6F 1 and 30 messages don't, so they are kept whole after the step name.
                var metin = h.Message.StartsWith("Satış") ? h.Message.Substring("Satış".Length) : ": " + h.Message;
                throw new KasaHatasi(olay + metin, h.Baglanti, h.Kod) { Adim = adim };
            }
            // A reply with no error code but not ending on TransactionAck means the flow stopped
            // part-way. The step is named from that last reply.
            if (cevap.ResponsedTag != Tags.TransactionAck)
                throw new KasaHatasi($"Satış yazar kasada yarım kaldı (son cevap {cevap.ResponsedTag}).", baglanti: true)
                { Adim = Adim(cevap.ResponsedTag).Adim };
            long? kalan = Kurus(cevap.RemainAmount);
            // A missing remaining amount counts as fully paid. Only a positive remainder fails the
            // close.
            if (kalan is > 0) throw new KasaHatasi($"Fiş kapatılamadı: ödenmemiş {(decimal)kalan / 100:0.00} TL var.") { Adim = "kapat" };
            return (Fis(cevap.ZNum), Fis(cevap.ReceiptNum));
        }

        /// <summary>
        /// Transaction akışının son cevabından adım ipucu ve hata metninin başı.
        /// </summary>
        private static (string Adim, string Olay) Adim(Tags cevap) => cevap switch
        {
            Tags.BeginReceiptAck => ("ac", "Fiş açılamadı"),
            Tags.AddItemsToReceiptAck => ("kalem", "Kalemler eklenemedi"),
            Tags.ChargePaymentAckRspn => ("odeme", "Ödeme alınamadı"),
            Tags.CloseReceiptAck => ("kapat", "Fiş kapatılamadı"),
            _ => (null, "Satış"),
        };

        /// <summary>Açık belge yoksa Z ve sıradaki fiş numarası; açık belge varsa ya da numara gelmediyse null.</summary>
        public (uint Z, uint Sonraki)? SiradakiFis()
        {
            var p = Gonder(Tags.Ping, new Members(), "Yazar kasa durumu (ping)");
            var durum = Durum(p.TranStatus);
            // While a document is open, the counters would describe the running receipt, so null
            // is returned instead.
            if (new Belge(durum, null, null, null, "").AcikMi) return null;
            var z = Fis(p.ZNum);
            if (z == null) return null;
            var fis = Fis(p.ReceiptNum);
            if (fis == null) return null;
            return (z.Value, fis.Value);
        }

        /// <summary>Kalemleri toplu kalem alanına (BatchItemsDetail) yazar; bir fişte 1-100 kalem.</summary>
        private static void KalemAlanlari(ref Members istek, IReadOnlyList<FisKalemi> kalemler)
        {
            // Both empty and over-100 lists are refused before anything reaches the device.
            if (kalemler.Count > 100 || kalemler.Count == 0)
                throw new KasaHatasi($"Yazar kasa bir fişte 1-100 kalem alıyor (bu satışta {kalemler.Count}).", baglanti: false);
            var sb = new StringBuilder();
            for (int i = 0; i < kalemler.Count; i++)
            {
                var k = kalemler[i];
                // Each item is a block of "Key:value\n" lines ending in '\r', and the whole list
                // ends with "\n\n". Keys with nothing after the colon are sent empty on purpose.
                sb.Append("No:").Append(i + 1).Append('\n')
                  .Append("ProType:A2\n")
                  .Append("DepId:").Append(k.Kisim.ToString("00")).Append('\n')
                  .Append("PLUId:\n")
                  .Append("NONTAXId:\n")
                  .Append("CollId:00\n")
                  .Append("Quantity:").Append((k.Adet * 1000L).ToString().PadLeft(8, '0')).Append('\n')
                  .Append("UnitPrice:").Append(k.BirimKurus.ToString().PadLeft(12, '0')).Append('\n')
                  .Append("Barcode:\n")
                  .Append("Rate:\n")
                  .Append("ItemName:").Append(Hex(Kirp(k.Ad.Trim().Length == 0 ? "Ürün" : k.Ad.Trim()))).Append('\n')
                  .Append("Amount:\n")
                  .Append("TranId:\n")
                  .Append("FreeText:\n")
                  .Append('\r');
            }
            sb.Append("\n\n");
            istek.BatchItemsCount = kalemler.Count.ToString();
            istek.BatchItemsDetail = sb.ToString();
        }

        /// <summary>Açık fişe tek kalem ekler.</summary>
        public void KalemEkle(string ad, long birimKurus, int adet, int kisim)
        {
            var istek = new Members
            {
                ProcessType = "A2",
                DepartmentId = kisim.ToString("00"),
                UnitPrice = birimKurus.ToString().PadLeft(12, '0'),
                Quantity = (adet * 1000L).ToString().PadLeft(8, '0'),
                ItemName = Hex(Kirp(ad.Trim().Length == 0 ? "Ürün" : ad.Trim())),
            };
            // The raw, uncut name goes into the error text so the cashier can see which item
            // failed.
            Gonder(Tags.BeginReceiptOne, istek, "Kalem eklenemedi (" + ad + ")");
        }

        /// <summary>Açık fişin ara toplamı.</summary>
        public long AraToplam() => AraToplamFis().Tutar;

        /// <summary>
        /// Ara toplam ve açık fişin (Z, fiş) numaraları.
        /// </summary>
        public (long Tutar, uint? Z, uint? Fis) AraToplamFis()
        {
            // "A7" on the single-item command asks for the subtotal instead of adding an item.
            var istek = new Members { ProcessType = "A7" };
            var cevap = Gonder(Tags.BeginReceiptOne, istek, "Ara toplam alınamadı");
            // SubTotalAmonut is spelled as the library defines it. Amount is the fallback when it
            // is empty.
            var tutar = Kurus(cevap.SubTotalAmonut) ?? Kurus(cevap.Amount)
                ?? throw new KasaHatasi("Ara toplam alınamadı: cevapta tutar yok.", baglanti: false);
            // İletişim hatasında cevaptaki fiş numaraları eski değer olabilir; kullanılmasın.
            return (tutar, _sonIletisim == 0 ? Fis(cevap.ZNum) : null, _sonIletisim == 0 ? Fis(cevap.ReceiptNum) : null);
        }

        /// <summary>
        /// Ödeme alır; kalan tutarı (kuruş) döndürür, 0 ise ödeme tamam.
        /// </summary>
        public long Ode(OdemeTipi tip, long kurus, TimeSpan sure, string yemekKodu = null)
        {
            var istek = new Members { PaymentType = OdemeKodu(tip, yemekKodu), Amount = kurus.ToString(), CurrencyFlag = "00" };
            var cevap = Gonder(Tags.ChargePayment, istek, "Ödeme alınamadı", (int)Math.Max(Zaman, sure.TotalMilliseconds));
            // If no remaining amount is reported, the payment is treated as complete (0).
            return Kurus(cevap.RemainAmount) ?? 0;
        }

        /// <summary>
        /// Ödeme tipi kodu; yemek kartında seçilen uygulamanın kodu, bilinmeyen tiplerde nakit.
        /// </summary>
        private static string OdemeKodu(OdemeTipi tip, string yemekKodu) => tip switch
        {
            OdemeTipi.Kart => "02",
            OdemeTipi.Havale => "04",
            OdemeTipi.AcikHesap => "07",
            OdemeTipi.Yemek => yemekKodu ?? throw new KasaHatasi("Yemek kartı uygulaması seçilmedi."),
            _ => "01",
        };

        /// <summary>
        /// Yemek kartı uygulamaları (kod, ad); ilk satır başlık, kodlar 08'den başlar.
        /// </summary>
        public IReadOnlyList<(string Kod, string Ad)> YemekUygulamalari()
        {
            // Line i (from 1) gets code i+7, so the first line after the header is "08". Blank
            // lines are skipped but still use up a number, which keeps codes tied to device
            // positions.
            var satirlar = YemekKartlari().Replace("\r", "").Split('\n');
            var liste = new List<(string, string)>();
            for (int i = 1; i < satirlar.Length; i++)
                if (satirlar[i].Trim().Length > 0) liste.Add(((i + 7).ToString("00"), satirlar[i].Trim()));
            return liste;
        }

        /// <summary>Açık fişi yazar kasada iptal eder (ödeme alınmamış olmalı).</summary>
        public void BelgeIptal() => Gonder(Tags.CancelReceipt, new Members(), "Fiş iptal edilemedi");

        /// <summary>Fişi kapatır; ödenmemiş tutar kaldıysa hata verir.</summary>
        public void BelgeKapat(string fisSonu = null)
        {
            // A null note becomes the empty-note form "010100".
            var istek = new Members { FreeText = FisSonu(fisSonu) };
            var cevap = Gonder(Tags.CloseReceipt, istek, "Fiş kapatılamadı");
            long? kalan = Kurus(cevap.RemainAmount);
            // This is the same check as in TekSeferde, but without a step name.
            if (kalan is > 0) throw new KasaHatasi($"Fiş kapatılamadı: ödenmemiş {(decimal)kalan / 100:0.00} TL var.");
        }

        /// <summary>
        /// Fiş sonu notu alanı: boşsa "010100", değilse bayt sayısı ve Hex kodlu metin.
        /// </summary>
        private static string FisSonu(string fisSonu)
        {
            var m = (fisSonu ?? "").Trim();
            // The text is cut to 13 characters first, and any trailing space left by the cut is
            // removed.
            if (m.Length > FisSonuKarakter) m = m.Substring(0, FisSonuKarakter).TrimEnd();
            var b = Encoding.UTF8.GetByteCount(m);
            // The length is the UTF-8 byte count in two lowercase hex digits. For example, "Çay"
            // becomes "0103" + "04" + "C3876179".
            return m.Length == 0 ? "010100" : "0103" + b.ToString("x2") + Hex(m);
        }

        /// <summary>Z/X rapor metni; rapor için yönetici moduna geçilir, sonra satış moduna dönülür.</summary>
        public string Rapor(bool z)
        {
            // "200000" asks for a Z report and "100000" for an X report.
            var istek = new Members { ReportType = z ? "200000" : "100000" };
            Mod("03", "Yazar kasa yönetici moduna alınamadı");
            // Reports can take long to print, so they get 120 s.
            try { return Metin(Gonder(Tags.ReportFiscal, istek, z ? "Z raporu alınamadı" : "X raporu alınamadı", 120000).ReportSoftCopy); }
            finally
            {
                // The switch back to sales mode runs even if the report fails. A failure here is
                // swallowed so the report text (or the report's own error) still reaches the
                // caller.
                try { Mod("02", "Yazar kasa satış moduna dönemedi"); }
                catch (KasaHatasi) { /* rapor zaten alındı */ }
            }
        }

        /// <summary>Yazar kasa mod geçişi: 02 satış, 03 yönetici.</summary>
        private void Mod(string mod, string ne) => Gonder(Tags.ChangeMode, new Members { EcrMode = mod }, ne);

        /// <summary>
        /// Kapalı bir fişin kopyası (Z, fiş numarasıyla) ve durumu.
        /// </summary>
        public (string Durum, string Metin) FisKopyasi(uint z, uint fis)
        {
            // Z is padded to 4 digits and the receipt to 6. For example, 5 and 42 become "0005"
            // and "000042".
            var istek = new Members { ZNum = z.ToString().PadLeft(4, '0'), ReceiptNum = fis.ToString().PadLeft(6, '0') };
            var cevap = Gonder(Tags.ReadReceiptCopy, istek, "Fiş sorgusu", 60000);
            return ($"{cevap.TranStatus} ({Durum(cevap.TranStatus)})", Metin(cevap.ReportSoftCopy));
        }
        public BelgeDurumu FisDurumu(uint z, uint fis)
        {
            var istek = new Members { ZNum = z.ToString().PadLeft(4, '0'), ReceiptNum = fis.ToString().PadLeft(6, '0') };
            try
            {
                var cevap = Gonder(Tags.ReadReceiptCopy, istek, "Fiş sorgusu", 60000);
                var durum = Durum(cevap.TranStatus);
                // Only a closed receipt can be shown as cancelled. The cancellation is found in
                // the printed copy text, not in the status code.
                return durum == BelgeDurumu.Kapali && IptalMi(Metin(cevap.ReportSoftCopy)) ? BelgeDurumu.Iptal : durum;
            }
            catch (KasaHatasi h) when (h.Kod == 236) { return BelgeDurumu.Yok; } // bu fiş numarası hiç olmadı
        }

        /// <summary>Kapalı fiş kopyasında iptal fişi imzası.</summary>
        private static bool IptalMi(string kopya)
        {
            // The tr-TR culture turns "i" into "İ", so lowercase "fiş iptal" matches the first
            // form. The second form covers text printed in plain ASCII capitals.
            var m = kopya.ToUpper(new CultureInfo("tr-TR"));
            return m.Contains("FİŞ İPTAL") || m.Contains("FIS IPTAL");
        }

        // ---- PCPOSOKC çağrıları ----

        public void Dispose() => Kapat();

        private void Ac()
        {
            Kapat();
            // Library logging is switched on with an empty path on every open.
            DLL.SetLogStatus(true, "");
            DLL.SetDeviceInfo(_ayar.Firma, _ayar.Model, _ayar.Surum);
            int r = _ayar.Tcp
                ? DLL.OpenCommEx(COMMTYPE.CommTCP, "", _ayar.Adres, _ayar.AdresPortu, 60)
                : DLL.OpenCommEx(COMMTYPE.CommSerial, _ayar.Port, "", 0, 60);
            // Any non-zero return from opening is a connection failure, and _acik stays false.
            if (r != 0)
                throw new KasaHatasi($"Yazar kasaya bağlanılamadı ({_ayar.Nereye}, {Iletisim(r)}). Kablo takılı, port doğru mu, başka program portu kullanıyor mu?", baglanti: true);
            _acik = true;
        }

        private void Kapat()
        {
            if (!_acik) return;
            // _acik is cleared only after CloseComm returns. If it throws, the flag stays true.
            DLL.CloseComm();
            _acik = false;
        }

        private Members Gonder(Tags tag, Members istek, string ne, int ms = Zaman, Action<Members> cevapAl = null)
        {
            Members cevap = default;
            int r;
            // _sonIletisim is updated before the reply is looked at, so it always reflects the
            // latest exchange, even one that then throws.
            try { r = DLL.SendCmdToDeviceCustomTimeout(tag, ref istek, ref cevap, ms); _sonIletisim = r; }
            catch (Exception e) when (!(e is KasaHatasi))
            { throw new KasaHatasi($"{ne}: kütüphane hatası ({e.Message}).", baglanti: true); }
            Izle(tag, r, istek, cevap); // tanılama izi (paygo-kopru-iz.log)
            // Cihaz ret kodu InternalErrNum'da ya da, o yoksa, DF6F.ErrRespCode'da gelir.
            if (cevapAl != null) cevapAl(cevap);
            // InternalErrNum takes precedence. If it is present, DF6F is never looked at, even
            // when the value is 0.
            if (Sayi(cevap.InternalErrNum) is { } k)
            {
                if (k == 0) return cevap;
                // Only 65 (not sent) and 67 (timeout) count as connection errors. The Kod is the
                // PayGo number itself.
                throw new KasaHatasi($"{ne}: {Aciklama(k)} (PayGo {k}).", baglanti: k is 65 or 67, kod: k);
            }
            if (Sayi(cevap.groupDF6F.ErrRespCode) is { } hataKodu)
            {
                switch (hataKodu)
                {
                    case 0: return cevap;
                    case 1: throw new KasaHatasi("Yazar kasa cevap vermiyor: servis menüsü açıksa 29. SERVİS KONUMUNDAN ÇIK ile çıkın; ekranda mesaj varsa bir tuşa basın; cihaz ana menüdeyse bağlantı kopmuş, yeniden eşleme gerekiyor (Yazar Kasa → Eşle).", baglanti: false, kod: 1001);
                    case 30: throw new KasaHatasi("Yazar kasa bağlantısı koptu: yeniden eşleme gerekiyor (Yazar Kasa → Eşle).", baglanti: false, kod: 1030);
                    // DF6F codes are moved up by 1000 so they do not clash with PayGo codes in
                    // Kod, for example 30 becomes 1030.
                    default: throw new KasaHatasi($"{ne}: yazar kasa GMP3 hatası {cevap.groupDF6F.ErrRespCode}.", baglanti: false, kod: 1000 + hataKodu);
                }
            }
            // A reply with neither error field is treated as no reply at all. The library return
            // code is named in the message.
            throw new KasaHatasi($"{ne}: yazar kasadan cevap gelmedi ({Iletisim(r)}).", baglanti: true);
        }

        /// <summary>Giden ve gelen alanları tanılama için iz dosyasına yazar; dosya 2 MB'ı geçince eskiye taşınır.</summary>
        private static void Izle(Tags tag, int r, Members istek, Members cevap)
        {
            try
            {
                var sb = new StringBuilder($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {tag} r={r} → {cevap.ResponsedTag}");
                Alanlar(sb, " >", istek);
                Alanlar(sb, " <", cevap);
                sb.Append(" < DF6F.ErrRespCode=").Append(cevap.groupDF6F.ErrRespCode);
                var yol = Path.Combine(Ayarlar.KasaKlasoru(), "paygo-kopru-iz.log");
                // Once the file passes 2,000,000 bytes, it is copied over any earlier ".eski" and
                // emptied, so at most about two files' worth is kept.
                if (File.Exists(yol) && new FileInfo(yol).Length > 2_000_000) { File.Copy(yol, yol + ".eski", true); File.WriteAllText(yol, ""); }
                File.AppendAllText(yol, sb.AppendLine().ToString(), Encoding.UTF8);
            }
            catch { /* tanılama ne olursa olsun işi aksatmaz */ }
        }

        private static void Alanlar(StringBuilder sb, string yon, Members m)
        {
            // Only non-empty string fields are logged, each cut to 80 characters. Bulky texts and
            // the cashier password are always left out.
            foreach (var f in typeof(Members).GetFields())
                if (f.FieldType != typeof(string) || f.GetValue(m) is not string d || d.Length == 0
                    || f.Name is "ReportSoftCopy" or "DepartmentInfo" or "BatchItemsDetail" or "CashierPwd")
                    continue;
                else sb.Append(yon).Append(f.Name).Append('=').Append(d.Length > 80 ? d.Substring(0, 80) + "…" : d);
        }

        /// <summary>
        /// PayGo hata kodu → Türkçe açıklama; bilinmeyenlerde kütüphanenin açıklaması.
        /// </summary>
        private static string Aciklama(int kod) => kod switch
        {
            1 => "işlem başarısız (kart reddedildi ya da cihazda iptal edildi)",
            2 => "kâğıt bitti; kâğıt takın, ekranda mesaj varsa cihazda bir tuşa basın",
            3 or 12 => "cihaz yönetici modunda olmalı",
            4 or 11 => "cihaz satış modunda olmalı",
            5 => "önce echo gerekli (bağlantı yenilenmeli)",
            6 => "ödenmemiş tutar var",
            9 or 220 => "cihazda açık bir belge var; cihazda tamamlayın ya da iptal edin",
            10 or 208 or 219 => "kasiyer girişi yapılmamış",
            13 or 250 or 251 => "eşleme gerekli: paygo-kopru.exe --esle",
            65 => "gönderilemedi",
            67 => "zaman aşımı",
            203 => "kasiyer şifresi yanlış (Mali Fişler → Yazar kasa kurulumu)",
            207 => "Z raporu alınmalı",
            218 => "günlük fiş sınırı aşıldı",
            221 or 228 => "kısım cihazda tanımlı değil (paygo-kopru.json → kisimlar)",
            225 => "fiş tutar sınırı aşıldı; fatura kesilmeli",
            244 or 257 or 258 => "banka işlemi başarısız",
            256 => "KDV tanımlı değil",
            269 => "işlem cihazda iptal edildi",
            270 => "cihazda zaman aşımı",
            272 => "ödeme tipi geçersiz",
            _ => Utils.GetErrExplain(kod),
        };

        /// <summary>
        /// Return codes the ECR_ERRORS enum does not know are shown as plain numbers.
        /// </summary>
        private static string Iletisim(int r) => Enum.IsDefined(typeof(ECR_ERRORS), r) ? ((ECR_ERRORS)r).ToString() : r.ToString();

        /// <summary>
        /// Cihazın işlem durumu kodundan belge durumu; tanınmayan kodda Bilinmiyor.
        /// </summary>
        private static BelgeDurumu Durum(string s) => Sayi(s) is { } d && Enum.IsDefined(typeof(BelgeDurumu), d) ? (BelgeDurumu)d : BelgeDurumu.Bilinmiyor;

        /// <summary>
        /// Surrounding spaces are allowed. Text that is null or not a number gives null instead of
        /// throwing.
        /// </summary>
        private static int? Sayi(string s) => int.TryParse((s ?? "").Trim(), out var v) ? v : (int?)null;
        private static uint? Fis(string s) => uint.TryParse((s ?? "").Trim(), out var v) ? v : (uint?)null;

        /// <summary>Tutar metnindeki rakamlardan kuruş; rakam yoksa null.</summary>
        private static long? Kurus(string s)
        {
            // All non-digit characters are dropped, so "12,50" and "1250" both give 1250 kuruş. A
            // digit string too long for a long gives null.
            var rakamlar = new StringBuilder();
            foreach (var c in s ?? "")
                if (char.IsDigit(c)) rakamlar.Append(c);
            return rakamlar.Length > 0 && long.TryParse(rakamlar.ToString(), out var v) ? v : (long?)null;
        }

        /// <summary>Kütüphaneden gelen metni UTF-8 olarak yeniden çözer.</summary>
        private static string Metin(string s) => s == null ? "" : Encoding.UTF8.GetString(Encoding.Default.GetBytes(s));

        /// <summary>Kalem adını en çok <see cref="AdBayt"/> UTF-8 bayta kırpar.</summary>
        private static string Kirp(string ad)
        {
            var sb = new StringBuilder(); var bayt = 0;
            foreach (var harf in ad)
            {
                // Bytes are counted one char at a time, and the loop stops at the first char that
                // would go past the limit. It never cuts in the middle of a letter.
                var b = Encoding.UTF8.GetByteCount(harf.ToString());
                if (bayt + b > AdBayt) break;
                sb.Append(harf); bayt += b;
            }
            return sb.ToString();
        }

        private static string Hex(string s)
        {
            var r = new StringBuilder();
            // The output is uppercase and two digits per byte, so the hex is always twice the
            // UTF-8 byte count.
            foreach (var b in Encoding.UTF8.GetBytes(s)) r.Append(b.ToString("X2"));
            return r.ToString();
        }
    }
}
