using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Kanal üzerinde konuşulan JSON'u okur ve yazar.
    /// </summary>
    public static class Json
    {
        public static T Oku<T>(string metin) where T : class
        {
            // A payload of the wrong type gives null through the cast rather than an exception.
            using (var akim = new MemoryStream(Encoding.UTF8.GetBytes(metin))) return new DataContractJsonSerializer(typeof(T), Ayar).ReadObject(akim) as T;
        }

        private static readonly DataContractJsonSerializerSettings Ayar = new DataContractJsonSerializerSettings
        {
            // Sözlükler `{"anahtar":"deger"}` biçiminde okunup yazılıyor.
            UseSimpleDictionaryFormat = true,
        };

        /// <summary>
        /// The output is pure ASCII, so the pipe's byte encoding cannot change it.
        /// </summary>
        public static string Yaz<T>(T nesne)
        {
            using (var akim = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), Ayar).WriteObject(akim, nesne);
                // ASCII dışındaki karakterler `\u00d6` gibi kaçırılarak yazılıyor.
                var metin = Encoding.UTF8.GetString(akim.ToArray());
                var sb = new StringBuilder(metin.Length);
                foreach (var ch in metin)
                    if (ch > 127) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else sb.Append(ch);
                return sb.ToString();
            }
        }
    }

    [DataContract]
    public sealed class Komut
    {
        [DataMember(Name = "komut")] public string Ad { get; set; } = "";
        [DataMember(Name = "is")] public Is Is { get; set; }
        [DataMember(Name = "referans")] public string Referans { get; set; }

        /// <summary>
        /// İşin taşımadığı kurulum bilgileri, anahtar-değer olarak.
        /// </summary>
        [DataMember(Name = "kurulum")] public Dictionary<string, string> Kurulum { get; set; }
    }

    /// <summary>
    /// Bir fişin tüm verisi.
    /// `odeme_tipi`: satıştaki alanın değeri; `odemeler` dökümü.
    /// </summary>
    [DataContract]
    public sealed class Is
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "referans")] public string Referans { get; set; } = "";
        [DataMember(Name = "marka")] public string Marka { get; set; } = "";
        [DataMember(Name = "baslik")] public string Baslik { get; set; } = "";
        [DataMember(Name = "odeme_tipi")] public string OdemeTipi { get; set; } = "";
        /// <summary>
        /// Amounts are in kuruş, whole minor units, so no fractions are involved; for example 12.50
        /// is 1250.
        /// </summary>
        [DataMember(Name = "tutar_kurus")] public long TutarKurus { get; set; }
        /// <summary>
        /// A job without "odemeler" has a null list. The serializer skips initializers, so the same
        /// holds for Kalemler; callers check both for null.
        /// </summary>
        [DataMember(Name = "odemeler")] public List<Odeme> Odemeler { get; set; }
        [DataMember(Name = "kalemler")] public List<Kalem> Kalemler { get; set; } = new List<Kalem>();
    }

    [DataContract]
    public sealed class Odeme
    {
        [DataMember(Name = "tip")] public string Tip { get; set; } = "";
        [DataMember(Name = "tutar_kurus")] public long TutarKurus { get; set; }
        [DataMember(Name = "ad")] public string Ad { get; set; }
    }

    [DataContract]
    public sealed class Kalem
    {
        [DataMember(Name = "ad")] public string Ad { get; set; } = "";
        /// <summary>
        /// With adet 2 and birim_kurus 750, the line comes to 1500.
        /// </summary>
        [DataMember(Name = "adet")] public int Adet { get; set; }
        [DataMember(Name = "birim_kurus")] public long BirimKurus { get; set; }
        [DataMember(Name = "kdv")] public int Kdv { get; set; }
    }
}
