/*
 * End-to-end tests that run the bridge executable through KopruSureci, one JSON line in and one
 * reply line out per call, with optional command-line arguments such as --kasa, --durum or --dur.
 * They assert on the exact reply text and on files found under Ayar: the bridge's
 * inpos-kopru.json, the per-register folders, the server marker file and the inpos-rulo.txt roll
 * that the placeholder register prints to. Every test except the pairing one starts with Kur. The
 * pairing test first shows the error that appears before Kur. Variants of the shared Satis job are
 * made with string Replace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KopruOrtak;
using Xunit;

namespace InposKopru.Tests
{
    /// <summary>
    /// inpos-kopru.exe'nin kendisi, ajanın çalıştırdığı gibi: mono altında, bir satır girdi, bir satır
    /// cevap; arkada `--sunucu` süreci yer tutucu yazar kasayı tutar.
    /// </summary>
    public sealed class KopruTestleri : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each Fact, so every test gets its own KopruSureci,
        /// and Dispose releases it.
        /// </summary>
        private readonly KopruSureci _kopru = new KopruSureci("InposKopru.Tests", "Solralia.Restoran.OkcKopru.Inpos", "inpos-kopru.exe");
        private string Ayar => _kopru.Ayar;

        /// <summary>
        /// Items add up to 2 × 1250 + 1 × 500 = 3000 kuruş, which equals tutar_kurus. "3000"
        /// appears only there, so Replace("3000", "3100") changes just the amount.
        /// </summary>
        internal const string Satis = "{\"komut\":\"satis\",\"is\":{\"referans\":\"R1\",\"tutar_kurus\":3000,\"odeme_tipi\":\"NAKIT\",\"kalemler\":[{\"ad\":\"Çay\",\"adet\":2,\"birim_kurus\":1250,\"kdv\":10},{\"ad\":\"Su\",\"adet\":1,\"birim_kurus\":500,\"kdv\":20}]}}";

        private string Kopru(string satir, params string[] argumanlar) => _kopru.Calistir(satir, argumanlar);

        /// <summary>
        /// The registration number is sent in lowercase, and the test below expects it stored as
        /// "AB1234567890". Extra arguments such as --kasa K1 pass straight through, and the
        /// StartsWith check makes a failed setup fail at this call.
        /// </summary>
        private void Kur(params string[] argumanlar) =>
            Assert.StartsWith("{\"durum\":\"kesildi\"", Kopru("{\"komut\":\"kur\",\"kurulum\":{\"sicil_no\":\"ab1234567890\"}}", argumanlar));

        [Fact]
        public void Kur_sicili_ve_portu_yazar_kisa_sicilde_hata_kasa_anahtariyla_kendi_klasoru()
        {
            // An 11-character registration number is refused before any settings file is needed.
            Assert.Contains("\"hata\":\"Sicil no 12 karakter olmalı", Kopru("{\"komut\":\"kur\",\"kurulum\":{\"sicil_no\":\"AB123456789\"}}"));
            Kur();
            var json = File.ReadAllText(Path.Combine(Ayar, "inpos-kopru.json"));
            Assert.Contains("\"sicil_no\":\"AB1234567890\"", json);
            Assert.Contains("\"port\":59000", json);

            // Anahtarlı ilk kasa kök ayarı devralır; ikincisi kendi portunu seçer.
            Kur("--kasa", "K1");
            Kur("--kasa", "K2");
            // After K1 takes over the root settings, the root file remains only under the
            // .devredildi-K1 name. K1 keeps port 59000 and K2 gets the next one, 59001.
            Assert.True(File.Exists(Path.Combine(Ayar, "inpos-kopru.json.devredildi-K1")));
            Assert.Contains("\"port\":59000", File.ReadAllText(Path.Combine(Ayar, "inpos", "kasalar", "K1", "inpos-kopru.json")));
            Assert.Contains("\"port\":59001", File.ReadAllText(Path.Combine(Ayar, "inpos", "kasalar", "K2", "inpos-kopru.json")));
            // Stops each register's server so that no background process outlives the test.
            Kopru("", "--dur", "--kasa", "K1");
            Kopru("", "--dur", "--kasa", "K2");
        }

        [Fact]
        public void Esle_yazar_kasa_baglaninca_kesildi()
        {
            Assert.Contains("\"hata\":\"Önce sicil no", Kopru("{\"komut\":\"esle\"}"));
            Kur();
            // After Kur the same command succeeds, and the reply is compared in full, field order
            // included.
            Assert.Equal("{\"durum\":\"kesildi\",\"metin\":\"Yazar kasa bu bilgisayara bağlandı.\"}", Kopru("{\"komut\":\"esle\"}"));
        }

        [Fact]
        public void Satis_keser_ayni_satir_ayni_fisi_doner_sonuc_sor_bulur()
        {
            Kur();
            var cevap = Kopru(Satis);
            // The placeholder register starts at Z 1 with no earlier receipt, so the first sale
            // gets receipt 1.
            Assert.Equal("{\"durum\":\"kesildi\",\"fis_no\":\"1\",\"z_no\":\"1\"}", cevap);
            Assert.Equal(cevap, Kopru(Satis));
            var rulo = File.ReadAllText(Path.Combine(Ayar, "inpos-rulo.txt"));
            // Exactly one "FİŞ NO" header proves that repeating the line with referans R1 returned
            // the stored reply without printing a second receipt.
            Assert.Single(Regex.Matches(rulo, "FİŞ NO"));
            // This is the placeholder's line format: quantity 2000/1000 = 2, unit price 1250/100 =
            // 12.50, VAT %10, line total 2500/100 = 25.00.
            Assert.Contains("Çay 2 x 12.50  %10  25.00", rulo);

            Assert.Equal(cevap, Kopru("{\"komut\":\"sonuc-sor\",\"referans\":\"R1\"}"));
            // A reference that was never sold answers yok rather than an error.
            Assert.Equal("{\"durum\":\"yok\"}", Kopru("{\"komut\":\"sonuc-sor\",\"referans\":\"R9\"}"));
        }

        [Fact]
        public void Kart_ve_yemek_kapanir_iki_kartli_karma_ve_tutmayan_kalem_hata()
        {
            Kur();
            Assert.Contains("\"fis_no\":\"1\"", Kopru(Satis.Replace("NAKIT", "KART")));
            Assert.Contains("\"fis_no\":\"2\"", Kopru(Satis.Replace("R1", "R2").Replace("\"NAKIT\"", "\"YEMEK\",\"odemeler\":[{\"tip\":\"YEMEK\",\"tutar_kurus\":3000,\"ad\":\"Multinet\"}]")));
            // The placeholder prints a payment as its PaymentType followed by the acquirer. This
            // line shows the meal payment reached the register as Ticket with Multinet for 3000
            // kuruş.
            Assert.Contains("Ticket Multinet  30.00", File.ReadAllText(Path.Combine(Ayar, "inpos-rulo.txt")));

            var karma = Kopru(Satis.Replace("R1", "R3").Replace("\"NAKIT\"", "\"KARMA\",\"odemeler\":[{\"tip\":\"KART\",\"tutar_kurus\":1000},{\"tip\":\"YEMEK\",\"tutar_kurus\":2000,\"ad\":\"Sodexo\"}]"));
            // Card 1000 plus meal card 2000 is refused with this message.
            Assert.Contains("\"hata\":\"Karma ödemede yazar kasanın çektiği tek parça olabilir", karma);
            // The items still total 3000 while the amount is now 3100, so the sale is refused
            // before printing.
            Assert.Contains("\"hata\":\"Kalem toplamı (3000) tutarla (3100) uyuşmuyor.\"", Kopru(Satis.Replace("R1", "R4").Replace("3000", "3100")));
        }

        [Fact]
        public void Durum_yazar_kasayi_gosterir_dur_sunucuyu_kapatir_sonraki_satir_yeniden_acar()
        {
            Kur();
            var durum = Kopru("", "--durum");
            // With an empty line, --durum reports the library version string and the register
            // screen.
            Assert.Contains("InposExt yer tutucu", durum);
            Assert.Contains("Yazar kasa: ReadyForSale", durum);
            Assert.Contains("Köprü sunucusu durdu.", Kopru("", "--dur"));
            // The marker file inpos-kopru.sunucu is gone once the server has stopped.
            Assert.False(File.Exists(Path.Combine(Ayar, "inpos-kopru.sunucu")));
            // A later --durum still reaches the register, so the server comes up again on demand.
            Assert.Contains("Yazar kasa: ReadyForSale", Kopru("", "--durum"));
        }

        public void Dispose() => _kopru.Dispose();
    }
}
