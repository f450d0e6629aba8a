/*
 * Describes a job's outcome as a JSON data contract: each factory sets Durum to "yok", "hata",
 * "kesildi" or "bilinmiyor" and fills either the reason in Hata or the receipt and Z numbers, and
 * Kesin tells whether that state is settled.
 */
using System.Runtime.Serialization;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Bir işin sonucu — “bilinmiyor” dahil, kesilmeyen fiş de bilinen bir durumdur.
    /// </summary>
    [DataContract]
    public sealed class Sonuc
    {
        /// <summary>
        /// With EmitDefaultValue false, null fields are left out of the JSON, so HataOldu("x")
        /// yields only durum and hata.
        /// </summary>
        [DataMember(Name = "fis_no", Order = 2, EmitDefaultValue = false)] public string FisNo { get; set; }
        [DataMember(Name = "z_no", Order = 3, EmitDefaultValue = false)] public string ZNo { get; set; }
        [DataMember(Name = "hata", Order = 4, EmitDefaultValue = false)] public string Hata { get; set; }

        [DataMember(Name = "metin", Order = 5, EmitDefaultValue = false)] public string Metin { get; set; }

        /// <summary>Kesilmedi.</summary>
        public static Sonuc Yok(string neden = null) => new Sonuc { Durum = "yok", Hata = neden };

        /// <summary>Kesilmedi, hata oluştu.</summary>
        public static Sonuc HataOldu(string neden) => new Sonuc { Durum = "hata", Hata = neden };

        /// <summary>Kesildi; fiş ve Z numarasıyla.</summary>
        public static Sonuc Kesildi(uint fis, uint z) => new Sonuc
        {
            Durum = "kesildi",
            FisNo = fis.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ZNo = z.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        /// <summary>Kesilip kesilmediği bilinmiyor.</summary>
        public static Sonuc Bilinmiyor(string neden)
            => new Sonuc { Durum = "bilinmiyor", Hata = neden };

        /// <summary>
        /// Durum is always written, first by Order, and defaults to "bilinmiyor" when no factory is
        /// used.
        /// </summary>
        [DataMember(Name = "durum", Order = 1)] public string Durum { get; set; } = "bilinmiyor";
        /// <summary>
        /// Not a DataMember, so it is never serialized; the default "bilinmiyor" gives false.
        /// </summary>
        public bool Kesin => Durum == "kesildi" || Durum == "hata" || Durum == "yok";
    }
}
