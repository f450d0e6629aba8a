using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Solralia.Restoran.OkcKopru
{
    /// <summary>
    /// Köprünün `--sunucu` süreci: adlı kanalda her bağlantıdan bir JSON satırı alır, bir satır
    /// cevap yazar ve bağlantıyı kapatır; çalıştığı kimlik dosyasından (SunucuKimligi) anlaşılır.
    /// </summary>
    public abstract class KanalSunucusu
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Bir komut satırının cevabı; Devam false ise sunucu kapanır.</summary>
        protected abstract (string Cevap, bool Devam) Cevapla(string satir);

        /// <summary>Kanal açılıp kimlik yazıldıktan sonra.</summary>
        protected virtual void Acildi() { }

        /// <summary>Sunucu kapanırken, kimlik dosyası silinmeden önce: yazar kasa bırakılır.</summary>
        protected abstract void Kapat();

        /// <summary>Kanal açılamıyorsa aynı kasanın başka bir sunucusu çalışıyordur: 1 döner.</summary>
        protected int Dinle(string kanalAdi, string kimlikYolu)
        {
            NamedPipeServerStream kanal;
            try { kanal = Yeni(kanalAdi); }
            catch (IOException) { return 1; }
            SunucuKimligi.Yaz(kimlikYolu);
            Acildi();
            try
            {
                while (kanal != null)
                {
                    kanal.WaitForConnection();
                    var devam = true;
                    try
                    {
                        string cevap;
                        (cevap, devam) = Cevapla(new StreamReader(kanal, Utf8, false, 4096, true).ReadLine());
                        var yaz = new StreamWriter(kanal, Utf8, 4096, true);
                        yaz.WriteLine(cevap);
                        yaz.Flush();
                    }
                    catch (IOException) { /* istemci gitti */ }
                    kanal.Dispose();
                    kanal = devam ? Yeni(kanalAdi) : null;
                }
            }
            finally
            {
                kanal?.Dispose();
                Kapat();
                File.Delete(kimlikYolu);
            }
            return 0;
        }

        private static NamedPipeServerStream Yeni(string ad) => new NamedPipeServerStream(ad, PipeDirection.InOut, 1);
    }
}
