/*
 * Unit tests for Satis's branches. They use SahteKasa, a scripted in-memory IYazarKasa whose flags
 * force a refused payment, a dropped connection while adding items, or a receipt that closes with
 * its whole amount still unpaid. Gunluk journals to a temp JSON file unique to the test instance,
 * which Dispose deletes. HizliSaat moves simulated time forward instead of sleeping. Satis()
 * builds a fresh Satis over the same register and journal on every call, so a second Satis sees
 * what the first one recorded, as the SonucSor checks show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solralia.Restoran.OkcKopru.Inpos;
using Xunit;

namespace InposKopru.Tests
{
    /// <summary>Satis'in dalları, betikli bir yazar kasayla.</summary>
    public sealed class SatisTestleri : IDisposable
    {
        /// <summary>
        /// The "N" format Guid gives each test instance its own journal file.
        /// </summary>
        private readonly string _gunluk = Path.Combine(Path.GetTempPath(), "inpos-gunluk-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly SahteKasa _kasa = new SahteKasa();

        private sealed class HizliSaat : Saat
        {
            private DateTime _simdi = DateTime.Now;
            public override DateTime Simdi => _simdi;
            /// <summary>
            /// Uyu adds the requested duration to the clock instead of blocking, so any wait
            /// through Saat costs no real time but still sees time pass.
            /// </summary>
            public override void Uyu(TimeSpan sure) => _simdi += sure;
        }

        /// <summary>Kısımlar %10 → 1, %20 → 2; ödeme reddedilebilir, kalem eklerken bağlantı kopabilir.</summary>
        private sealed class SahteKasa : IYazarKasa
        {
            public Ekran Ekran = Ekran.AnaMenu;
            public bool OdemeRed, KalemdeKop, OdemesizAnaMenu;
            public int Baslatilan, Iptal;
            /// <summary>
            /// Keyed by (Z, receipt number) and read by FisBilgisi. A test can preload an entry to
            /// stand for a receipt that an earlier process closed.
            /// </summary>
            public readonly Dictionary<(uint, uint), FisToplami> Kapali = new Dictionary<(uint, uint), FisToplami>();
            private ulong _toplam;
            /// <summary>
            /// Starts at 40, so the first SatisBaslat returns receipt 41, always in Z 7, which is
            /// what the "Fiş 41 (Z 7)" message expects.
            /// </summary>
            private uint _fis = 40;

            public void Baglan(TimeSpan sure) { }
            /// <summary>
            /// Reports GirdiBekliyor only on the Satis screen, and the screen name serves as the
            /// text.
            /// </summary>
            public Durum Durum() => new Durum(Ekran, Ekran == Ekran.Satis ? Adim.GirdiBekliyor : Adim.Yok, Ekran.ToString());
            public bool KagitVar() => true;
            /// <summary>
            /// Maps VAT 10 to section 1 and VAT 20 to section 2, covering both VAT rates used by
            /// Is().
            /// </summary>
            public IReadOnlyDictionary<int, byte> Kisimlar() => new Dictionary<int, byte> { [10] = 1, [20] = 2 };
            public ulong SatisLimiti() => 0;
            public void TusKilidi(bool kilitli) { }

            public (uint Z, uint Fis) SatisBaslat()
            {
                Baslatilan++;
                Ekran = Ekran.Satis;
                _toplam = 0;
                return (7, ++_fis);
            }

            public ulong KalemEkle(string ad, long birimKurus, int adet, byte kisim)
            {
                // Throws on the first item with baglanti: true, before any total is kept.
                if (KalemdeKop) throw new KasaHatasi("bağlantı yok", baglanti: true);
                // Keeps a running total: 2 × 1250 = 2500, then plus 1 × 500 = 3000, and returns
                // the new value.
                return _toplam += (ulong)(birimKurus * adet);
            }

            public void SatisBitir(OdemeTipi tip, uint firma = 0, ulong kalan = 0)
            {
                // A refused payment leaves the KartIptal screen and records nothing, so FisBilgisi
                // finds no receipt.
                if (OdemeRed) { Ekran = Ekran.KartIptal; return; }
                Ekran = Ekran.AnaMenu;
                // With OdemesizAnaMenu the second value equals the total. The message checked
                // below reads it as the remaining amount ("kalan 30.00 TL").
                Kapali[(7, _fis)] = new FisToplami(_toplam, OdemesizAnaMenu ? _toplam : 0);
            }

            public void OdemeEkle(OdemeTipi tip, ulong kurus) { }
            public void SatisIptal() { Iptal++; Ekran = Ekran.AnaMenu; }
            public FisToplami? FisBilgisi(uint z, uint fis) => Kapali.TryGetValue((z, fis), out var f) ? f : (FisToplami?)null;
        }

        private Satis Satis() => new Satis(_kasa, new Gunluk(_gunluk), new Ayarlar { SicilNo = "AB1234567890" }, new HizliSaat());

        /// <summary>
        /// The default job is reference R1 for 3000 kuruş, paid by card, and its items sum to
        /// exactly that amount.
        /// </summary>
        private static Is Is(string referans = "R1") => new Is
        {
            Referans = referans, TutarKurus = 3000, OdemeTipi = "KART",
            Kalemler = new List<Kalem> { new Kalem { Ad = "Çay", Adet = 2, BirimKurus = 1250, Kdv = 10 }, new Kalem { Ad = "Su", Adet = 1, BirimKurus = 500, Kdv = 20 } },
        };

        [Fact]
        public void Odeme_alinamazsa_acik_fis_iptal_edilir_ve_hata_doner()
        {
            _kasa.OdemeRed = true;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal("hata", sonuc.Durum);
            Assert.Equal("Ödeme alınamadı; satış yazar kasada iptal edildi.", sonuc.Hata);
            // The open receipt was cancelled once on the register.
            Assert.Equal(1, _kasa.Iptal);
            // A fresh Satis over the same journal does not report the refused sale as done.
            Assert.Equal("yok", Satis().SonucSor("R1").Durum);
        }

        [Fact]
        public void Ana_menude_tutari_odenmemis_fis_kesildi_sayilmaz()
        {
            _kasa.OdemesizAnaMenu = true;
            var sonuc = Satis().SatisYap(Is());
            // The register is back at the main menu but 30.00 TL remains unpaid, so the outcome is
            // bilinmiyor, not kesildi. The amounts appear in TL: 3000 kuruş gives 30.00.
            Assert.Equal("bilinmiyor", sonuc.Durum);
            Assert.StartsWith("Fiş 41 (Z 7) yazar kasada farklı: toplam 30.00 TL, kalan 30.00 TL.", sonuc.Hata);
        }

        [Fact]
        public void Kalem_eklerken_baglanti_koparsa_yarim_fis_iptal_edilir()
        {
            _kasa.KalemdeKop = true;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal("hata", sonuc.Durum);
            // The connection error text is kept and the cancellation notice is appended to it.
            Assert.Equal("bağlantı yok; satış yazar kasada iptal edildi.", sonuc.Hata);
            Assert.Equal(1, _kasa.Iptal);
        }

        [Fact]
        public void Yarim_kalan_onceki_deneme_kasada_kapanmissa_yeniden_kesilmez()
        {
            // Önceki süreç fişi açıp ödemeyi gönderdikten sonra düştü; fiş kasada kapanmış.
            new Gunluk(_gunluk).Yaz(new Kayit { Referans = "R1", Asama = Kayit.Bitiriliyor, Z = 7, Fis = 3, TutarKurus = 3000 });
            // The register already holds receipt (7, 3) with total 3000 and nothing remaining,
            // which matches the journal entry.
            _kasa.Kapali[(7, 3)] = new FisToplami(3000, 0);
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal(("kesildi", "3", "7"), (sonuc.Durum, sonuc.FisNo, sonuc.ZNo));
            // Baslatilan stays 0, so no new receipt was opened. The result comes from the journal
            // plus FisBilgisi.
            Assert.Equal(0, _kasa.Baslatilan);
            Assert.Equal("3", Satis().SonucSor("R1").FisNo);
        }

        [Fact]
        public void Kasa_satisa_hazir_degilse_fis_acilmaz()
        {
            _kasa.Ekran = Ekran.KasiyerGirisi;
            // Each screen that is not ready for a sale gives its own message.
            Assert.Equal("Yazar kasada kasiyer girişi yapılmamış.", Satis().SatisYap(Is()).Hata);
            _kasa.Ekran = Ekran.ZGerekli;
            Assert.Equal("Yazar kasa Z raporu istiyor.", Satis().SatisYap(Is()).Hata);
            // Neither case started a receipt.
            Assert.Equal(0, _kasa.Baslatilan);
        }

        /// <summary>
        /// File.Delete does not throw when the file is missing, so tests that never wrote the
        /// journal still clean up.
        /// </summary>
        public void Dispose() => File.Delete(_gunluk);
    }
}
