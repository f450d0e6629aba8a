using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Sunucu → ajan. Parametreler İSİMLİ: bir alanı değiştirmek sunucuda bir alan eklemekle yapılır,
/// ajanı yeniden indirmeye gerek kalmaz.
/// </summary>
public sealed class OkcIsDto
{
    /// <summary>
    /// Echoed back in every JSON line sent to the bridge; the agent itself never reads it.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("referans")]
    public string Referans { get; set; } = "";

    [JsonPropertyName("kasa")]
    public string? Kasa { get; set; }

    [JsonPropertyName("marka")]
    public string Marka { get; set; } = "";

    [JsonPropertyName("baslik")]
    public string Baslik { get; set; } = "";

    /// <summary>
    /// Amount in kuruş (hundredths); the simulator requires it to equal the sum of BirimKurus ×
    /// Adet over Kalemler, e.g. 2 × 1250 + 1 × 500 = 3000.
    /// </summary>
    [JsonPropertyName("tutar_kurus")]
    public long TutarKurus { get; set; }

    [JsonPropertyName("odeme_tipi")]
    public string OdemeTipi { get; set; } = "";

    /// <summary>
    /// Defaults to an empty list, so a job without items sums to 0 and only matches a zero amount.
    /// </summary>
    [JsonPropertyName("kalemler")]
    public List<OkcKalemDto> Kalemler { get; set; } = new();

    [JsonPropertyName("odemeler")]
    public List<OkcOdemeDto>? Odemeler { get; set; }

    /// <summary>
    /// BİLİNMEYEN ALANLAR. Ajanın tanımadığı alanlar yutulmaz — köprüye AYNEN iletilir.
    /// Serileştirilince kaynaktaki alan adıyla geri çıkar.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Diger { get; set; }
}

public sealed class OkcOdemeDto
{
    [JsonPropertyName("tip")]
    public string Tip { get; set; } = "";

    [JsonPropertyName("tutar_kurus")]
    public long TutarKurus { get; set; }

    /// <summary>
    /// Same pass-through as OkcIsDto.Diger: fields unknown to the agent are kept and written back
    /// under their original names.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Diger { get; set; }   // bkz. OkcIsDto.Diger
}

/// <summary>
/// Items carry no extension data, so any item field not declared here is dropped before reaching
/// the bridge.
/// </summary>
public sealed class OkcKalemDto
{
    [JsonPropertyName("ad")]
    public string Ad { get; set; } = "";

    [JsonPropertyName("adet")]
    public int Adet { get; set; }

    [JsonPropertyName("birim_kurus")]
    public long BirimKurus { get; set; }

    [JsonPropertyName("kdv")]
    public int Kdv { get; set; }
}

public sealed class OkcKomutDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("referans")]
    public string Referans { get; set; } = "";

    [JsonPropertyName("kasa")]
    public string? Kasa { get; set; }

    [JsonPropertyName("tur")]
    public string Tur { get; set; } = "";

    [JsonPropertyName("marka")]
    public string Marka { get; set; } = "";

    /// <summary>
    /// Key/value settings passed unchanged to the bridge in OkcKomut.Kurulum.
    /// </summary>
    [JsonPropertyName("kurulum")]
    public Dictionary<string, string>? Kurulum { get; set; }
}

/// <summary>
/// Köprü → ajan (standart çıkış). Bilinmeyen alan YOKSAYILIR — köprü yarım kurulumda
/// alan eklediğinde eski ajanlar çökmesin diye.
/// </summary>
public sealed class OkcSonuc
{
    /// <summary>
    /// Defaults to "bilinmiyor", so a reply without "durum" deserializes as unknown rather than as
    /// printed.
    /// </summary>
    [JsonPropertyName("durum")]
    public string Durum { get; set; } = "bilinmiyor";
    // kesildi | yok | hata | bilinmiyor

    [JsonPropertyName("fis_no")]
    public string? FisNo { get; set; }

    [JsonPropertyName("z_no")]
    public string? ZNo { get; set; }

    [JsonPropertyName("hata")]
    public string? Hata { get; set; }

    [JsonPropertyName("metin")]
    public string? Metin { get; set; }

    [JsonPropertyName("iz")]
    public string? Iz { get; set; }   // ayıklama bilgisi — mali değeri yoktur

    /// <summary>
    /// The only result the agent builds for a bridge that answers late, unreadably or with an
    /// unrecognised status.
    /// </summary>
    public static OkcSonuc Bilinmiyor(string neden) => new() { Durum = "bilinmiyor", Hata = neden };
}

/// <summary>Ajan → köprü (tek JSON satırı, standart giriş).</summary>
public sealed class OkcKomut
{
    /// <summary>
    /// Only "satis" changes how early failures are reported: a failure before the bridge starts
    /// returns "hata" for it.
    /// </summary>
    [JsonPropertyName("komut")]
    public string Komut { get; set; } = "";   // satis | sonuc-sor | hazirla | rapor | kur | esle | gunluk

    [JsonPropertyName("is")]
    public OkcIsDto? Is { get; set; }

    [JsonPropertyName("referans")]
    public string? Referans { get; set; }

    [JsonPropertyName("tur")]
    public string? Tur { get; set; }

    [JsonPropertyName("kurulum")]
    public Dictionary<string, string>? Kurulum { get; set; }
}
