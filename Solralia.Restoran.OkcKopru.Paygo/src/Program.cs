/*
 * Acts either as the long-running server, when given --sunucu, or as a one-shot client that sends
 * a single JSON request line over the named pipe Sunucu.Kanal and prints the single-line reply.
 * The request comes from the first management flag in the arguments or else from one line of
 * standard input. If the server is not running, the client starts this same executable with
 * --sunucu and keeps trying to connect. The shared flag _ulasildi records whether any connection
 * succeeded, which decides the error text printed when no reply arrives.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    public static class Program
    {
        /// <summary>
        /// Set once Baglan succeeds and never reset, so it stays true even if a later retry fails
        /// to connect.
        /// </summary>
        static bool _ulasildi;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcess(string uygulama, StringBuilder komut, IntPtr sa, IntPtr ta,
            bool devret, uint bayrak, IntPtr ortam, string klasor,
            ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr tutamac);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Starts the process with no console window and closes both returned handles at once
        /// because the child is never waited on. Any failure returns false so the caller can fall
        /// back to Process.Start.
        /// </summary>
        static bool Dogrudan(string exe, string arg)
        {
            try
            {
                var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                // The exe path is quoted so a path with spaces stays one token. CreateProcess
                // needs a writable command-line buffer, hence the StringBuilder.
                var komut = new StringBuilder("\"" + exe + "\" " + arg);
                const uint NO_WINDOW = 0x08000000;
                PROCESS_INFORMATION pi;
                if (!CreateProcess(null, komut, IntPtr.Zero, IntPtr.Zero, false,
                        NO_WINDOW, IntPtr.Zero, Ayarlar.CalismaKlasoru(), ref si, out pi))
                    return false;
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            catch { return false; }
        }

        static readonly string[] Yonetim = { "--durum", "--esle", "--acik-fis-iptal", "--x-raporu", "--z-raporu", "--dur" };

        /// <summary>
        /// `--sunucu` yazar kasayı tutan süreci çalıştırır; Yonetim bayrakları sunucuya sorar; yoksa
        /// standart girişten bir satır komut sunucuya gider ve cevabı tek satır olarak yazılır.
        /// </summary>
        public static int Main(string[] args)
        {
            var k = Array.IndexOf(args, "--kasa");
            if (k >= 0 && k + 1 < args.Length) Ayarlar.KasaSec(args[k + 1]);
            Ayarlar.Devral();
            Ayarlar.Sahiplen(Ayarlar.Yol());
            System.IO.Directory.CreateDirectory(Ayarlar.KasaKlasoru());
            System.IO.Directory.CreateDirectory(Ayarlar.CalismaKlasoru());
            if (Array.IndexOf(args, "--sunucu") >= 0) return Sunucu.Calistir();

            // Takes the first argument that matches a management flag. "--z-raporu" becomes
            // {"komut":"rapor","tur":"z"} and "--dur" becomes {"komut":"dur"}. With no flag, a
            // closed standard input yields "".
            var yonetim = Array.Find(args, a => Array.IndexOf(Yonetim, a) >= 0);
            var istek = yonetim == null ? Console.In.ReadLine() ?? ""
                : Json.Yaz(yonetim == "--x-raporu" || yonetim == "--z-raporu"
                    ? new Komut { Ad = "rapor", Tur = yonetim.Substring(2, 1) }
                    : new Komut { Ad = yonetim.Substring(2) });
            // Satış, ayardaki satış süresi ve bağlantı payı kadar beklenir; öbür komutlar üç dakika.
            var sure = TimeSpan.FromMinutes(3);
            if (Satismi(istek))
            {
                Ayarlar ayar;
                // If the settings cannot be read, the timeout comes from a default-constructed
                // Ayarlar.
                try { ayar = Ayarlar.Oku(Ayarlar.Yol()); }
                catch (Exception) { ayar = new Ayarlar(); }
                sure = ayar.SatisSuresi + TimeSpan.FromMinutes(1);
            }
            var cevap = Sor(istek, sure);
            // Retries once, only when the reply sets yeniden and the server stops within about 15
            // seconds. The second reply replaces the first even if it is null.
            if (YenidenDenenmeli(cevap) && KapanmasiniBekle()) cevap = Sor(istek, sure);
            // A null reply after a connection means the outcome is unknown, while no connection at
            // all is a definite error. The exit code is 0 in every case.
            Console.Out.WriteLine(cevap ?? Json.Yaz(_ulasildi
                ? Sonuc.Bilinmiyor("Köprü sunucusu zamanında cevap vermedi.")
                : Sonuc.HataOldu("Köprü sunucusuna ulaşılamadı.")));
            return 0;
        }

        static bool Satismi(string istek)
        {
            // Unparseable input counts as not a sale, so it keeps the three-minute wait.
            try { return Json.Oku<Komut>(istek)?.Ad == "satis"; }
            catch (Exception) { return false; }
        }

        static bool YenidenDenenmeli(string cevap)
        {
            if (string.IsNullOrWhiteSpace(cevap)) return false;
            try { return Json.Oku<Sonuc>(cevap)?.Yeniden == true; }
            catch { return false; }
        }

        static bool KapanmasiniBekle()
        {
            for (int i = 0; i < 150; i++)
            {
                if (!Sunucu.Calisiyor()) return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        static string Sor(string istek, TimeSpan sure)
        {
            using (var kanal = new NamedPipeClientStream(".", Sunucu.Kanal, PipeDirection.InOut))
            {
                if (!Baglan(kanal)) return null;
                _ulasildi = true;
                try
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the line starts directly
                    // with the JSON.
                    var yaz = new System.IO.StreamWriter(kanal, new UTF8Encoding(false), 4096, true);
                    yaz.WriteLine(istek);
                    yaz.Flush();
                    var oku = new System.IO.StreamReader(kanal, new UTF8Encoding(false));
                    // ReadToEnd completes only when the server closes its end. Running it as a
                    // task lets the wait be bounded by sure, and a timeout returns null without
                    // the read finishing.
                    var gorev = Task.Run(() => oku.ReadToEnd());
                    return gorev.Wait(sure) ? gorev.Result.TrimEnd() : null;
                }
                catch (System.IO.IOException) { return null; }
            }
        }

        /// <summary>
        /// Tries for up to five minutes, with each Connect waiting 2 seconds and a 200 ms pause
        /// after a timeout or IO error. It starts the server at most twice.
        /// </summary>
        static bool Baglan(NamedPipeClientStream kanal)
        {
            int acilis = 0;
            var son = DateTime.Now + TimeSpan.FromMinutes(5);
            while (DateTime.Now < son)
            {
                if (!Sunucu.Calisiyor())
                {
                    // First not-running check: acilis 0, so start. Second: 1, so start again.
                    // Third: 2, so give up.
                    if (acilis++ == 2) return false;
                    Baslat();
                }
                try { kanal.Connect(2000); return true; }
                catch (Exception e) when (e is TimeoutException || e is System.IO.IOException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            return false;
        }

        static void Baslat()
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string anahtar = Ayarlar.KasaAnahtari;
            // The --kasa key is passed on so the new server uses the same selection as this
            // client.
            string arg = anahtar != null ? "--sunucu --kasa " + anahtar : "--sunucu";
            if (!Dogrudan(exe, arg))
                Process.Start(new ProcessStartInfo(exe, arg) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Ayarlar.CalismaKlasoru() });
            // Waits up to about 5 seconds (50 × 100 ms) for the server to appear, and returns
            // either way. Baglan then keeps trying to connect.
            for (int i = 0; i < 50 && !Sunucu.Calisiyor(); i++)
                System.Threading.Thread.Sleep(100);
        }
    }
}
