using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Client side of the named pipe: sends one request line and reads the reply until the server
    /// closes the pipe, starting a hidden server process when none is running.
    /// </summary>
    public static class Program
    {
        private static readonly string[] Yonetim = { "--durum", "--dur" };

        /// <summary>
        /// `--sunucu` yazar kasayı tutan süreci çalıştırır; `--durum`/`--dur` sunucuya sorar; yoksa
        /// standart girişten bir satır komut sunucuya gider ve cevabı tek satır olarak yazılır.
        /// </summary>
        public static int Main(string[] args)
        {
            var k = Array.IndexOf(args, "--kasa");
            if (k >= 0 && k + 1 < args.Length) Ayarlar.KasaSec(args[k + 1]);
            Ayarlar.Devral();
            Directory.CreateDirectory(Ayarlar.KasaKlasoru());
            if (Array.IndexOf(args, "--sunucu") >= 0) return Sunucu.Calistir();

            var yonetim = Array.Find(args, a => Array.IndexOf(Yonetim, a) >= 0);
            var istek = yonetim != null ? Json.Yaz(new Komut { Ad = yonetim.Substring(2) }) : Console.In.ReadLine() ?? "";
            // Satış, ayardaki satış süresi ve bağlantı süresi kadar beklenir; öbür komutlar üç dakika.
            var sure = TimeSpan.FromMinutes(3);
            if (Satismi(istek))
            {
                Ayarlar ayar;
                try { ayar = Ayarlar.Oku(Ayarlar.Yol()); }
                catch (Exception) { ayar = new Ayarlar(); }
                sure = ayar.SatisSuresi + ayar.BaglantiSuresi;
            }
            var cevap = Sor(istek, sure) ?? Json.Yaz(_ulasildi
                ? Sonuc.Bilinmiyor("Köprü sunucusu zamanında cevap vermedi.")
                : Sonuc.HataOldu("Köprü sunucusuna ulaşılamadı."));
            Console.Out.WriteLine(cevap);
            return 0;
        }

        /// <summary>
        /// İsteği kanala yazar ve yanıtı en çok <paramref name="sure"/> kadar bekler.
        /// Bağlanılamazsa, süre dolarsa ya da kanal koparsa null döner.
        /// </summary>
        private static string Sor(string istek, TimeSpan sure)
        {
            using (var kanal = new NamedPipeClientStream(".", Sunucu.Kanal, PipeDirection.InOut))
            {
                if (!Baglan(kanal)) return null;
                // Set only after a successful connection, so it records that a server was reached
                // even if the reply later times out.
                _ulasildi = true;
                try
                {
                    // The writer leaves the stream open, so the reader below can use the same
                    // pipe; the encoding writes no byte-order mark, which would otherwise come
                    // before the JSON.
                    var yaz = new StreamWriter(kanal, new UTF8Encoding(false), 4096, true);
                    yaz.WriteLine(istek);
                    yaz.Flush();

                    // Kanal üzerinde ReadToEnd sunucu kanalı kapatana kadar döner;
                    // süre sınırı için okuma ayrı bir görevde tutuluyor.
                    var okur = new StreamReader(kanal, new UTF8Encoding(false));
                    var bekleyen = Task.Run(() => okur.ReadToEnd());
                    // On timeout the reading task keeps running, but disposing the pipe at the end
                    // of the using block ends it.
                    return bekleyen.Wait(sure) ? bekleyen.Result.TrimEnd() : null;
                }
                catch (IOException)
                {
                    // Sunucu yanıtı yazarken düştü.
                    return null;
                }
            }
        }

        private static bool _ulasildi;

        private static bool Satismi(string istek)
        {
            try { return Json.Oku<Komut>(istek)?.Ad == "satis"; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sunucuya bağlanır; sunucu çalışmıyorsa açar. Beş dakika içinde ya da iki
        /// açılış denemesinden sonra bağlanılamazsa false döner.
        /// </summary>
        private static bool Baglan(NamedPipeClientStream kanal)
        {
            var acilis = 0;
            var son = DateTime.Now + TimeSpan.FromMinutes(5);
            while (DateTime.Now < son)
            {
                if (!Sunucu.Calisiyor())
                {
                    // Allows two launches; the third time the server is found not running, the
                    // attempt gives up instead of starting another copy.
                    if (++acilis == 3) return false;
                    Baslat();
                }
                try
                {
                    // Each attempt waits at most two seconds, so the five-minute deadline is
                    // checked between tries rather than during one.
                    kanal.Connect(2000);
                    return true;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    Thread.Sleep(200);
                }
            }
            return false;
        }

        /// <summary>
        /// Sunucuyu yeni, gizli bir süreç olarak açar ve dinlemeye başlamasını kısa bir süre bekler.
        /// </summary>
        private static void Baslat()
        {
            var ek = "--sunucu";
            var kasa = Ayarlar.KasaAnahtari;
            // Embedded quotes are escaped with a backslash so the key stays a single argument.
            if (kasa != null) ek += " --kasa \"" + kasa.Replace("\"", "\\\"") + "\"";
            Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, ek)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Ayarlar.KasaKlasoru(),
            });
            // Polls up to 50 times, 100 ms apart, so about five seconds, then returns whether or
            // not the server is up.
            for (var t = 0; t < 50 && !Sunucu.Calisiyor(); t++) Thread.Sleep(100);
        }
    }
}
