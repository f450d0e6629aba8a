using System;
using System.Collections.Generic;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>Satışın yazar kasada kullandığı işlemler (PaygoYazarKasa; testlerde sahte kasa).</summary>
    public interface IYazarKasa
    {
        void Baglan();
        Belge AcikBelge();
        IReadOnlyDictionary<int, int> Kisimlar();
        IReadOnlyList<(string Kod, string Ad)> YemekUygulamalari();
        (uint Z, uint Fis) BelgeAc(FaturaBelgesi belge = null);
        void KalemlerEkle(IReadOnlyList<FisKalemi> kalemler);
        long AraToplam();
        (long Tutar, uint? Z, uint? Fis) AraToplamFis();
        long Ode(OdemeTipi tip, long kurus, TimeSpan sure, string yemekKodu = null);
        void BelgeKapat(string fisSonu = null);
        void BelgeIptal();
        (uint Z, uint Sonraki)? SiradakiFis();
        BelgeDurumu FisDurumu(uint z, uint fis);
    }

    public enum OdemeTipi { Nakit, Kart, Yemek, Havale, AcikHesap }

    /// <summary>Yazar kasanın işlem durumu kodları (TranStatus); cihazın bilmediği kod Bilinmiyor.</summary>
    public enum BelgeDurumu
    {
        Kapali = 0,
        Acik = 1,
        KalanVar = 2,
        KapanisBekliyor = 3,
        Kapatiliyor = 4,
        Iptal = 5,
        Butunleme = 6,
        OdemeBasarisiz = 7,
        KartliOdeme = 8,
        Yok = 9,
        Bilinmiyor = 99,
    }
}
