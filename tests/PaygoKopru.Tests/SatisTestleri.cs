using System;
using System.Collections.Generic;
using System.IO;
using Solralia.Restoran.OkcKopru.Paygo;
using Xunit;

namespace PaygoKopru.Tests
{
    /// <summary>Satis'in dalları, betikli bir yazar kasayla.</summary>
    public sealed class SatisTestleri : IDisposable
    {
        private readonly string _gunluk = Path.Combine(Path.GetTempPath(), "paygo-gunluk-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly SahteKasa _kasa = new SahteKasa();

        private sealed class HizliSaat : Saat
        {
            private DateTime _simdi = DateTime.Now;
            public override DateTime Simdi => _simdi;
            public override void Uyu(TimeSpan sure) => _simdi += sure;
        }

        /// <summary>Tek fişlik kasa: kart reddedilebilir, kalemlerin sonunda kâğıt bitebilir.</summary>
        private sealed class SahteKasa : IYazarKasa
        {
            public BelgeDurumu Durum = BelgeDurumu.Kapali;
            public uint? Fis;
            public bool KartRed, KalemdeKagit;
            public int Acilan, Iptal;
            public readonly Dictionary<(uint, uint), BelgeDurumu> Kapananlar = new Dictionary<(uint, uint), BelgeDurumu>();
            private long _toplam, _odenen;
            private uint _sonraki = 10;

            public void Baglan() { }
            public Belge AcikBelge() => new Belge(Durum, Fis, null, _toplam - _odenen, Durum.ToString());
            public IReadOnlyDictionary<int, int> Kisimlar() => new Dictionary<int, int> { [10] = 2, [20] = 3 };
            public IReadOnlyList<(string Kod, string Ad)> YemekUygulamalari() => new[] { ("08", "MULTINET") };

            public (uint Z, uint Fis) BelgeAc(FaturaBelgesi belge = null)
            {
                if (Durum != BelgeDurumu.Kapali) throw new KasaHatasi("açık belge var", kod: 9);
                Acilan++;
                Fis = _sonraki++;
                Durum = BelgeDurumu.Acik;
                _toplam = _odenen = 0;
                return (5, Fis.Value);
            }

            public void KalemlerEkle(IReadOnlyList<FisKalemi> kalemler)
            {
                foreach (var k in kalemler) _toplam += k.BirimKurus * k.Adet;
                if (KalemdeKagit) { KalemdeKagit = false; throw new KasaHatasi("Kalemler eklenemedi: kâğıt bitti", kod: 2); }
            }

            public long AraToplam() => _toplam;
            public (long Tutar, uint? Z, uint? Fis) AraToplamFis() => (_toplam, 5, Fis);

            public long Ode(OdemeTipi tip, long kurus, TimeSpan sure, string yemekKodu = null)
            {
                if (tip == OdemeTipi.Kart && KartRed) throw new KasaHatasi("Ödeme alınamadı: işlem başarısız (PayGo 1).", kod: 1);
                _odenen += kurus;
                Durum = _toplam > _odenen ? BelgeDurumu.KalanVar : BelgeDurumu.KapanisBekliyor;
                return _toplam - _odenen;
            }

            public void BelgeKapat(string fisSonu = null) => Bitir(BelgeDurumu.Kapali);

            public void BelgeIptal()
            {
                if (_odenen > 0) throw new KasaHatasi("ödeme alınmış", kod: 1);
                Iptal++;
                Bitir(BelgeDurumu.Iptal);
            }

            private void Bitir(BelgeDurumu sonuc)
            {
                Kapananlar[(5, Fis.Value)] = sonuc;
                Durum = BelgeDurumu.Kapali;
                Fis = null;
            }

            public (uint Z, uint Sonraki)? SiradakiFis() => Fis == null ? (5, _sonraki) : ((uint, uint)?)null;
            public BelgeDurumu FisDurumu(uint z, uint fis) => Kapananlar.TryGetValue((z, fis), out var d) ? d : BelgeDurumu.Yok;
        }

        private Satis Satis() => new Satis(_kasa, new Gunluk(_gunluk), new Ayarlar { Baglanti = "tcp", Ip = "127.0.0.1" }, new HizliSaat());

        private static Is Is(string odemeTipi = "KART", List<Odeme> odemeler = null) => new Is
        {
            Referans = "R1", TutarKurus = 3000, OdemeTipi = odemeTipi, Odemeler = odemeler,
            Kalemler = new List<Kalem> { new Kalem { Ad = "Çay", Adet = 2, BirimKurus = 1250, Kdv = 10 }, new Kalem { Ad = "Su", Adet = 1, BirimKurus = 500, Kdv = 20 } },
        };

        [Fact]
        public void Kart_reddedilirse_odemesiz_fis_iptal_edilir()
        {
            _kasa.KartRed = true;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal(("hata", "Ödeme alınamadı: işlem başarısız (PayGo 1); satış yazar kasada iptal edildi."), (sonuc.Durum, sonuc.Hata));
            Assert.Equal(1, _kasa.Iptal);
            Assert.Equal("yok", Satis().SonucSor("R1").Durum);
        }

        [Fact]
        public void Kagit_bitip_takilinca_satis_kaldigi_yerden_biter()
        {
            _kasa.KalemdeKagit = true;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal(("kesildi", "10", "5"), (sonuc.Durum, sonuc.FisNo, sonuc.ZNo));
            Assert.Equal(1, _kasa.Acilan);
            Assert.Equal(BelgeDurumu.Kapali, _kasa.Kapananlar[(5, 10)]);
        }

        [Fact]
        public void Karmada_ikinci_parca_alinamazsa_fis_kor_iptal_edilmez()
        {
            _kasa.KartRed = true;
            var sonuc = Satis().SatisYap(Is("KARMA", new List<Odeme> { new Odeme { Tip = "NAKIT", TutarKurus = 1000 }, new Odeme { Tip = "KART", TutarKurus = 2000 } }));
            Assert.Equal("bilinmiyor", sonuc.Durum);
            Assert.StartsWith("Karma ödemenin 10.00 TL'si alındı, Ödeme alınamadı: işlem başarısız (PayGo 1). Fiş 10 yazar kasada açık", sonuc.Hata);
            Assert.Equal(BelgeDurumu.KalanVar, _kasa.Durum);
            Assert.Equal(0, _kasa.Iptal);
        }

        [Fact]
        public void Yarim_kalan_onceki_deneme_kasada_kapanmissa_yeniden_kesilmez()
        {
            new Gunluk(_gunluk).Yaz(new Kayit { Referans = "R1", Asama = Kayit.Bitiriliyor, Z = 5, Fis = 3, TutarKurus = 3000 });
            _kasa.Kapananlar[(5, 3)] = BelgeDurumu.Kapali;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal(("kesildi", "3", "5"), (sonuc.Durum, sonuc.FisNo, sonuc.ZNo));
            Assert.Equal(0, _kasa.Acilan);
        }

        [Fact]
        public void Kasanin_bilmedigi_yarim_fis_iptal_sayilmaz_yeniden_kesilmez()
        {
            new Gunluk(_gunluk).Yaz(new Kayit { Referans = "R1", Asama = Kayit.Satista, Z = 5, Fis = 3, TutarKurus = 3000 });
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal("bilinmiyor", sonuc.Durum);
            Assert.Equal(0, _kasa.Acilan);
        }

        [Fact]
        public void Kasada_baskasinin_acik_fisi_varsa_satis_baslamaz()
        {
            _kasa.Durum = BelgeDurumu.Acik;
            _kasa.Fis = 99;
            var sonuc = Satis().SatisYap(Is());
            Assert.Equal("hata", sonuc.Durum);
            Assert.StartsWith("Yazar kasada açık bir fiş var", sonuc.Hata);
            Assert.Equal((0, 0), (_kasa.Acilan, _kasa.Iptal));
        }

        public void Dispose() => File.Delete(_gunluk);
    }
}
