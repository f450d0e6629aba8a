/*
 * Holds the bridge's JSON settings, the per-register file paths, and a small persistent journal of
 * sale records. KasaSec must run before Yol, GunlukYolu or Devral, because the static KasaAnahtari
 * it sets decides whether paths point at the root folder or at inpos\kasalar\<key>. Devral moves a
 * root-level settings file and journal into the selected register's folder once, under a
 * machine-wide mutex. Ayarlar.Oku loads settings and rejects a serial that is not 12 characters
 * after trimming. Gunluk loads its record list once and rewrites the whole list on every Yaz
 * through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Inpos köprüsünün ayarı: <c>%AppData%\SolraliaRestoranAjan\inpos-kopru.json</c>
    /// (kasa seçildiyse <c>inpos\kasalar\&lt;anahtar&gt;</c> altında).
    /// </summary>
    [DataContract]
    public sealed class Ayarlar
    {
        /// <summary>Cihazın arkasındaki 12 karakterlik sicil no (S/N).</summary>
        [DataMember(Name = "sicil_no")] public string? SicilNo { get; set; }

        /// <summary>Yazılımın cihaza tanıttığı uygulama numarası; verilmezse 1.</summary>
        [DataMember(Name = "uygulama_no")] public uint? UygulamaNo { get; set; }

        /// <summary>Dinlenen IP; verilmezse tüm arayüzler.</summary>
        [DataMember(Name = "dinle_ip")] public string? DinleIp { get; set; }

        /// <summary>
        /// Yazar kasanın bağlanacağı TCP portu. Eşleme bu porta yapıldığı için sonradan
        /// değiştirilirse yeniden eşleme gerekir.
        /// </summary>
        [DataMember(Name = "port")] public ushort? Port { get; set; }

        /// <summary>Bağlantı için beklenecek süre (sn).</summary>
        [DataMember(Name = "baglanti_bekleme")] public int? BaglantiBekleme { get; set; }

        /// <summary>Satış için beklenecek süre (sn).</summary>
        [DataMember(Name = "satis_bekleme")] public int? SatisBekleme { get; set; }

        /// <summary>
        /// Read through Kilitle; a missing value means the keys are locked.
        /// </summary>
        [DataMember(Name = "tuslari_kilitle")] public bool? TuslariKilitle { get; set; }

        [DataMember(Name = "kisimlar")] public Dictionary<string, int>? Kisimlar { get; set; }

        /// <summary>Boşlukları atılmış, büyük harfli sicil no.</summary>
        public string Sicil => (SicilNo ?? "").Trim().ToUpperInvariant();

        /// <summary>Uygulama numarası; verilmemişse 1.</summary>
        public uint Uygulama => UygulamaNo ?? 1;

        public string Ip => string.IsNullOrWhiteSpace(DinleIp) ? "0.0.0.0" : DinleIp!.Trim();

        /// <summary>
        /// A null or zero port falls back to 59000, which is also where BosPort starts its scan.
        /// </summary>
        public ushort DinlenenPort => Port.HasValue && Port.Value > 0 ? Port.Value : (ushort)59000;

        /// <summary>
        /// Clamped to 3..120 seconds with a default of 20; for example, 200 becomes 120 and 1
        /// becomes 3.
        /// </summary>
        public TimeSpan BaglantiSuresi =>
            TimeSpan.FromSeconds(Math.Max(3, Math.Min(BaglantiBekleme ?? 20, 120)));

        /// <summary>
        /// Clamped to 30..890 seconds with a default of 170; for example, 10 becomes 30.
        /// </summary>
        public TimeSpan SatisSuresi =>
            TimeSpan.FromSeconds(Math.Max(30, Math.Min(SatisBekleme ?? 170, 890)));

        public bool Kilitle => TuslariKilitle ?? true;

        public static string Klasor() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolraliaRestoranAjan");

        /// <summary>Seçili kasanın anahtarı; seçilmemişse null.</summary>
        public static string? KasaAnahtari { get; private set; }

        /// <summary>
        /// Keeps only ASCII letters and digits, '-' and '_', then at most the first 40 of them, so
        /// the key can be used as a folder name; for example, "Kasa 1/ön" becomes "Kasa1n".
        /// </summary>
        public static void KasaSec(string? anahtar)
        {
            var temiz = new string((anahtar ?? "")
                .Where(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_')
                .Take(40).ToArray());
            // Null, or input with nothing left after filtering, clears the selection, so every
            // path falls back to the root folder.
            KasaAnahtari = temiz.Length > 0 ? temiz : null;
        }

        public static string KasaKlasoru() =>
            KasaAnahtari != null ? Path.Combine(Klasor(), "inpos", "kasalar", KasaAnahtari) : Klasor();

        public static string Yol() => Path.Combine(KasaKlasoru(), "inpos-kopru.json");

        public static string GunlukYolu() => Path.Combine(KasaKlasoru(), "inpos-kopru-gunluk.json");

        /// <summary>Kasa seçiliyse kök klasördeki eski ayarı ve günlüğü kasanın klasörüne taşır.</summary>
        public static void Devral()
        {
            // The old file is always looked up in the root folder, whichever register is selected.
            var eski = Path.Combine(Klasor(), "inpos-kopru.json");
            // Runs only when a register is selected, that register has no settings yet, and the
            // root file still exists.
            if (KasaAnahtari == null || File.Exists(Yol()) || !File.Exists(eski)) return;

            // The global name is shared across processes, so bridges for different registers take
            // turns on the single root file.
            using var kilit = new Mutex(false, "Global\\SolraliaInposKopruDevir");
            var alindi = false;
            try
            {
                // Waits up to 30 s, and a timeout leaves alindi false while the copy still goes
                // ahead. An abandoned mutex is owned by this thread, so it counts as taken.
                try { alindi = kilit.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (AbandonedMutexException) { alindi = true; }

                // Rechecked under the lock because another process may have renamed the root file
                // while this one waited.
                if (!File.Exists(eski)) return;
                Directory.CreateDirectory(KasaKlasoru());
                var eskiGunluk = Path.Combine(Klasor(), "inpos-kopru-gunluk.json");
                // The journal is copied before the settings. If this step throws, Yol() still does
                // not exist, and the next Devral tries again.
                if (File.Exists(eskiGunluk)) File.Copy(eskiGunluk, GunlukYolu(), true);
                File.Copy(eski, Yol(), true);
                // Renaming instead of deleting keeps the old file with the register key as a
                // suffix and stops a second register from inheriting it.
                File.Move(eski, eski + ".devredildi-" + KasaAnahtari);
            }
            finally
            {
                // Releases only a mutex this thread actually holds; after a timeout, ReleaseMutex
                // would throw.
                if (alindi) kilit.ReleaseMutex();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the file is missing, parses to null, or has a bad
        /// serial.
        /// </summary>
        public static Ayarlar Oku(string yol)
        {
            if (!File.Exists(yol))
                throw new InvalidOperationException("Inpos köprü ayarı yok: " + yol);
            var ayarlar = Json.Oku<Ayarlar>(File.ReadAllText(yol)) ??
                throw new InvalidOperationException("Inpos köprü ayarı okunamadı: " + yol);
            // The length is checked on the trimmed, upper-cased Sicil, so surrounding spaces do
            // not count.
            if (ayarlar.Sicil.Length != 12)
                throw new InvalidOperationException(
                    "Inpos köprü ayarında sicil_no 12 karakter olmalı (cihazın arkasındaki S/N).");
            return ayarlar;
        }
    }

    /// <summary>Bir satışın nerede kaldığını anlatan kalıcı kayıt.</summary>
    [DataContract]
    public sealed class Kayit
    {
        /// <summary>
        /// Stage values stored in Asama, in the order a sale passes through them.
        /// </summary>
        public const string Baslatiliyor = "baslatiliyor";
        public const string Satista = "satista";
        public const string Bitiriliyor = "bitiriliyor";
        public const string Bitti = "bitti";

        /// <summary>
        /// Sale amount in kuruş.
        /// </summary>
        [DataMember(Name = "tutar_kurus")]
        public long TutarKurus { get; set; }

        /// <summary>Yazar kasa: Z raporu numarası.</summary>
        [DataMember(Name = "z")]
        public uint? Z { get; set; }

        /// <summary>Yazar kasa: fiş numarası.</summary>
        [DataMember(Name = "fis")]
        public uint? Fis { get; set; }

        [DataMember(Name = "sonuc")]
        public Sonuc? Sonuc { get; set; }

        /// <summary>
        /// Overwritten by Gunluk.Yaz on every save; Gunluk uses it to prune finished records.
        /// </summary>
        [DataMember(Name = "zaman")]
        public DateTime Zaman { get; set; }

        /// <summary>
        /// Lookup key for Gunluk.Bul; matching is exact and case-sensitive.
        /// </summary>
        [DataMember(Name = "referans")]
        public string Referans { get; set; } = "";

        /// <summary>
        /// A new record starts in the Baslatiliyor stage.
        /// </summary>
        [DataMember(Name = "asama")]
        public string Asama { get; set; } = Baslatiliyor;
    }

    /// <summary>Inpos köprüsünün aynı satışı iki kez çalıştırmasını engelleyen günlüğü.</summary>
    public sealed class Gunluk
    {
        private readonly string _yol;
        private readonly List<Kayit> _kayitlar;

        /// <summary>Bitmiş kayıtların günlükte tutulduğu süre.</summary>
        private static readonly TimeSpan Saklama = TimeSpan.FromDays(60);

        public Gunluk(string yol)
        {
            _yol = yol;
            // Records are read only here; later changes to the file by other processes are not
            // seen.
            _kayitlar = Oku(yol);
        }

        /// <summary>
        /// Returns the first record with this reference, or null if there is none.
        /// </summary>
        public Kayit? Bul(string referans) => _kayitlar.FirstOrDefault(k => k.Referans == referans);

        public void Yaz(Kayit kayit)
        {
            kayit.Zaman = DateTime.Now;
            // Contains compares references, so a record fetched with Bul and then changed is not
            // added twice. A new object with the same Referans is appended as a separate entry.
            if (!_kayitlar.Contains(kayit)) _kayitlar.Add(kayit);
            var esik = DateTime.Now - Saklama;
            // Only Bitti records older than 60 days are removed; records in any other stage are
            // kept however old they are.
            _kayitlar.RemoveAll(k => k.Asama == Kayit.Bitti && k.Zaman < esik);

            Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
            // Writing to a temporary file first means a failure mid-write leaves the previous
            // journal intact.
            var gecici = _yol + ".yeni";
            File.WriteAllText(gecici, Json.Yaz(_kayitlar));
            // File.Replace needs an existing target, so the first save uses Move instead.
            if (File.Exists(_yol)) File.Replace(gecici, _yol, null);
            else File.Move(gecici, _yol);
        }

        private static List<Kayit> Oku(string yol)
        {
            // A missing file means an empty journal; content that parses to null throws instead.
            if (!File.Exists(yol)) return new List<Kayit>();
            return Json.Oku<List<Kayit>>(File.ReadAllText(yol)) ??
                throw new InvalidOperationException("Inpos köprü günlüğü okunamadı: " + yol);
        }
    }
}
