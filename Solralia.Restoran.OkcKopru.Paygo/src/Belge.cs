using System;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>Belge özeti: durum, fiş numarası, toplam, kalan ve ham cevap.</summary>
    public readonly struct Belge
    {
        public Belge(BelgeDurumu durum, uint? fis, long? toplam, long? kalan, string ham)
        {
            Durum = durum;
            Fis = fis;
            Toplam = toplam;
            Kalan = kalan;
            Ham = ham;
        }

        public BelgeDurumu Durum { get; }
        public uint? Fis { get; }
        public long? Toplam { get; }
        public long? Kalan { get; }
        public string Ham { get; }

        /// <summary>Fişin hâlâ açık sayıldığı durumlar.</summary>
        public bool AcikMi => Durum is BelgeDurumu.Acik or BelgeDurumu.Kapatiliyor or BelgeDurumu.Iptal or BelgeDurumu.Butunleme
            or BelgeDurumu.OdemeBasarisiz;

        /// <summary>Ödeme alınmamış açık fiş.</summary>
        public bool OdemesizAcik => Durum is BelgeDurumu.Acik or BelgeDurumu.OdemeBasarisiz;
    }

    /// <summary>Yazar kasa hatası: bağlantı hatası mı, varsa cihazın hata kodu ve adım.</summary>
    public sealed class KasaHatasi : Exception
    {
        public KasaHatasi(string mesaj, bool baglanti = false, int? kod = null) : base(mesaj)
        {
            // True means the register could not be reached; false with Kod means the device
            // answered with an error.
            Baglanti = baglanti;
            Kod = kod;
        }

        public bool Baglanti { get; }
        public int? Kod { get; }
        /// <summary>
        /// Settable after construction so that the step name can be added while the exception
        /// propagates.
        /// </summary>
        public string? Adim { get; set; }
    }

    /// <summary>Fişe yazılan bir kalem: ad, birim fiyat (kuruş), adet ve KDV kısmı.</summary>
    public readonly struct FisKalemi
    {
        public FisKalemi(string ad, long birimKurus, int adet, int kisim)
        {
            Ad = ad;
            BirimKurus = birimKurus;
            Adet = adet;
            Kisim = kisim;
        }

        public string Ad { get; }
        public long BirimKurus { get; }
        public int Adet { get; }
        public int Kisim { get; }
    }
}
