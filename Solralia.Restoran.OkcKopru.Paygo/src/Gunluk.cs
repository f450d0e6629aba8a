/*
 * Keeps the bridge's payment records as a JSON list, loaded once in the constructor and held in
 * memory. Bul finds a record by its reference string. Yaz stamps the record's time, adds it if it
 * is not already held, prunes old finished records and rewrites the whole list. Callers should
 * change the object returned by Bul and pass that same object back to Yaz, so the entry is updated
 * rather than added a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>Günlükteki bir ödeme kaydı ve aşaması.</summary>
    [DataContract]
    public sealed class Kayit
    {
        public const string Baslatiliyor = "baslatiliyor";
        public const string Satista = "satista";
        public const string Bitiriliyor = "bitiriliyor";
        public const string Bitti = "bitti";

        [DataMember(Name = "tutar_kurus")] public long TutarKurus { get; set; }
        [DataMember(Name = "z")] public uint? Z { get; set; }
        [DataMember(Name = "fis")] public uint? Fis { get; set; }
        [DataMember(Name = "referans")] public string Referans { get; set; } = "";
        [DataMember(Name = "asama")] public string Asama { get; set; } = Baslatiliyor;
        [DataMember(Name = "sonuc")] public Sonuc? Sonuc { get; set; }
        [DataMember(Name = "zaman")] public DateTime Zaman { get; set; }
        [DataMember(Name = "not", EmitDefaultValue = false)] public string? Not { get; set; }
    }

    /// <summary>Ödeme kayıtlarının günlüğü (paygo-kopru-gunluk.json).</summary>
    public sealed class Gunluk
    {
        /// <summary>Biten kayıtlar 60 gün sonra silinir; bitmemiş kayıtlar silinmez.</summary>
        private static readonly TimeSpan Saklama = TimeSpan.FromDays(60);

        private readonly string _yol;
        private readonly List<Kayit> _kayitlar;
        private readonly Func<DateTime> _simdi;

        public Gunluk(string yol, Func<DateTime>? simdi = null)
        {
            _yol = yol;
            _simdi = simdi ?? (() => DateTime.Now);
            _kayitlar = Oku(yol);   // günlük okunamıyorsa işlem başlamadan patlar
        }

        public Kayit? Bul(string referans) => _kayitlar.FirstOrDefault(k => k.Referans == referans);

        public void Yaz(Kayit kayit)
        {
            kayit.Zaman = _simdi();
            // Kayit does not override Equals, so this is a reference check. A new object with an
            // already used reference becomes a second entry, and Bul keeps returning the first
            // one.
            if (!_kayitlar.Contains(kayit)) _kayitlar.Add(kayit);
            var esik = _simdi() - Saklama;   // bitmemiş kayıtlar silinmez
            // Zaman is reset on every Yaz, so a record's age counts from its last write. For
            // example, a record marked Bitti on day 0 is dropped by the first Yaz after day 60.
            _kayitlar.RemoveAll(k => k.Asama == Kayit.Bitti && k.Zaman < esik);
            Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
            // The list is written to a ".yeni" file first, so a failed write leaves the existing
            // log file unchanged.
            var yazilan = _yol + ".yeni";
            File.WriteAllText(yazilan, Json.Yaz(_kayitlar));
            if (File.Exists(_yol)) File.Replace(yazilan, _yol, null);
            else File.Move(yazilan, _yol);
        }

        private static List<Kayit> Oku(string yol)
        {
            if (!File.Exists(yol)) return new List<Kayit>();
            return Json.Oku<List<Kayit>>(File.ReadAllText(yol))
                ?? throw new InvalidOperationException("PayGo köprü günlüğü okunamadı: " + yol);
        }
    }
}
