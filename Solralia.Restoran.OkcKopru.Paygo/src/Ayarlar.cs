using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>Köprü ayarları (paygo-kopru.json).</summary>
    [DataContract]
    public sealed class Ayarlar
    {
        /// <summary>"tcp" ise yazar kasa Ethernet/Wi-Fi üzerinden ("ip", "tcp_port");
        /// başkasıysa (boş dahil) USB/seri ("seri_port").</summary>
        [DataMember(Name = "baglanti")] public string? Baglanti { get; set; }
        [DataMember(Name = "seri_port")] public string? SeriPort { get; set; }
        [DataMember(Name = "usb_ornek")] public string? UsbOrnek { get; set; }
        [DataMember(Name = "ip")] public string? Ip { get; set; }
        [DataMember(Name = "tcp_port")] public int? TcpPort { get; set; }
        [DataMember(Name = "kisimlar")] public Dictionary<string, int>? Kisimlar { get; set; }
        [DataMember(Name = "kasiyer_no")] public string? KasiyerNo { get; set; }
        [DataMember(Name = "kasiyer_sifre")] public string? KasiyerSifre { get; set; }
        /// <summary>Ödeme için fiş açıkken beklenen en çok süre (sn); 30-890. Boşsa 170.</summary>
        [DataMember(Name = "satis_bekleme")] public int? SatisBekleme { get; set; }
        /// <summary>Cihaz tanıtımı (cihaz_firma/cihaz_model/cihaz_surum): boşsa
        /// "NewLand"/"EXTDEVICEDLL"/"001009".</summary>
        [DataMember(Name = "cihaz_firma")] public string? CihazFirma { get; set; }
        [DataMember(Name = "cihaz_model")] public string? CihazModel { get; set; }
        [DataMember(Name = "cihaz_surum")] public string? CihazSurum { get; set; }

        public bool Tcp => string.Equals((Baglanti ?? "").Trim(), "tcp", StringComparison.OrdinalIgnoreCase);

        /// <summary>USB köprüsünün portu: önce seri_port (genelde COM3) — o yoksa,
        /// anahtarlı kurulumda bu kasanın USB örneğinden çözer; anahtarsız kurulumda
        /// OtomatikPort. Bulunamazsa boş.</summary>
        public string Port
        {
            get
            {
                // Upper-casing first lets a lower-case entry such as "com3" pass the COM prefix
                // test here and in Oku, which requires the result to start with "COM".
                var sp = (SeriPort ?? "").Trim().ToUpperInvariant();   // "com3" gibi yazımlar: büyültülmüş
                if (sp.StartsWith("COM")) return sp;
                // In a keyed install the port comes only from this till's own USB instance, so it
                // never falls back to whatever register was plugged in first; an unmatched
                // instance yields an empty string and Oku then rejects it.
                if (KasaAnahtari != null)
                {
                    var ornek = UsbOrnek;
                    return Cihazlar().FirstOrDefault(c => string.Equals(c.Ornek, ornek,
                        StringComparison.OrdinalIgnoreCase)).Port ?? "";
                }
                // Unkeyed installs take the first plugged-in PayGo device, so with two registers
                // attached the choice follows registry enumeration order.
                return OtomatikPort() ?? "";
            }
        }

        /// <summary>Takılı ilk PayGo USB cihazının COM port adı; yoksa null.</summary>
        public static string? OtomatikPort() =>
            Cihazlar().Select(c => c.Port).FirstOrDefault();

        /// <summary>Takılı PayGo USB cihazları (USB aygıt örneği, COM portu): VID_1E0E kayıtlarından,
        /// şu an var olan bir seri portla eşleşenler.</summary>
        public static List<(string Ornek, string Port)> Cihazlar()
        {
            var liste = new List<(string, string)>();
            try
            {
                // Only devices whose PortName is currently present are listed, so registry entries
                // left behind by unplugged registers are skipped.
                var dolu = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
                using var usb = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
                foreach (var vidKayit in usb?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    if (!vidKayit.StartsWith("VID_1E0E", StringComparison.OrdinalIgnoreCase)) continue;
                    using var vid = usb!.OpenSubKey(vidKayit);
                    foreach (var ad in vid?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var p = vid!.OpenSubKey(ad + @"\Device Parameters");
                        if (p?.GetValue("PortName") is string port && dolu.Contains(port))
                            liste.Add((vidKayit + "\\" + ad, port.ToUpperInvariant()));
                    }
                }
            }
            catch { }   // kayıt okunamadı: kasa bulunamadı say
            // Any registry failure returns an empty or partial list instead of throwing, which
            // callers read as "no register found".
            return liste;
        }

        /// <summary>Anahtarlı kurulumda, ayarda seri port ya da USB örneği seçili değilse (TCP hariç),
        /// hiçbir köprünün ayırmadığı tek PayGo yazar kasasının USB örneğini bu dosyaya yazar.</summary>
        public static void Sahiplen(string yol)
        {
            if (KasaAnahtari == null || !File.Exists(yol)) return;
            // The lock is taken before reading the file so two starting bridges cannot both see
            // the same free register and claim it twice.
            using var kilit = CihazKilidi();   // iki başlangıç birbirini okumadan önce bitsin
            try
            {
                var a = Json.Oku<Ayarlar>(File.ReadAllText(yol));
                // A null or unreadable settings file, TCP mode, a pinned COM port or an already
                // chosen instance all leave the file untouched.
                if (a == null || a.Tcp || (a.SeriPort ?? "").Trim().ToUpperInvariant().StartsWith("COM")
                    || !Bos(a.UsbOrnek)) return;   // TCP, COM'la sabitlenmiş ya da örnek zaten seçili
                var serbest = Ayrilmamis();
                // The instance is written only when exactly one register is unclaimed; with zero
                // or several the choice is left to the user, and Oku then reports the ambiguity.
                if (serbest is { Count: 1 }) { a.UsbOrnek = serbest[0].Ornek; File.WriteAllText(yol, Json.Yaz(a)); }
            }
            finally { kilit.Birak(); }
        }

        /// <summary>Sahiplen ve Devral için sistem çapında kilit: iki köprü aynı ayarı aynı anda
        /// okuyup yazmasın.</summary>
        private static Kilit CihazKilidi() => new Kilit();

        /// <summary>Hiçbir köprünün ayarına yazılmamış, bilgisayardaki PayGo yazar kasaları.</summary>
        public static List<(string Ornek, string Port)> Ayrilmamis()
        {
            var ayrilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ust = Path.Combine(Klasor(), "paygo", "kasalar");
            foreach (var kasa in Directory.Exists(ust) ? Directory.GetDirectories(ust) : Array.Empty<string>())
            {
                try
                {
                    // This till's own folder is skipped so its current instance still counts as
                    // free and stays selectable.
                    if (string.Equals(Path.GetFileName(kasa), KasaAnahtari,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    var o = Json.Oku<Ayarlar>(File.ReadAllText(Path.Combine(kasa, "paygo-kopru.json")))?.UsbOrnek;
                    if (o is { Length: > 0 }) ayrilan.Add(o);
                }
                catch { }   // eşin dosyası okunamadı/bozuk: ayrılmış saymıyoruz
            }
            // Matching is case-insensitive on the full "VID_...\instance" key built in Cihazlar,
            // so the stored value must keep that form.
            return Cihazlar().Where(c => !ayrilan.Contains(c.Ornek)).ToList();
        }

        // ---- TCP/IP ----

        /// <summary>Yazar kasanın IP adresi ("ip").</summary>
        public string Adres => (Ip ?? "").Trim();

        /// <summary>IP bağlantısında yazar kasanın tcp portu (boşsa 41200).</summary>
        public int AdresPortu => TcpPort is > 0 ? TcpPort.Value : 41200;

        /// <summary>Satış bekleme süresi (SatisBekleme, 30-890 sn aralığında, yoksa 170 sn).</summary>
        public TimeSpan SatisSuresi =>
            TimeSpan.FromSeconds(Math.Max(30, Math.Min(SatisBekleme ?? 170, 890)));

        /// <summary>cihaz_firma boşsa "NewLand".</summary>
        public string Firma => Bos(CihazFirma) ? "NewLand" : CihazFirma!.Trim();
        /// <summary>cihaz_model boşsa "EXTDEVICEDLL".</summary>
        public string Model => Bos(CihazModel) ? "EXTDEVICEDLL" : CihazModel!.Trim();
        /// <summary>cihaz_surum boşsa "001009".</summary>
        public string Surum => Bos(CihazSurum) ? "001009" : CihazSurum!.Trim();

        public string Nereye =>
            Tcp ? $"{Adres}:{AdresPortu}" : Port;

        /// <summary>Restoranın belge parçası → PayGo KDV kısmı (1-99). Anahtarlar metin olarak gelir.</summary>
        public IReadOnlyDictionary<int, int> KisimHaritasi()
        {
            var harita = new Dictionary<int, int>();
            foreach (var kayit in Kisimlar ?? new Dictionary<string, int>())
                if (int.TryParse(kayit.Key, out var parca) && kayit.Value is >= 1 and <= 99) harita[parca] = kayit.Value;
            return harita;
        }

        public static string Klasor() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolraliaRestoranAjan");

        /// <summary>Kasa anahtarı (r); yoksa null (anahtarsız kurulum).</summary>
        public static string? KasaAnahtari { get; private set; }

        public static void KasaSec(string? anahtar)
        {
            // Only ASCII letters and digits, '-' and '_' are kept, up to 40 characters, so the key
            // is safe as a folder name; "kasa 1/ü" becomes "kasa1".
            var temiz = new string((anahtar ?? "").Where(c =>
                char.IsLetterOrDigit(c) && c < 128 || c is '-' or '_').Take(40).ToArray());
            // A key that is empty after filtering counts as an unkeyed install, so every path
            // falls back to the shared folders.
            KasaAnahtari = temiz.Length > 0 ? temiz : null;
        }

        /// <summary>Anahtarlı kurulumda kasanın kendi klasörü (paygo\kasalar\&lt;anahtar&gt;); yoksa ana klasör.</summary>
        public static string KasaKlasoru() =>
            KasaAnahtari is null ? Klasor() : Path.Combine(Klasor(), "paygo", "kasalar", KasaAnahtari);

        /// <summary>Çalışma klasörü: anahtarlı kurulumda KasaKlasoru, yoksa ana klasörün altındaki paygo.</summary>
        public static string CalismaKlasoru() =>
            KasaAnahtari is null ? Path.Combine(Klasor(), "paygo") : KasaKlasoru();

        public static string Yol() => Path.Combine(KasaKlasoru(), "paygo-kopru.json");
        public static string GunlukYolu() => Path.Combine(KasaKlasoru(), "paygo-kopru-gunluk.json");

        /// <summary>Anahtarlı kurulumda kasanın kendi ayarı yoksa, eski (anahtarsız) kurulumun ayarını,
        /// .ECR dosyalarını ve günlüğünü bir kereliğine kasa klasörüne kopyalar; eski ayar dosyası
        /// ".devredildi-&lt;anahtar&gt;" adıyla bir yana konur.</summary>
        public static void Devral()
        {
            var eski = Path.Combine(Klasor(), "paygo-kopru.json");
            // This is a quick check without the lock; the file is checked again after the lock is
            // taken because a peer may have moved it in the meantime.
            if (KasaAnahtari == null || File.Exists(Yol()) || !File.Exists(eski)) return;
            using var kilit = CihazKilidi();   // iki eş aynı anda devralmasın
            try
            {
                // If a peer already took over while we waited, the old file is gone and nothing is
                // copied again.
                if (!File.Exists(eski)) return;
                Directory.CreateDirectory(KasaKlasoru());
                var calisma = Path.Combine(Klasor(), "paygo");
                foreach (var f in Directory.Exists(calisma) ? Directory.GetFiles(calisma, "*.ECR", SearchOption.TopDirectoryOnly) : Array.Empty<string>())
                    File.Copy(f, Path.Combine(KasaKlasoru(), Path.GetFileName(f)), true);
                var eskiGunluk = Path.Combine(Klasor(), "paygo-kopru-gunluk.json");
                if (File.Exists(eskiGunluk)) File.Copy(eskiGunluk, GunlukYolu(), true);
                // Settings are copied last and the old file is renamed only after that, so an
                // interrupted takeover leaves the old file in place for a retry.
                File.Copy(eski, Yol(), true);
                // After the rename no other till can take over the same old settings, so only the
                // first keyed till inherits them.
                File.Move(eski, eski + ".devredildi-" + KasaAnahtari);
            }
            finally { kilit.Birak(); }
        }

        public static Ayarlar Oku(string yol)
        {
            if (!File.Exists(yol)) throw new InvalidOperationException("PayGo köprü ayarı yok: " + yol);
            var a = Json.Oku<Ayarlar>(File.ReadAllText(yol))
                ?? throw new InvalidOperationException("PayGo köprü ayarı okunamadı: " + yol);
            // TCP'de IP adresi, aksi hâlde bir COM portu gerekir.
            if (a.Tcp ? a.Adres.Length == 0
                      : !a.Port.StartsWith("COM"))
                throw new InvalidOperationException(a.Tcp
                    ? "PayGo köprü ayarında yazar kasanın IP adresi (\"ip\") yok."
                    : KasaAnahtari != null && Bos(a.UsbOrnek) && Ayrilmamis().Count > 1
                        ? "Bu kasanın yazar kasası henüz belirlenmedi (bilgisayarda birden çok yazar kasa var): Mali Fişler → Yazar kasa kurulumu → Eşleme."
                        : "Yazar kasa USB'de bulunamadı: kablo takılı ve cihaz açık mı?");
            return a;
        }

        private static bool Bos(string? s) => string.IsNullOrWhiteSpace(s);

        /// <summary>Sistem çapında adlı mutex ("Global\" öneki oturumlar arası); en çok 30 sn beklenir.</summary>
        private sealed class Kilit : IDisposable
        {
            private readonly System.Threading.Mutex _m = new(false, @"Global\SolraliaPaygoKopruCihaz");
            private readonly bool _alindi;

            public Kilit()
            {
                // After a 30-second timeout the constructor still returns, and the caller goes on
                // without holding the lock; Birak then skips ReleaseMutex, since releasing an
                // unowned mutex would throw.
                try { _alindi = _m.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (System.Threading.AbandonedMutexException) { _alindi = true; }
            }

            public void Birak()
            {
                if (_alindi) _m.ReleaseMutex();
            }

            public void Dispose()
            {
                // Disposing closes the handle only; Birak must run first or the mutex stays owned
                // until the thread exits.
                _m.Dispose();
            }
        }
    }
}
