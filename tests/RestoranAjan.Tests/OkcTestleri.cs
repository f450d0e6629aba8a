using System.Text.Json.Nodes;
using Xunit;

namespace RestoranAjan.Tests;

/// <summary>Panelin ÖKC satışları ve komutları ajandan köprüye, sonuçları panele.</summary>
public class OkcTestleri
{
    internal const string Satis = """
        {"referans":"R1","marka":"inpos","kasa":"Kasa 1","tutar_kurus":3000,"odeme_tipi":"NAKIT",
         "kalemler":[{"ad":"Çay","adet":2,"birim_kurus":1250,"kdv":10},{"ad":"Su","adet":1,"birim_kurus":500,"kdv":20}]}
        """;

    /// <summary>İşi panelde sıraya koyar ve ajanın bildirdiği sonucu döner.</summary>
    internal static async Task<JsonNode> Sor(Ortam o, string tur, string govde, int saniye = 60)
    {
        var id = (await o.PanelJson($"/_panel/okc/{tur}", JsonNode.Parse(govde)))["id"]!.GetValue<int>();
        JsonNode? sonuc = null;
        await Ortam.Bekle(async () =>
        {
            sonuc = (await o.PanelJson("/_panel/okc"))["okc"]!.AsArray().First(i => i!["id"]!.GetValue<int>() == id)!["sonuc"];
            return sonuc != null;
        }, saniye);
        return sonuc!;
    }

    private static string Durum(JsonNode s) => s["durum"]!.GetValue<string>();

    [Fact]
    public async Task Simulatorle_satis_sonuc_sor_rapor_ve_hatali_satis()
    {
        using var o = await PanelDongusuTestleri.Bagli(9, okc: new JsonObject { ["enabled"] = true, ["simulator"] = true });

        var kesildi = await Sor(o, "isler", Satis);
        Assert.Equal("kesildi", Durum(kesildi));
        Assert.StartsWith("SIM-", kesildi["fis_no"]!.GetValue<string>());
        Assert.StartsWith("SIM-", kesildi["z_no"]!.GetValue<string>());

        var sorulan = await Sor(o, "komutlar", """{"tur":"sonuc-sor","referans":"R1","marka":"inpos","kasa":"Kasa 1"}""");
        Assert.Equal(kesildi["fis_no"]!.ToJsonString(), sorulan["fis_no"]!.ToJsonString());
        Assert.Equal("yok", Durum(await Sor(o, "komutlar", """{"tur":"sonuc-sor","referans":"BILINMEYEN","marka":"inpos"}""")));
        Assert.Contains("X RAPORU", (await Sor(o, "komutlar", """{"tur":"x","marka":"inpos","kasa":"Kasa 1"}"""))["metin"]!.GetValue<string>());

        var hata = await Sor(o, "isler", Satis.Replace("\"R1\"", "\"R2\"").Replace("3000", "3100"));
        Assert.Equal("hata", Durum(hata));
        var sayfa = await o.Sayfa();
        Assert.Contains("SİMÜLATÖR AÇIK", sayfa);
        Assert.Contains("Satış R2: hata", sayfa);
        Assert.Contains("Kalem toplamı (3000) tutarla (3100) uyuşmuyor.", sayfa);
    }

    [Fact]
    public async Task Koprusu_olmayan_satis_hata_olarak_panele_ve_karta_gider()
    {
        var yol = "/yok/inpos-kopru.exe";
        using var o = await PanelDongusuTestleri.Bagli(9, okc: new JsonObject { ["enabled"] = true, ["kopru_yolu"] = yol });
        var sonuc = await Sor(o, "isler", Satis);
        Assert.Equal("hata", Durum(sonuc));
        Assert.Equal($"Köprü programı bulunamadı: {yol}", sonuc["hata"]!.GetValue<string>());
        Assert.Equal("bilinmiyor", Durum(await Sor(o, "komutlar", """{"tur":"hazirla","marka":"inpos"}""")));
        Assert.Contains($"Köprü programı bulunamadı: {yol}", await o.Sayfa());

        var ajan = (await o.PanelJson("/_panel/agents"))["agents"]![0]!;
        Assert.Equal(yol, ajan["yazar_kasalar"]![0]!["aciklama"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("inpos", """{"sicil_no":"AB1234567890"}""")]
    [InlineData("paygo", """{"baglanti":"tcp","ip":"127.0.0.1"}""")]
    public async Task Kopru_uzerinden_satis_yer_tutucu_kasanin_numarasiyla_kesilir(string marka, string kurulum)
    {
        var kopru = Path.Combine(Ortam.Kok, "stubs", "okc", $"{marka}-kopru");
        using var o = await PanelDongusuTestleri.Bagli(9, okc: new JsonObject { ["enabled"] = true, ["kopru_yolu"] = kopru });
        try
        {
            Assert.Equal("kesildi", Durum(await Sor(o, "komutlar", $$"""{"tur":"kur","marka":"{{marka}}","kasa":"Kasa 1","kurulum":{{kurulum}}}""")));
            Assert.Equal("kesildi", Durum(await Sor(o, "komutlar", $$"""{"tur":"esle","marka":"{{marka}}","kasa":"Kasa 1"}""")));
            var satis = await Sor(o, "isler", Satis.Replace("inpos", marka), 180);
            Assert.Equal(("kesildi", "1", "1"), (Durum(satis), satis["fis_no"]!.GetValue<string>(), satis["z_no"]!.GetValue<string>()));
        }
        finally
        {
            using var dur = System.Diagnostics.Process.Start(o.Surec(kopru, "--dur", "--kasa", "Kasa1"))!;
            await dur.WaitForExitAsync();
        }
    }
}
