using System.Collections.Generic;
using System.Linq;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    public sealed partial class Satis
    {
        /// <summary>Fiş kapatılırken yazılacak not (Tamamla kullanır).</summary>
        private string _fisSonu;

        /// <summary>
        /// Sunucunun çalıştırdığı satış: doğrula, bağlan, kısım haritası, günlüğün aşamaları, fiş ya da
        /// fatura açılıp doldurulur, ödemeler sırasıyla alınır, sonuç yazar kasadan okunur.
        /// </summary>
        public Sonuc SatisYap(Is job)
        {
            var bitis = _saat.Simdi + _ayar.SatisSuresi;
            var referans = job.Referans ?? "";
            if (referans.Length == 0) return Sonuc.HataOldu("Satışın referansı yok.");

            // Aynı referans daha önce kesildiyse aynı fiş döner; yarım kalmışsa önce o çözülür.
            var onceki = _gunluk.Bul(referans);
            if (onceki != null && onceki.Asama == Kayit.Bitti && onceki.Sonuc?.Durum == "kesildi") return onceki.Sonuc;
            if (onceki != null && onceki.Asama != Kayit.Bitti)
            {
                var eski = Kapat(onceki, Baglanip(() => Coz(onceki), onceki.Not));
                if (eski.Durum is "kesildi" or "bilinmiyor") return eski;
            }

            var hata = Dogrula(job);
            if (hata != null) return Sonuc.HataOldu(hata);

            List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> odemeler;
            List<FisKalemi> kalemler;
            try
            {
                _kasa.Baglan();
                var acik = _kasa.AcikBelge();
                if (acik.AcikMi || acik.Durum is BelgeDurumu.KalanVar or BelgeDurumu.KapanisBekliyor or BelgeDurumu.KartliOdeme)
                    return Sonuc.HataOldu($"Yazar kasada açık bir fiş var ({acik.Ham}); cihazda tamamlayın ya da iptal edin (paygo-kopru.exe --acik-fis-iptal).");
                var kisimlar = KisimHaritasi();
                var eksik = job.Kalemler.Select(k => k.Kdv).Distinct().Where(k => !kisimlar.ContainsKey(k)).ToList();
                if (eksik.Count > 0)
                    return Sonuc.HataOldu($"Yazar kasada KDV %{string.Join(", %", eksik)} için kısım yok (paygo-kopru.json → kisimlar).");
                odemeler = YemekKodlari(Odemeler(job));
                kalemler = job.Kalemler.Select(k => new FisKalemi(k.Ad ?? "", k.BirimKurus, k.Adet, kisimlar[k.Kdv])).ToList();
            }
            catch (KasaHatasi h) { return Sonuc.HataOldu(h.Message); }   // cihaza fiş gitmedi

            var kayit = onceki ?? new Kayit { Referans = referans };
            kayit.Asama = Kayit.Baslatiliyor;
            kayit.TutarKurus = job.TutarKurus;
            kayit.Z = null;
            kayit.Fis = null;
            kayit.Sonuc = null;
            kayit.Not = null;
            _gunluk.Yaz(kayit);
            _fisSonu = job.FisSonu;

            try
            {
                BelgeGonderildi = true;
                var (z, fis) = _kasa.BelgeAc(job.Belge);
                kayit.Z = z;
                kayit.Fis = fis;
                kayit.Asama = Kayit.Satista;
                _gunluk.Yaz(kayit);
                _kasa.KalemlerEkle(kalemler);
                var toplam = _kasa.AraToplam();
                if (toplam != job.TutarKurus)
                    return Kapat(kayit, Iptal($"Yazar kasa toplamı {toplam / 100m:0.00} TL, satış {job.TutarKurus / 100m:0.00} TL"));
            }
            catch (KasaHatasi h) when (h.Kod == 2) { return Kapat(kayit, KagitSonrasi(job, kayit, odemeler, bitis, h.Message)); }
            catch (KasaHatasi h) { return Kapat(kayit, OdemesizKapat(kayit, h.Message)); }   // ödeme gönderilmedi

            return Kapat(kayit, OdemeleriAl(job, kayit, odemeler, bitis));
        }

        /// <summary>
        /// Ödemeleri sırasıyla alır, sonra fişi kapatır. Ödeme komutu gittikten sonra bağlantı koparsa
        /// sonuç yazar kasadan beklenir; karma ödemede bir parça alındıysa fiş kör iptal edilmez.
        /// </summary>
        private Sonuc OdemeleriAl(Is job, Kayit kayit, List<(OdemeTipi Tip, long TutarKurus, string Ad, string Kod)> odemeler, System.DateTime bitis)
        {
            kayit.Asama = Kayit.Bitiriliyor;
            _gunluk.Yaz(kayit);
            long odenen = 0;
            foreach (var o in odemeler)
            {
                try { _kasa.Ode(o.Tip, o.TutarKurus, Kalan(bitis), o.Kod); }
                catch (KasaHatasi h) when (h.Kod == 2 && odenen == 0) { return KagitSonrasi(job, kayit, odemeler, bitis, h.Message); }
                catch (KasaHatasi h) when (h.Baglanti) { return Bekle(kayit, bitis); }
                catch (KasaHatasi h)
                {
                    if (odenen > 0) return Sonuc.Bilinmiyor(KismiOdeme(kayit, odenen, h.Message));
                    return OdemeAlinamadi(kayit, h.Message, bitis);
                }
                odenen += o.TutarKurus;
            }
            try { return Tamamla(kayit, BelgeYeniden(), "Ödeme alındı"); }
            catch (KasaHatasi) { return Bekle(kayit, bitis); }
        }

        /// <summary>
        /// Ödemesi alınmış fişi kapatıp numarasıyla doğrular; fiş zaten kapanmışsa yalnız doğrular.
        /// </summary>
        private Sonuc Tamamla(Kayit kayit, Belge belge, string neden)
        {
            try
            {
                if (belge.AcikMi || belge.Durum == BelgeDurumu.KapanisBekliyor) _kasa.BelgeKapat(_fisSonu);
                return SonFis(kayit);
            }
            catch (KasaHatasi h)
            {
                return GecmisDurum(kayit) ?? Sonuc.Bilinmiyor($"{neden}; fiş kapatılamadı: {h.Message} Fiş {kayit.Fis} için cihaza bakın.");
            }
        }

        /// <summary>
        /// Ödeme gönderilmeden yarım kalan satış: fiş bizimse ve ödemesiz açıksa iptal edilir; açık
        /// değilse numarasıyla yazar kasaya sorulur; hiç açılmamışsa kesilmedi.
        /// </summary>
        private Sonuc OdemesizKapat(Kayit kayit, string neden)
        {
            neden = neden.TrimEnd('.');
            try
            {
                var belge = BelgeYeniden();
                if (belge.AcikMi && Bizim(belge, kayit))
                    return belge.OdemesizAcik
                        ? Iptal(neden)
                        : Sonuc.Bilinmiyor($"{neden}; yazar kasadaki açık fişte ödeme alınmış ({belge.Ham}). Cihazda kontrol edin.");
                if (kayit.Z != null && kayit.Fis != null) return GecmisFis(kayit, neden);
                return Sonuc.HataOldu($"{neden}; fiş yazar kasada açılmadı.");
            }
            catch (KasaHatasi h) { return Sonuc.Bilinmiyor($"{neden}; yazar kasadaki fiş kontrol edilemedi: {h.Message}"); }
        }
    }
}
