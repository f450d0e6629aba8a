/*
 * Handles the bridge's two setup steps, plus a Win32 helper that raises the pairing window. Kur
 * validates the serial, merges it into any existing settings at Ayarlar.Yol(), assigns a free port
 * on first setup, and returns the IP, port and application number to enter when pairing. Esle
 * needs that file to exist. It launches the pairing executable in the register folder, waits until
 * the executable exits or 140 seconds pass, then runs the caller's connection test. Both steps use
 * the register key chosen earlier through Ayarlar.KasaSec.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Solralia.Restoran.OkcKopru;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Köprünün kurulumu: sicil no <c>inpos-kopru.json</c>'a yazılır, eşleme için
    /// Inpos'un kendi eşleme aracı açılır.
    /// </summary>
    public static class Kurulum
    {
        private static readonly TimeSpan EslemeSuresi = TimeSpan.FromSeconds(140);

        public static Sonuc Kur(Dictionary<string, string> kurulum)
        {
            // A missing key becomes empty and fails the length check below.
            var sicil = (kurulum.TryGetValue("sicil_no", out var s) ? s : "").Trim().ToUpperInvariant();
            if (sicil.Length != 12)
                return Sonuc.HataOldu("Sicil no 12 karakter olmalı (cihazın arkasındaki S/N).");
            // A missing, non-numeric or zero value falls back to 1.
            var uygulama = kurulum.TryGetValue("uygulama_no", out var u) && uint.TryParse(u, out var ua) && ua > 0
                ? ua : 1u;

            var yol = Ayarlar.Yol();
            Ayarlar? onceki = null;
            // An unreadable earlier file is ignored and setup starts from defaults. Otherwise its
            // port and timeouts are kept.
            try
            {
                if (File.Exists(yol))
                    onceki = Json.Oku<Ayarlar>(File.ReadAllText(yol));
            }
            catch { }
            var ayarlar = onceki ?? new Ayarlar();
            ayarlar.SicilNo = sicil;
            ayarlar.UygulamaNo = uygulama;
            // A port is assigned only when none is stored, because changing it would require
            // pairing again.
            if (ayarlar.Port == null) ayarlar.Port = BosPort();

            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.WriteAllText(yol, Json.Yaz(ayarlar));
            // Durum "kesildi" is the same value Esle checks in the result of dene.
            return new Sonuc
            {
                Durum = "kesildi",
                Metin = $"Ayar kaydedildi. Eşlemede yazılacak: IP {Ipler()} · Port {ayarlar.DinlenenPort} · " +
                    $"Uygulama no {uygulama} · Sicil {sicil}\n" +
                    "Bu bilgisayarın IP'si modemde sabitlenmeli; değişirse eşleme bozulur.",
            };
        }

        /// <summary>Eşleme aracını açar, kapanınca ya da süre dolunca bağlantıyı dener.</summary>
        public static Sonuc Esle(Func<Sonuc> dene)
        {
            // The tool is expected in an esleme folder next to the running application.
            var arac = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esleme", "inposgmp3.exe");
            if (!File.Exists(arac))
                return Sonuc.HataOldu($"Inpos eşleme aracı bulunamadı ({arac}); Lanlalix Restoran'ı güncelleyin.");

            if (!File.Exists(Ayarlar.Yol()))
                return Sonuc.HataOldu("Önce sicil no adımını tamamlayın.");
            // The 140-second deadline starts before launch, so it includes the tool's startup
            // time.
            var son = DateTime.Now + EslemeSuresi;
            using var surec = Process.Start(new ProcessStartInfo(arac)
            {
                UseShellExecute = true,
                WorkingDirectory = Ayarlar.KasaKlasoru(),
            });
            if (surec == null) return Sonuc.HataOldu("Inpos eşleme aracı açılamadı.");
            Pencere.OneGetir(surec);
            while (DateTime.Now < son && !surec.HasExited) Thread.Sleep(500);
            // Called whether the tool exited or the deadline passed.
            Kapat(surec);

            // Success is judged only by the caller's connection test, not by how the tool ended.
            var sonuc = dene();
            return sonuc.Durum == "kesildi"
                ? sonuc
                : Sonuc.HataOldu("Yazar kasa bu bilgisayara bağlanmadı; eşleme yapılmamış olabilir. " +
                    "Cihazda Uygulama Eşle → Giriş, hemen ardından pencerede Eşle; " +
                    "\"Eşleşme başarılı\" görünce pencereyi kapatın. (" + sonuc.Hata + ")");
        }

        private static void Kapat(Process surec)
        {
            try
            {
                if (surec.HasExited) return;
                // Asks the window to close and waits 2 s; the process is killed if it has no
                // window to close or is still running after the wait.
                if (!surec.CloseMainWindow() || !surec.WaitForExit(2000)) surec.Kill();
            }
            catch
            {
                // Pencere zaten kendiliğinden kapanmış olabilir; bu normal.
            }
        }

        /// <summary>
        /// Çakışmayan port: önce diğer kasaların ayarlarındaki portlar düşülür; sonra
        /// 59000-59049 içinde ilk boş olan seçilir.
        /// </summary>
        private static ushort BosPort()
        {
            // Collects ports from the other registers' settings and the root file, excluding this
            // register's own file. For example, if others use 59000 and 59001, the result is
            // 59002. A stored null port counts as 59000 through DinlenenPort.
            var kullanan = new HashSet<ushort>();
            var klasor = Path.Combine(Ayarlar.Klasor(), "inpos", "kasalar");
            var yollar = Directory.Exists(klasor)
                ? Directory.GetFiles(klasor, "inpos-kopru.json", SearchOption.AllDirectories)
                : Array.Empty<string>();
            foreach (var y in yollar.Append(Path.Combine(Ayarlar.Klasor(), "inpos-kopru.json"))
                .Where(y => File.Exists(y) && !string.Equals(Path.GetFullPath(y),
                    Path.GetFullPath(Ayarlar.Yol()), StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var a = Json.Oku<Ayarlar>(File.ReadAllText(y));
                    if (a != null) kullanan.Add(a.DinlenenPort);
                }
                catch { }
            }
            for (ushort p = 59000; p < 59050; p++)
                if (!kullanan.Contains(p)) return p;
            // Reached only when all 50 ports are taken.
            return 59000;
        }

        private static string Ipler()
        {
            // Keeps IPv4 addresses of interfaces that are up, excluding loopback, tunnel and
            // 169.254 link-local addresses. Ethernet comes first, duplicates are dropped, and the
            // rest are joined with " / ".
            var adresler = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                        and not NetworkInterfaceType.Tunnel)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                    && !a.Address.ToString().StartsWith("169.254."))
                .Select(a => a.Address.ToString())
                .Distinct().ToList();
            return adresler.Count == 0 ? "bulunamadı (ağ kablosu takılı mı?)" : string.Join(" / ", adresler);
        }
    }

    internal static class Pencere
    {
        private const uint Boyutlama = 3;
        private static readonly IntPtr EnUstte = new(-1);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr pencere, int komut);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr pencere);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr pencere, IntPtr sonra, int x, int y, int en, int boy, uint bayrak);

        /// <summary>
        /// Polls up to 50 times at 200 ms intervals, about 10 s, for the main window. Refresh is
        /// needed because Process caches MainWindowHandle. Any error is swallowed, since raising
        /// the window is optional.
        /// </summary>
        public static void OneGetir(Process surec)
        {
            try
            {
                for (var i = 0; i < 50 && !surec.HasExited; i++)
                {
                    surec.Refresh();
                    if (surec.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(surec.MainWindowHandle, 9);
                        // Windows izin vermezse sessizce düşer.
                        SetWindowPos(surec.MainWindowHandle, EnUstte, 0, 0, 0, 0, Boyutlama);
                        SetForegroundWindow(surec.MainWindowHandle);
                        return;
                    }
                    Thread.Sleep(200);
                }
            }
            catch { }
        }
    }
}
