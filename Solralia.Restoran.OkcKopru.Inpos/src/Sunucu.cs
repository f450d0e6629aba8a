using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// `--sunucu`: yazar kasayı tutan uzun ömürlü süreç. Her kanal bağlantısında bir JSON komut alır,
    /// bir Sonuc yazar ve bağlantıyı kapatır (bkz. KanalSunucusu).
    /// </summary>
    public sealed class Sunucu : KanalSunucusu
    {
        private Ayarlar _ayar;
        private InposYazarKasa _kasa;
        private Gunluk _gunluk;

        /// <summary>Kanalın adı; her kasa anahtarının kendi sunucusu var.</summary>
        public static string Kanal => "SolraliaInposKopru" + (Ayarlar.KasaAnahtari != null ? "-" + Ayarlar.KasaAnahtari : "");

        /// <summary>Sunucunun kimlik dosyası (bkz. SunucuKimligi).</summary>
        private static string KimlikYolu => Path.Combine(Ayarlar.KasaKlasoru(), "inpos-kopru.sunucu");

        /// <summary>Bu kasanın sunucusu çalışıyor mu.</summary>
        public static bool Calisiyor() => SunucuKimligi.Calisiyor(KimlikYolu);

        public static int Calistir() => new Sunucu().Dinle(Kanal, KimlikYolu);

        protected override (string Cevap, bool Devam) Cevapla(string satir)
        {
            Komut komut = null;
            try { komut = string.IsNullOrWhiteSpace(satir) ? null : Json.Oku<Komut>(satir); }
            catch (SerializationException) { }
            var devam = komut?.Ad != "dur";
            var sonuc = devam ? Isle(komut) : new Sonuc { Durum = "kesildi", Metin = "Köprü sunucusu durdu." };
            return (Json.Yaz(sonuc), devam);
        }

        protected override void Kapat() => Birak();

        private Sonuc Isle(Komut k)
        {
            try
            {
                switch (k?.Ad)
                {
                    case "satis": return k.Is == null ? Sonuc.HataOldu("Satışın bilgisi yok.") : Satis().SatisYap(k.Is);
                    case "sonuc-sor": return Satis().SonucSor(k.Referans ?? "");
                    case "kur":
                        Birak();
                        return Kurulum.Kur(k.Kurulum ?? new Dictionary<string, string>());
                    case "esle":
                        Birak();
                        return Kurulum.Esle(() => Dene(() =>
                        {
                            Kasa().Baglan(_ayar.BaglantiSuresi);
                            return new Sonuc { Durum = "kesildi", Metin = "Yazar kasa bu bilgisayara bağlandı." };
                        }));
                    case "durum": return Durum();
                    case "hazirla":
                        return Dene(() =>
                        {
                            Kasa().Baglan(_ayar.BaglantiSuresi);
                            return Sonuc.Yok();
                        });
                    default: return Sonuc.Bilinmiyor("Tanınmayan komut.");
                }
            }
            catch (InvalidOperationException e) { return Sonuc.HataOldu(e.Message); }   // ayar ya da günlük yok/bozuk
            catch (Exception e) when (k.Ad is "satis" or "sonuc-sor") { return Sonuc.Bilinmiyor(e.Message); }
            catch (Exception e) { return Sonuc.HataOldu(e.Message); }
        }

        private InposYazarKasa Kasa()
        {
            if (_kasa == null)
            {
                _ayar = Ayarlar.Oku(Ayarlar.Yol());
                _kasa = new InposYazarKasa(_ayar);
            }
            return _kasa;
        }

        private Satis Satis() => new Satis(Kasa(), _gunluk ??= new Gunluk(Ayarlar.GunlukYolu()), _ayar);

        /// <summary>Bağlantıyı bırakır; ayar bir sonraki komutta yeniden okunur.</summary>
        private void Birak()
        {
            _kasa?.Dispose();
            _kasa = null;
        }

        private static Sonuc Dene(Func<Sonuc> islem)
        {
            try { return islem(); }
            catch (KasaHatasi e) { return Sonuc.HataOldu(e.Message); }
        }

        private Sonuc Durum()
        {
            var metin = new StringBuilder("Inpos kütüphanesi: ").AppendLine(InposYazarKasa.Surum());
            Kasa();
            metin.AppendLine($"Ayar: {Ayarlar.Yol()} · sicil {_ayar.Sicil} · uygulama no {_ayar.Uygulama} · dinlenen {_ayar.Ip}:{_ayar.DinlenenPort}");
            try
            {
                _kasa.Baglan(_ayar.BaglantiSuresi);
                metin.Append("Yazar kasa: ").Append(_kasa.Durum().Ham);
            }
            catch (KasaHatasi e) { metin.Append("Yazar kasa: ").Append(e.Message); }
            return new Sonuc { Durum = "kesildi", Metin = metin.ToString() };
        }
    }
}
