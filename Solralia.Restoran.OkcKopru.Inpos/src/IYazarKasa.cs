using System;
using System.Collections.Generic;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>Satışın yazar kasada kullandığı işlemler (InposYazarKasa; testlerde sahte kasa).</summary>
    public interface IYazarKasa
    {
        void Baglan(TimeSpan sure);
        Durum Durum();
        bool KagitVar();
        IReadOnlyDictionary<int, byte> Kisimlar();
        ulong SatisLimiti();
        void TusKilidi(bool kilitli);
        (uint Z, uint Fis) SatisBaslat();
        ulong KalemEkle(string ad, long birimKurus, int adet, byte kisim);
        void SatisBitir(OdemeTipi tip, uint firma = 0, ulong kalan = 0);
        void OdemeEkle(OdemeTipi tip, ulong kurus);
        void SatisIptal();
        FisToplami? FisBilgisi(uint z, uint fis);
    }

    /// <summary>Yazar kasanın ekranı.</summary>
    public enum Ekran { AnaMenu, KasiyerGirisi, Satis, KartIptal, Odeme, ZGerekli, Diger }

    /// <summary>Satış ekranındaki adım.</summary>
    public enum Adim { Yok, GirdiBekliyor, IslemBekliyor, Diger }

    public enum OdemeTipi { Nakit, Kart, Yemek }
}
