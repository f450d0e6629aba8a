/*
 * Defines the JSON shapes exchanged with the bridge server and the helpers that convert them to
 * and from text with DataContractJsonSerializer. A request is a Komut, which may carry an Is
 * holding its Odeme, Kalem and FaturaBelgesi records, and the reply is a Sonuc built through its
 * factory methods. Json.Oku parses UTF-8 text into any such type, and Json.Yaz writes one back as
 * pure-ASCII JSON. Saat puts the clock and sleeping behind virtual members so a subclass can
 * replace them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>
    /// The serializer creates objects without running constructors or property initializers, so the
    /// "" and empty-list defaults below only apply to objects built in code. A key missing from
    /// incoming JSON leaves the property null or zero.
    /// </summary>
    [DataContract]
    public sealed class Komut
    {
        [DataMember(Name = "komut")] public string Ad { get; set; } = "";
        [DataMember(Name = "is")] public Is Is { get; set; }
        [DataMember(Name = "referans")] public string Referans { get; set; }
        [DataMember(Name = "tur")] public string Tur { get; set; }
        [DataMember(Name = "kurulum")] public Dictionary<string, string> Kurulum { get; set; }
    }

    [DataContract]
    public sealed class Is
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "referans")] public string Referans { get; set; } = "";
        [DataMember(Name = "marka")] public string Marka { get; set; } = "";
        [DataMember(Name = "baslik")] public string Baslik { get; set; } = "";
        /// <summary>
        /// Amounts are whole integers rather than floating point, so sums stay exact.
        /// </summary>
        [DataMember(Name = "tutar_kurus")] public long TutarKurus { get; set; }
        [DataMember(Name = "odeme_tipi")] public string OdemeTipi { get; set; } = "";
        [DataMember(Name = "odemeler")] public List<Odeme> Odemeler { get; set; }
        [DataMember(Name = "belge")] public FaturaBelgesi Belge { get; set; }
        [DataMember(Name = "kalemler")] public List<Kalem> Kalemler { get; set; } = new List<Kalem>();
        [DataMember(Name = "fis_sonu")] public string FisSonu { get; set; }
    }

    [DataContract]
    public sealed class FaturaBelgesi
    {
        [DataMember(Name = "tip")] public string Tip { get; set; } = "";
        [DataMember(Name = "vkn")] public string Vkn { get; set; } = "";
        [DataMember(Name = "fatura_no")] public string FaturaNo { get; set; }
        [DataMember(Name = "siparis_no")] public string SiparisNo { get; set; }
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
        [DataMember(Name = "adet")] public int Adet { get; set; }
        [DataMember(Name = "birim_kurus")] public long BirimKurus { get; set; }
        [DataMember(Name = "kdv")] public int Kdv { get; set; }
    }

    [DataContract]
    public sealed class Sonuc
    {
        /// <summary>
        /// Order fixes the key order in the output. EmitDefaultValue=false leaves out null strings
        /// and a false Yeniden, so a plain error reply is just {"durum":"hata","hata":"..."}.
        /// </summary>
        [DataMember(Name = "durum", Order = 1)] public string Durum { get; set; } = "bilinmiyor";
        [DataMember(Name = "fis_no", Order = 2, EmitDefaultValue = false)] public string FisNo { get; set; }
        [DataMember(Name = "z_no", Order = 3, EmitDefaultValue = false)] public string ZNo { get; set; }
        [DataMember(Name = "hata", Order = 4, EmitDefaultValue = false)] public string Hata { get; set; }
        [DataMember(Name = "metin", Order = 5, EmitDefaultValue = false)] public string Metin { get; set; }
        /// <summary>
        /// When this is omitted, readers see false. Program.YenidenDenenmeli retries only on an
        /// explicit true.
        /// </summary>
        [DataMember(Name = "yeniden", Order = 6, EmitDefaultValue = false)] public bool Yeniden { get; set; }
        [DataMember(Name = "iz", Order = 7, EmitDefaultValue = false)] public string Iz { get; set; }

        public static Sonuc Kesildi(uint fis, uint z)
        {
            // Both numbers are written as decimal strings, for example 42 and 7 become "42" and
            // "7".
            return new Sonuc { Durum = "kesildi", FisNo = fis.ToString(), ZNo = z.ToString() };
        }

        public static Sonuc HataOldu(string neden)
        {
            return new Sonuc { Durum = "hata", Hata = neden };
        }

        public static Sonuc Yok(string neden = null)
        {
            return new Sonuc { Durum = "yok", Hata = neden };
        }

        public static Sonuc Bilinmiyor(string neden)
        {
            return new Sonuc { Durum = "bilinmiyor", Hata = neden };
        }

        /// <summary>
        /// True only for the three states made by Kesildi, HataOldu and Yok. Bilinmiyor's state,
        /// and any other text, gives false.
        /// </summary>
        public bool Kesin => Durum == "kesildi" || Durum == "hata" || Durum == "yok";
    }

    public static class Json
    {
        /// <summary>
        /// Makes the Kurulum dictionary read and write as a plain object such as {"a":"b"}, not an
        /// array of Key/Value pairs.
        /// </summary>
        static readonly DataContractJsonSerializerSettings Ayar =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        /// <summary>
        /// Malformed JSON makes the serializer throw. A parsed result that is not a T comes back as
        /// null through the as cast.
        /// </summary>
        public static T Oku<T>(string metin) where T : class
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(metin)))
                return new DataContractJsonSerializer(typeof(T), Ayar).ReadObject(ms) as T;
        }

        public static string Yaz<T>(T nesne)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), Ayar).WriteObject(ms, nesne);
                var metin = Encoding.UTF8.GetString(ms.ToArray());
                var sb = new StringBuilder(metin.Length);
                foreach (var c in metin)
                    if (c > 127) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                return sb.ToString();
            }
        }
    }

    public class Saat
    {
        public virtual DateTime Simdi => DateTime.Now;
        public virtual void Uyu(TimeSpan sure) => System.Threading.Thread.Sleep(sure);
    }
}
