using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace RestoranAjan.Tests;

/// <summary>Ajanın kendi süreci: giriş formu, kasa uygulamasının API'si, yerel sunucu, simülatör.</summary>
public class AjanTestleri
{
    [Fact]
    public async Task Giris_formu_tek_ve_iki_subeli_hesapla_jeton_kaydeder()
    {
        using var o = new Ortam();
        o.PaneliBaslat();
        o.AjaniBaslat();
        Assert.Contains("Panele bağlan", await o.Sayfa());

        var bos = await o.Form(("email", "tek@lokanta.test"), ("password", ""));
        Assert.Equal(HttpStatusCode.SeeOther, bos.StatusCode);
        Assert.Contains("E-posta ve parola gerekli.", await o.Sayfa());

        await o.Form(("email", "tek@lokanta.test"), ("password", "yanlis"));
        Assert.Contains("E-posta ya da parola hatalı.", await o.Sayfa());

        await o.Form(("email", "cok@lokanta.test"), ("password", "iki-sube-parola"));
        var secim = await o.Sayfa();
        Assert.Contains("Şube seçin", secim);
        Assert.Contains("<option value=\"3\">Beşiktaş</option>", secim);
        await o.Form(("branch_id", "3"));
        Assert.Equal(64, o.Ayar()["token"]!.GetValue<string>().Length);

        await o.Form(("email", "tek@lokanta.test"), ("password", "tek-sube-parola"), ("device_name", "Kasa PC"));
        var bagli = await o.Sayfa();
        Assert.Contains("<h2>Durum</h2>", bagli);
        Assert.DoesNotContain("Panele bağlan", bagli);
        Assert.DoesNotContain("http-equiv=\"refresh\"", bagli);   // "Yeniden bağlan" formuna yazılan silinmesin
        Assert.Contains("Bağlanıldı: Deniz Lokantası / Kadıköy", bagli);
    }

    [Fact]
    public async Task Panele_ulasilamazsa_sayfa_hatayi_gosterir()
    {
        using var o = new Ortam();
        o.AjaniBaslat();   // panel hiç başlatılmadı
        await o.Form(("email", "tek@lokanta.test"), ("password", "tek-sube-parola"));
        Assert.Contains("Panele ulaşılamadı", await o.Sayfa());
        Assert.False(o.Ayar().ContainsKey("token") && o.Ayar()["token"]!.GetValue<string>().Length > 0);
    }

    [Fact]
    public async Task Kasa_ucu_durum_ve_eslestir()
    {
        using var o = new Ortam();
        o.AjaniBaslat();
        async Task<HttpResponseMessage> Istek(HttpMethod y, string yol, string? govde = null, bool baslik = true)
        {
            var istek = new HttpRequestMessage(y, o.DurumUrl + yol);
            if (baslik) istek.Headers.Add("X-Solralia-Kasa", "1");
            if (govde != null) istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            return await o.Http.SendAsync(istek);
        }

        Assert.Equal(HttpStatusCode.Forbidden, (await Istek(HttpMethod.Get, "/durum", baslik: false)).StatusCode);
        var durum = JsonNode.Parse(await (await Istek(HttpMethod.Get, "/durum")).Content.ReadAsStringAsync())!;
        Assert.False(durum["kurulu"]!.GetValue<bool>());

        var a = new string('a', 64);
        var b = new string('B', 64);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Istek(HttpMethod.Post, "/eslestir", "{\"token\":\"kisa\"}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Istek(HttpMethod.Post, "/eslestir", $"{{\"token\":\"{a}\"}}")).StatusCode);
        Assert.Equal(a, o.Ayar()["token"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.Conflict, (await Istek(HttpMethod.Post, "/eslestir", $"{{\"token\":\"{b}\"}}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Istek(HttpMethod.Post, "/eslestir", $"{{\"token\":\"{b}\",\"degistir\":true}}")).StatusCode);
        Assert.Equal(b, o.Ayar()["token"]!.GetValue<string>());
        durum = JsonNode.Parse(await (await Istek(HttpMethod.Get, "/durum")).Content.ReadAsStringAsync())!;
        Assert.True(durum["kurulu"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Yerel_sunucu_istekleri_php_iscilerine_dagitir()
    {
        using var o = new Ortam();
        int dinle = Ortam.BosPort(), isci = Ortam.BosPort();
        o.AjaniBaslat(new JsonObject
        {
            ["local_server"] = new JsonObject
            {
                ["enabled"] = true, ["php_path"] = "php", ["app_path"] = Path.Combine(Ortam.Kok, "stubs", "laravel"),
                ["listen_port"] = dinle, ["worker_base_port"] = isci, ["workers"] = 2,
            },
        });
        Ortam.PortuBekle(isci);
        Ortam.PortuBekle(isci + 1);
        var portlar = new HashSet<string>();
        for (var i = 0; i < 4; i++)
            portlar.Add(System.Text.RegularExpressions.Regex.Match(
                await o.Http.GetStringAsync($"http://127.0.0.1:{dinle}/"), @"port (\d+)").Groups[1].Value);
        Assert.Equal(new HashSet<string> { isci.ToString(), (isci + 1).ToString() }, portlar);

        var sayfa = await o.Sayfa();
        Assert.Contains("Yerel sunucu", sayfa);
        Assert.Matches($@"Tabletlerin adresi</td><td><b>http://[\d.]+:{dinle}/</b>", sayfa);
        Assert.Contains("İşçi sayısı</td><td>2</td>", sayfa);
    }

    [Fact]
    public async Task Simulator_satis_keser_tutmayan_kalemde_hata_doner()
    {
        using var o = new Ortam();
        async Task<JsonNode> Simulator(string satir)
        {
            var psi = o.AjanSureci("--okc-simulator");
            psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
            using var p = Process.Start(psi)!;
            await p.StandardInput.WriteLineAsync(satir);
            p.StandardInput.Close();
            var cevap = await p.StandardOutput.ReadLineAsync();
            await p.WaitForExitAsync();
            Assert.Equal(0, p.ExitCode);
            return JsonNode.Parse(cevap!)!;
        }

        var satis = """{"komut":"satis","is":{"referans":"R1","tutar_kurus":3000,"odeme_tipi":"NAKIT","kalemler":[{"ad":"Çay","adet":2,"birim_kurus":1250,"kdv":10},{"ad":"Su","adet":1,"birim_kurus":500,"kdv":1}]}}""";
        var kesildi = await Simulator(satis);
        Assert.Equal("kesildi", kesildi["durum"]!.GetValue<string>());
        Assert.StartsWith("SIM-", kesildi["fis_no"]!.GetValue<string>());
        Assert.StartsWith("SIM-", kesildi["z_no"]!.GetValue<string>());

        var hata = await Simulator(satis.Replace("\"R1\",\"tutar_kurus\":3000", "\"R2\",\"tutar_kurus\":3100"));
        Assert.Equal("hata", hata["durum"]!.GetValue<string>());
        Assert.Contains("uyuşmuyor", hata["hata"]!.GetValue<string>());
    }
}
