/*
 * End-to-end tests of a print agent connected to a panel by token. Each test starts a panel from a
 * generated accounts file, gets a token, and starts the agent with a one-second poll through
 * Bagli. It then sends jobs through the panel and polls the jobs list and the agent's status page
 * until they reach the expected state. Network printing is checked against a local TCP listener,
 * and system printing against shell scripts named lp and lpstat placed on PATH.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace RestoranAjan.Tests;

/// <summary>Jetonla çalışma döngüsü: merhaba, baskı işleri, sonuçlar, jeton ve bağlantı hataları.</summary>
public class PanelDongusuTestleri
{
    /// <summary>Tek hesaplı, tek şubeli panel verisi: ağ yazıcısı verilen porta, sistem yazıcısı "fis" kuyruğuna.</summary>
    private static string Veri(Ortam o, int yaziciPortu)
    {
        // The file has one account with one branch and two printers. Printer 11 is a network
        // printer on loopback at the given port, and printer 12 is a system printer whose target
        // queue is "fis".
        var yol = Path.Combine(o.Klasor, "hesaplar.json");
        File.WriteAllText(yol, $$"""
            {"hesaplar":[{"email":"a@b.test","parola":"p","isletme_id":5,"isletme":"Deneme Lokanta","subeler":[1]}],
             "subeler":[{"id":1,"ad":"Merkez","yazicilar":[
               {"id":11,"name":"Mutfak","role":"mutfak","connection":"network","target":"127.0.0.1","port":{{yaziciPortu}}},
               {"id":12,"name":"Kasa","role":"kasa","connection":"system","target":"fis"}]}]}
            """);
        return yol;
    }

    /// <summary>
    /// Posts the account's credentials to the connect endpoint and returns the "token" field, so
    /// each call yields a token the panel accepts.
    /// </summary>
    private static async Task<string> Jeton(Ortam o) =>
        (await o.PanelJson("/api/agent/connect", new { email = "a@b.test", password = "p", device_name = "Test PC" }))["token"]!.GetValue<string>();

    /// <summary>Panel ve jetonlu ajan; PATH'in başına sahte lp/lpstat konabilir.</summary>
    internal static async Task<Ortam> Bagli(int yaziciPortu, string? lp = null, JsonObject? okc = null)
    {
        var o = new Ortam();
        o.PaneliBaslat(Veri(o, yaziciPortu));
        // A poll interval of one second keeps the Bekle waits short.
        var ayar = new JsonObject { ["token"] = await Jeton(o), ["poll_seconds"] = 1 };
        if (okc != null) ayar["okc"] = okc;
        if (lp != null)
        {
            var bin = Directory.CreateDirectory(Path.Combine(o.Klasor, "bin")).FullName;
            File.WriteAllText(Path.Combine(bin, "lp"), "#!/bin/sh\n" + lp);
            // The fake lpstat prints the queues "fis" and "mutfak", which the first test expects
            // back as the agent's reported system printers.
            File.WriteAllText(Path.Combine(bin, "lpstat"), "#!/bin/sh\nprintf 'fis\\nmutfak\\n'\n");
            // 0b111_101_101 is mode 0755, so both scripts are executable.
            File.SetUnixFileMode(Path.Combine(bin, "lp"), (UnixFileMode)0b111_101_101);
            File.SetUnixFileMode(Path.Combine(bin, "lpstat"), (UnixFileMode)0b111_101_101);
            o.YolOnEki = bin;
        }
        // If the agent never reports a connection, the environment is disposed before rethrowing,
        // so no panel or agent is left running.
        try
        {
            o.AjaniBaslat(ayar);
            await Ortam.Bekle(async () => (await o.Sayfa()).Contains("Merkeze bağlanıldı"));
            return o;
        }
        catch
        {
            o.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The job body is sent as Base64 of its UTF-8 bytes. The network test then compares the raw
    /// bytes received with that same encoding.
    /// </summary>
    private static Task<JsonNode> Yazdir(Ortam o, int yazici, string metin) =>
        o.PanelJson("/_panel/print", new { printer_id = yazici, type = "siparis", data = Convert.ToBase64String(Encoding.UTF8.GetBytes(metin)) });

    private static async Task<JsonArray> Isler(Ortam o) => (await o.PanelJson("/_panel/jobs"))["jobs"]!.AsArray();

    /// <summary>
    /// Waits until exactly `adet` jobs have left the "bekliyor" state, whether they were printed or
    /// failed.
    /// </summary>
    private static async Task BittiBekle(Ortam o, int adet) =>
        await Ortam.Bekle(async () => (await Isler(o)).Count(i => i!["durum"]!.GetValue<string>() != "bekliyor") == adet);

    [Fact]
    public async Task Baglaninca_sayfa_isletmeyi_yazicilari_panel_sistem_yazicilarini_gosterir()
    {
        // Port 9 and an lp that exits 0 are enough here, because no job is printed and only the
        // page and agent listing are checked.
        using var o = await Bagli(9, lp: "exit 0\n");
        var sayfa = await o.Sayfa();
        Assert.Contains("Deneme Lokanta / Merkez", sayfa);
        Assert.Contains("<b>Mutfak</b>", sayfa);
        Assert.Contains("127.0.0.1:9", sayfa);
        Assert.Contains(">fis<", sayfa);
        var ajan = (await o.PanelJson("/_panel/agents"))["agents"]![0]!;
        Assert.Equal("[\"fis\",\"mutfak\"]", ajan["sistem_yazicilari"]!.ToJsonString());
    }

    [Fact]
    public async Task Ag_yazicisina_iki_is_sirasiyla_ve_bayt_bayt_gider()
    {
        // Port 0 lets the OS choose a free port. The accept loop reads each connection until the
        // sender closes it, so each job must arrive on its own connection, in send order.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var gelen = new List<byte[]>();
        var kabul = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                using var c = await dinleyici.AcceptTcpClientAsync();
                using var m = new MemoryStream();
                await c.GetStream().CopyToAsync(m);
                gelen.Add(m.ToArray());
            }
        });
        using var o = await Bagli(((IPEndPoint)dinleyici.LocalEndpoint).Port);
        await Yazdir(o, 11, "\u001b@Birinci fiş\n");
        await Yazdir(o, 11, "\u001b@İkinci fiş\n\u001dV\u0000");
        // Bounds the wait for both connections so a missing job fails the test instead of hanging.
        await kabul.WaitAsync(TimeSpan.FromSeconds(30));
        dinleyici.Stop();

        Assert.Equal(Encoding.UTF8.GetBytes("\u001b@Birinci fiş\n"), gelen[0]);
        Assert.Equal(Encoding.UTF8.GetBytes("\u001b@İkinci fiş\n\u001dV\u0000"), gelen[1]);
        await BittiBekle(o, 2);
        Assert.All(await Isler(o), i => Assert.Equal("basildi", i!["durum"]!.GetValue<string>()));
        // The counter cell reads two printed and zero failed. Compare "0 / 1" in the
        // refused-connection test.
        await Ortam.Bekle(async () => (await o.Sayfa()).Contains("<td>2 / 0</td>"));
    }

    [Fact]
    public async Task Dinlenmeyen_porta_is_reddetti_nedeniyle_hatali_bildirilir()
    {
        // Nothing listens on this port, so the connection is refused and the job's message must
        // contain "reddetti".
        using var o = await Bagli(Ortam.BosPort());
        await Yazdir(o, 11, "fiş");
        await BittiBekle(o, 1);
        var isim = (await Isler(o))[0]!;
        Assert.Equal("hata", isim["durum"]!.GetValue<string>());
        Assert.Contains("reddetti", isim["mesaj"]!.GetValue<string>());
        var sayfa = await o.Sayfa();
        Assert.Contains("<td>0 / 1</td>", sayfa);
        Assert.Contains("Basılamadı: Mutfak (siparis)", sayfa);
    }

    [Fact]
    public async Task Sistem_yazicisi_lp_ile_basar_lp_hatasi_bildirilir()
    {
        // Sahte lp: argümanları ve girdiyi kaydeder; "hata" içeren işte CUPS gibi hata verir.
        using var o = await Bagli(9, lp: """
            echo "$@" > "$(dirname "$0")/lp-arg"; cat > "$(dirname "$0")/lp-veri"
            if grep -q hata "$(dirname "$0")/lp-veri"; then echo "lp: The printer or class does not exist." >&2; exit 1; fi
            """);
        await Yazdir(o, 12, "kasa fişi");
        await BittiBekle(o, 1);
        // The fake lp recorded its arguments and stdin next to itself, which shows the agent sends
        // raw data to queue "fis".
        Assert.Equal("-d fis -o raw", File.ReadAllText(Path.Combine(o.YolOnEki!, "lp-arg")).Trim());
        Assert.Equal("kasa fişi", File.ReadAllText(Path.Combine(o.YolOnEki!, "lp-veri")));

        // A body containing "hata" makes the fake lp exit 1, and its stderr line becomes the job's
        // message.
        await Yazdir(o, 12, "hata");
        await BittiBekle(o, 2);
        var isler = await Isler(o);
        Assert.Equal("basildi", isler[0]!["durum"]!.GetValue<string>());
        Assert.Equal("hata", isler[1]!["durum"]!.GetValue<string>());
        Assert.Equal("lp: The printer or class does not exist.", isler[1]!["mesaj"]!.GetValue<string>());
    }

    [Fact]
    public async Task Iptal_edilen_jeton_yetkisiz_gosterilir_yeni_jetonla_yeniden_baglanir()
    {
        using var o = await Bagli(9);
        // After the panel revokes the token, the agent must report it as invalid both on its page
        // and in /durum.
        await o.PanelJson("/_panel/revoke", new { });
        await Ortam.Bekle(async () => (await o.Sayfa()).Contains("Jeton geçersiz"));
        var durum = new HttpRequestMessage(HttpMethod.Get, o.DurumUrl + "/durum");
        durum.Headers.Add("X-Solralia-Kasa", "1");
        Assert.Contains("\"jeton_gecersiz\":true", await (await o.Http.SendAsync(durum)).Content.ReadAsStringAsync());

        // Pairing with a fresh token and "degistir" set to true replaces the revoked one. The
        // agent is ready again only when it shows "Bağlı" and the invalid-token notice is gone.
        var eslestir = new HttpRequestMessage(HttpMethod.Post, o.DurumUrl + "/eslestir")
        {
            Content = new StringContent($"{{\"token\":\"{await Jeton(o)}\",\"degistir\":true}}"),
        };
        eslestir.Headers.Add("X-Solralia-Kasa", "1");
        Assert.Equal(HttpStatusCode.OK, (await o.Http.SendAsync(eslestir)).StatusCode);
        await Ortam.Bekle(async () => { var s = await o.Sayfa(); return s.Contains("pill ok\">Bağlı") && !s.Contains("Jeton geçersiz. Panelden"); });
    }

    [Fact]
    public async Task Panel_durunca_baglanti_yok_gelince_kendiliginden_baglanir()
    {
        using var o = await Bagli(9);
        o.PaneliDurdur();
        await Ortam.Bekle(async () => (await o.Sayfa()).Contains("Bağlantı yok"));
        Assert.Contains("Panele ulaşılamadı", await o.Sayfa());
        // The panel restarts from the same accounts file, and the agent reconnects on its own
        // without a new pairing.
        o.PaneliBaslat(Path.Combine(o.Klasor, "hesaplar.json"));
        await Ortam.Bekle(async () => (await o.Sayfa()).Contains("pill ok\">Bağlı"));
    }
}
