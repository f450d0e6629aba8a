using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>
    /// `--sunucu`: yazar kasayı (PCPOSOKC kütüphanesini) tutan uzun ömürlü süreç. Her kanal
    /// bağlantısında bir JSON komut alır, bir Sonuc yazar (bkz. KanalSunucusu); yaptığını paygo-kopru.log'a yazar.
    /// </summary>
    public sealed class Sunucu : KanalSunucusu
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private Ayarlar _ayar;
        private DateTime _ayarZamani;
        private PaygoYazarKasa _kasa;
        private Gunluk _gunluk;

        /// <summary>Kanalın adı; her kasa anahtarının kendi sunucusu var.</summary>
        public static string Kanal => "SolraliaPaygoKopru" + (Ayarlar.KasaAnahtari != null ? "-" + Ayarlar.KasaAnahtari : "");

        /// <summary>Sunucunun kimlik dosyası (bkz. SunucuKimligi).</summary>
        private static string KimlikYolu => Path.Combine(Ayarlar.KasaKlasoru(), "paygo-kopru.sunucu");

        /// <summary>Bu kasanın sunucusu çalışıyor mu.</summary>
        public static bool Calisiyor() => SunucuKimligi.Calisiyor(KimlikYolu);

        public static int Calistir() => new Sunucu().Dinle(Kanal, KimlikYolu);

        protected override void Acildi() => Yaz("sunucu açıldı");

        protected override (string Cevap, bool Devam) Cevapla(string satir)
        {
            Komut komut = null;
            try { komut = string.IsNullOrWhiteSpace(satir) ? null : Json.Oku<Komut>(satir); }
            catch (SerializationException) { }
            Yaz($"komut {komut?.Ad} {komut?.Is?.Referans ?? komut?.Referans ?? komut?.Tur}");
            var sonuc = komut?.Ad == "dur" ? new Sonuc { Durum = "kesildi", Metin = "Köprü sunucusu durdu." } : Isle(komut);
            Yaz($"sonuç {sonuc.Durum} {sonuc.FisNo} {sonuc.Hata}".TrimEnd());
            // Yeniden: kütüphane komut kasaya gitmeden yeniden açılmalı; istemci yeni sunucuya gönderir.
            return (Json.Yaz(sonuc), komut?.Ad != "dur" && !sonuc.Yeniden);
        }

        protected override void Kapat()
        {
            _kasa?.Birak();
            Yaz("sunucu kapandı");
        }

        /// <summary>Köprünün kendi günlüğü (paygo-kopru.log); 2 MB'ı geçince .eski'ye taşınır.</summary>
        public static void Yaz(string metin)
        {
            try
            {
                var yol = Path.Combine(Ayarlar.KasaKlasoru(), "paygo-kopru.log");
                if (File.Exists(yol) && new FileInfo(yol).Length > 2_000_000) { File.Copy(yol, yol + ".eski", true); File.WriteAllText(yol, ""); }
                File.AppendAllText(yol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {metin}{Environment.NewLine}", Utf8);
            }
            catch { /* günlük işi aksatmaz */ }
        }

        private Sonuc Isle(Komut k)
        {
            Satis satis = null;
            try
            {
                switch (k?.Ad)
                {
                    case "kur": return Kur(k.Kurulum ?? new Dictionary<string, string>());
                    case "gunluk": return new Sonuc { Durum = "kesildi", Metin = Iz.Hepsi() };
                    case "esle":
                        _kasa?.Birak();
                        _kasa = null;
                        Ayarlar.Sahiplen(Ayarlar.Yol());
                        Kasa().Esle();
                        return new Sonuc { Durum = "kesildi", Metin = "Yazar kasa eşlendi." };
                }
                if (k == null || Array.IndexOf(new[] { "satis", "sonuc-sor", "rapor", "durum", "hazirla", "acik-fis-iptal" }, k.Ad) < 0)
                    return Sonuc.Bilinmiyor("Tanınmayan komut.");
                if (YenidenAcilmali())
                    return new Sonuc { Durum = "bilinmiyor", Hata = "Köprü yazar kasa kütüphanesini yeniden açıyor.", Yeniden = true };

                var kasa = Kasa();
                switch (k.Ad)
                {
                    case "satis":
                        if (k.Is == null) return Sonuc.HataOldu("Satışın bilgisi yok.");
                        // İz satırlarının zamanı saniyeye kadar: başlangıç da saniyeye yuvarlanır.
                        var simdi = DateTime.Now;
                        var baslangic = simdi.AddTicks(-(simdi.Ticks % TimeSpan.TicksPerSecond));
                        satis = Satis();
                        var sonuc = satis.SatisYap(k.Is);
                        if (sonuc.Durum != "kesildi") sonuc.Iz = Iz.Satis(baslangic);
                        return sonuc;
                    case "sonuc-sor": return Satis().SonucSor(k.Referans ?? "");
                    case "rapor":
                        if (k.Tur != "x" && k.Tur != "z") return Sonuc.HataOldu("Rapor türü x ya da z olmalı.");
                        kasa.Baglan();
                        return new Sonuc { Durum = "kesildi", Metin = kasa.Rapor(k.Tur == "z") };
                    case "durum":
                        kasa.Baglan();
                        return new Sonuc
                        {
                            Durum = "kesildi",
                            Metin = $"{kasa.Bilgi()}\nKDV oranları: {kasa.KdvOranlari()}\nKısımlar:\n{kasa.KisimListesi()}\nYemek kartları:\n{kasa.YemekKartlari()}",
                        };
                    case "hazirla":
                        kasa.Baglan();
                        return Sonuc.Yok();
                    default:   // acik-fis-iptal
                        kasa.Baglan();
                        var belge = kasa.AcikBelge();
                        if (!belge.AcikMi) return Sonuc.Yok("Yazar kasada açık fiş yok.");
                        kasa.BelgeIptal();
                        return new Sonuc { Durum = "kesildi", Metin = $"Açık fiş ({belge.Ham}) iptal edildi." };
                }
            }
            catch (KasaHatasi h) when (k.Ad != "satis" && k.Ad != "sonuc-sor") { return Sonuc.HataOldu(h.Message); }
            catch (InvalidOperationException e) when (satis?.BelgeGonderildi != true) { return Sonuc.HataOldu(e.Message); }   // ayar ya da günlük yok/bozuk
            catch (Exception e) when (k.Ad is "satis" or "sonuc-sor") { return Sonuc.Bilinmiyor(e.Message); }
            catch (Exception e) { return Sonuc.HataOldu(e.Message); }
        }

        /// <summary>
        /// Son bağlantı bozulduysa ya da ayar dosyası değiştiyse kütüphane bu süreçte yeniden
        /// açılamaz (cihaz durumunu tutar): sunucu kapanır, yenisi açılır.
        /// </summary>
        private bool YenidenAcilmali() =>
            _kasa != null && (_kasa.Bozuk || File.GetLastWriteTimeUtc(Ayarlar.Yol()) != _ayarZamani);

        private PaygoYazarKasa Kasa()
        {
            if (_kasa == null)
            {
                _ayarZamani = File.GetLastWriteTimeUtc(Ayarlar.Yol());
                _ayar = Ayarlar.Oku(Ayarlar.Yol());
                _kasa = new PaygoYazarKasa(_ayar);
            }
            return _kasa;
        }

        private Satis Satis() => new Satis(Kasa(), _gunluk ??= new Gunluk(Ayarlar.GunlukYolu()), _ayar);

        /// <summary>Kurulum değerlerini Ayarlar alanlarının JSON adlarıyla paygo-kopru.json'a yazar.</summary>
        private static Sonuc Kur(Dictionary<string, string> kurulum)
        {
            var yol = Ayarlar.Yol();
            Ayarlar a = null;
            try { if (File.Exists(yol)) a = Json.Oku<Ayarlar>(File.ReadAllText(yol)); }
            catch { /* bozuk ayar: baştan */ }
            a ??= new Ayarlar();
            var yazilan = new List<string>();
            foreach (var alan in typeof(Ayarlar).GetProperties())
            {
                var ad = alan.GetCustomAttribute<DataMemberAttribute>()?.Name;
                if (ad == null || !kurulum.TryGetValue(ad, out var deger)) continue;
                deger = (deger ?? "").Trim();
                if (alan.PropertyType == typeof(string)) alan.SetValue(a, deger.Length == 0 ? null : deger);
                else if (alan.PropertyType == typeof(int?)) alan.SetValue(a, int.TryParse(deger, out var n) ? n : (int?)null);
                else continue;
                yazilan.Add(ad);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllText(yol, Json.Yaz(a));
            return new Sonuc { Durum = "kesildi", Metin = $"Ayar kaydedildi ({string.Join(", ", yazilan)}): {yol}" };
        }
    }
}
