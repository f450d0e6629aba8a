/*
 * Drives paygo-kopru.exe end to end through KopruSureci: each test sends one JSON line or a flag
 * argument, then checks the reply line, the settings files and the stub register's receipt roll.
 * xUnit makes a new class instance for each test, so each test gets its own KopruSureci and its
 * own temporary folder. Most tests call Hazir first to set up tcp and pairing. Dispose stops the
 * `--sunucu` process and deletes the folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using KopruOrtak;
using Xunit;

namespace PaygoKopru.Tests
{
    /// <summary>paygo-kopru.exe'nin kendisi, mono altında; arkada yer tutucu PayGo yazar kasası.</summary>
    public sealed class KopruTestleri : IDisposable
    {
        /// <summary>
        /// The exe is found by replacing the tests/PaygoKopru.Tests segment of this test's output
        /// folder with the bridge project folder.
        /// </summary>
        private readonly KopruSureci _kopru = new KopruSureci("PaygoKopru.Tests", "Solralia.Restoran.OkcKopru.Paygo", "paygo-kopru.exe");
        /// <summary>
        /// The stub writes paygo-rulo.txt relative to its working directory, and the test reads the
        /// roll from Ayar/paygo, as it does KAGIT-YOK.
        /// </summary>
        private string Rulo => File.ReadAllText(Path.Combine(_kopru.Ayar, "paygo", "paygo-rulo.txt"));

        /// <summary>
        /// 2 × 1250 + 1 × 500 = 3000 kuruş, equal to tutar_kurus, so the single NAKIT payment
        /// covers the whole receipt and the roll ends with TOPLAM 30.00.
        /// </summary>
        internal const string Satis = "{\"komut\":\"satis\",\"is\":{\"referans\":\"R1\",\"tutar_kurus\":3000,\"odeme_tipi\":\"NAKIT\",\"kalemler\":[{\"ad\":\"Çay\",\"adet\":2,\"birim_kurus\":1250,\"kdv\":10},{\"ad\":\"Su\",\"adet\":1,\"birim_kurus\":500,\"kdv\":20}]}}";

        private string Kopru(string satir, params string[] argumanlar) => _kopru.Calistir(satir, argumanlar);

        /// <summary>
        /// The payments given must add up to 3000: the stub refuses to close a receipt that still
        /// has a remainder (error 6).
        /// </summary>
        private static string Karma(string referans, string odemeler) =>
            Satis.Replace("R1", referans).Replace("\"NAKIT\"", "\"KARMA\",\"odemeler\":[" + odemeler + "]");

        /// <summary>tcp ve ip ile kurulup eşlenmiş kasa.</summary>
        private void Hazir(string ek = "")
        {
            // The text in ek is inserted inside kurulum, next to ip. Pairing is needed because the
            // stub answers internal error 13 to every command except Pairing until PAYGO.ECR
            // exists.
            Assert.StartsWith("{\"durum\":\"kesildi\"", Kopru("{\"komut\":\"kur\",\"kurulum\":{\"baglanti\":\"tcp\",\"ip\":\"127.0.0.1\"" + ek + "}}"));
            Assert.Equal("{\"durum\":\"kesildi\",\"metin\":\"Yazar kasa eşlendi.\"}", Kopru("", "--esle"));
        }

        [Fact]
        public void Kur_ayari_yazar_esle_eslestirir_durum_kasayi_gosterir_portsuz_ayar_hata()
        {
            // With baglanti usb, --durum must give the USB not-found error; only after that is the
            // tcp setting written.
            Kopru("{\"komut\":\"kur\",\"kurulum\":{\"baglanti\":\"usb\"}}");
            Assert.Equal("{\"durum\":\"hata\",\"hata\":\"Yazar kasa USB'de bulunamadı: kablo takılı ve cihaz açık mı?\"}", Kopru("", "--durum"));

            Hazir(",\"kasiyer_no\":\"1\"");
            var ayar = File.ReadAllText(Path.Combine(_kopru.Ayar, "paygo-kopru.json"));
            Assert.Contains("\"baglanti\":\"tcp\"", ayar);
            Assert.Contains("\"ip\":\"127.0.0.1\"", ayar);
            Assert.Contains("\"kasiyer_no\":\"1\"", ayar);
            var durum = Kopru("", "--durum");
            // The version and mali no are fixed values from the stub's Ping, the department text
            // from DeptInfo, and MULTINET from GetConfigure.
            Assert.Contains("Uygulama PCPOSOKC yer tutucu 1.0 · mali no PG00000001", durum);
            Assert.Contains("2. YEMEK %10", durum);
            Assert.Contains("MULTINET", durum);
        }

        [Fact]
        public void Satis_keser_ayni_satir_ikinci_fis_kesmez_sonuc_sor_bulur()
        {
            Hazir();
            var cevap = Kopru(Satis);
            Assert.Equal("{\"durum\":\"kesildi\",\"fis_no\":\"1\",\"z_no\":\"1\"}", cevap);
            // The repeated line with the same referans R1 gets the same reply, and the roll still
            // holds a single FİŞ NO, so no second receipt is opened.
            Assert.Equal(cevap, Kopru(Satis));
            Assert.Single(Regex.Matches(Rulo, "FİŞ NO"));
            Assert.Equal(cevap, Kopru("{\"komut\":\"sonuc-sor\",\"referans\":\"R1\"}"));
            // A referans that was never sold gives durum yok.
            Assert.Equal("{\"durum\":\"yok\"}", Kopru("{\"komut\":\"sonuc-sor\",\"referans\":\"R9\"}"));
        }

        [Fact]
        public void Karma_ve_yemek_kapanir_bilinmeyen_yemek_karti_ve_dokuz_haneli_vkn_hata()
        {
            Hazir();
            Assert.Contains("\"fis_no\":\"1\"", Kopru(Karma("R1", "{\"tip\":\"NAKIT\",\"tutar_kurus\":1000},{\"tip\":\"KART\",\"tutar_kurus\":2000}")));
            // Payments are printed in the order sent, then TOPLAM: 10.00 + 20.00 = 30.00.
            Assert.Contains("NAKİT  10.00\nKART  20.00\nTOPLAM 30.00", Rulo);
            // "Multinet Kart" ends up as the stub's MULTINET card, whose payment type code is 8 +
            // its list index (8).
            Assert.Contains("\"fis_no\":\"2\"", Kopru(Satis.Replace("R1", "R2").Replace("\"NAKIT\"", "\"YEMEK\",\"odemeler\":[{\"tip\":\"YEMEK\",\"tutar_kurus\":3000,\"ad\":\"Multinet Kart\"}]")));
            Assert.Contains("MULTINET  30.00", Rulo);

            var bilinmeyen = Kopru(Satis.Replace("R1", "R3").Replace("\"NAKIT\"", "\"YEMEK\",\"odemeler\":[{\"tip\":\"YEMEK\",\"tutar_kurus\":3000,\"ad\":\"Paycell\"}]"));
            Assert.Contains("\"hata\":\"Yazar kasada \"Paycell\" uygulaması bulunamadı (cihazdakiler: MULTINET, SODEXO, SETCARD, TICKET RESTAURANT)", bilinmeyen);
            // The VKN has nine digits; the stub accepts only 10 or 11 for a document type other
            // than 00.
            var fatura = Kopru(Satis.Replace("R1", "R4").Replace("\"NAKIT\"", "\"NAKIT\",\"belge\":{\"tip\":\"EFATURA\",\"vkn\":\"123456789\"}"));
            Assert.Contains("\"hata\":\"Fatura bilgisi geçersiz", fatura);
            // Only receipts 1 and 2 appear. A cancelled receipt would also be printed, so neither
            // failed sale opened one.
            Assert.Equal(2, Regex.Matches(Rulo, "FİŞ NO").Count);
        }

        [Fact]
        public void Rapor_gunluk_ve_dur()
        {
            Hazir();
            Kopru(Satis);
            var rapor = Kopru("", "--x-raporu");
            // The stub counts the non-cancelled closed receipts of the current Z. An X report
            // leaves Z at 1; only report type 200000 advances it.
            Assert.Contains("X RAPORU\nZ NO: 1\nFİŞ ADEDİ: 1\nTOPLAM: 30.00", rapor);
            var gunluk = Kopru("{\"komut\":\"gunluk\"}");
            Assert.Contains("komut satis R1", gunluk);
            Assert.Contains("sonuç kesildi 1", gunluk);
            Assert.Contains("IssueReceipt r=0", gunluk);
            Assert.Contains("Köprü sunucusu durdu.", Kopru("", "--dur"));
            // When the server stops, its identity file is deleted after the register is released.
            Assert.False(File.Exists(Path.Combine(_kopru.Ayar, "paygo-kopru.sunucu")));
        }

        [Fact]
        public void Kagit_bitince_satis_bilinmiyor_izle_doner_acik_fis_iptal_edilir()
        {
            Hazir();
            var kagit = Path.Combine(_kopru.Ayar, "paygo", "KAGIT-YOK");
            File.WriteAllText(kagit, "");
            var cevap = Kopru(Satis);
            // Kalemler basılamadı, toplam takıldı: fiş iptal edilmek istenir, kâğıtsız o da olmaz.
            Assert.Contains("\"durum\":\"bilinmiyor\",\"hata\":\"Ödeme ALINMADI. Yazar kasada kâğıt bitti", cevap);
            // r=0 is the call's return value: the stub's SendCmdToDeviceCustomTimeout returns 0
            // whenever it is connected and puts the failure in InternalErrNum.
            Assert.Contains("BeginReceiptBatch r=0", cevap);   // iz

            File.Delete(kagit);
            // 01 is the stub's state for a receipt that is open with no payment yet. CancelReceipt
            // adds FİŞ İPTAL and prints the receipt, so a second call finds none.
            Assert.Contains("\"metin\":\"Açık fiş (01 (Acik)) iptal edildi.\"", Kopru("", "--acik-fis-iptal"));
            Assert.Contains("FİŞ İPTAL", Rulo);
            Assert.Equal("{\"durum\":\"yok\",\"hata\":\"Yazar kasada açık fiş yok.\"}", Kopru("", "--acik-fis-iptal"));
        }

        [Fact]
        public void Ayar_degisince_sunucu_yeniden_acilir_komut_yine_cevaplanir()
        {
            Hazir();
            Assert.Contains("Z 1", Kopru("", "--durum"));
            var ilk = File.ReadAllText(Path.Combine(_kopru.Ayar, "paygo-kopru.sunucu"));
            Kopru("{\"komut\":\"kur\",\"kurulum\":{\"tcp_port\":\"41300\"}}");
            Assert.Contains("Z 1", Kopru("", "--durum"));
            // The identity file holds the process id and start time, so different content means a
            // new server process answered.
            Assert.NotEqual(ilk, File.ReadAllText(Path.Combine(_kopru.Ayar, "paygo-kopru.sunucu")));
        }

        public void Dispose() => _kopru.Dispose();
    }
}
