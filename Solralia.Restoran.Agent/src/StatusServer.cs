using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Ajanın bilgisayarın üzerinde çalışan küçük yerel sayfasıdır (127.0.0.1).
/// Tabletlere açılmaz: yalnız bu bilgisayardaki tarayıcı görür.
/// </summary>
public sealed class StatusServer
{
    private readonly AgentConfig _config;
    private readonly AgentState _state;
    private readonly string _version;
    /// <summary>
    /// Set through AttachLocalServer; while it is null or not running, Page leaves out the local
    /// server card.
    /// </summary>
    private LocalServer? _local;

    /// <summary>
    /// Kasa uygulamasıyla birlikte kurulan ajanda giriş formu gizlidir; yalnız
    /// /?elle=1 adresiyle elle açılabilir.
    /// </summary>
    private static bool Formlar(HttpListenerContext context) =>
        !KasaKurulumu || context.Request.QueryString["elle"] == "1";

    /// <summary>
    /// Form actions keep ?elle=1 in the bundled install, so the POST still passes Formlar and
    /// Redirect returns to /?elle=1 instead of a page without the form.
    /// </summary>
    private static string FormAdresi => KasaKurulumu ? "/kurulum?elle=1" : "/kurulum";

    /// <summary>
    /// Form yalnız bu sayfanın kendisinden gönderilebilir; tarayıcı başka bir
    /// kökeni (Origin) bildiriyorsa gönderim kabul edilmez.
    /// </summary>
    private bool AyniKoken(HttpListenerContext context)
    {
        var origin = context.Request.Headers["Origin"];
        return string.IsNullOrEmpty(origin)
            || string.Equals(origin, Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Giriş ya da "Yeniden bağlan" formu gösteriliyorken veya şube seçimi bekleniyorken
    /// sayfa kendi kendini 10 saniyede bir çekmesin; aksi hâlde yazdığı anda silinir.
    /// </summary>
    private bool FormGosteriliyor(bool formlar) =>
        formlar || (_bekleyen is { } giris && Taze(giris));

    /// <summary>
    /// A pending branch choice lasts five minutes from At, in UTC. After that, Page shows the
    /// normal view again and SaveSetup no longer reuses the stored credentials.
    /// </summary>
    private static bool Taze(BekleyenGiris giris) =>
        DateTime.UtcNow - giris.At < TimeSpan.FromMinutes(5);

    /// <summary>
    /// Evaluated once per process: true when the executable's directory, with backslashes turned
    /// into slashes, contains "/resources/ajan" in any case. For example, C:\App\resources\ajan\
    /// gives true.
    /// </summary>
    private static readonly bool KasaKurulumu =
        AppContext.BaseDirectory.Replace('\\', '/').Contains(
            "/resources/ajan", StringComparison.OrdinalIgnoreCase);

    /// <summary>Giriş yapıldı, birden çok şube çıktı; seçim bekleniyor.</summary>
    private sealed record BekleyenGiris(
        string Email, string Parola, string CihazAdi, List<SubeDto> Subeler, DateTime At);

    /// <summary>
    /// Holds the e-mail, password, device name and branch list from a login that needs a branch
    /// choice. Success, failure and /eslestir pairing all set it back to null.
    /// </summary>
    private BekleyenGiris? _bekleyen;

    /// <summary>
    /// Shown as a warning card at the top of the page; it stays until the next setup attempt or
    /// pairing replaces or clears it.
    /// </summary>
    private string? _kurulumHatasi;
    private readonly HttpListener _listener = new();

    public StatusServer(AgentConfig config, AgentState state, string version)
    {
        _config = config;
        _state = state;
        _version = version;
    }

    public void AttachLocalServer(LocalServer local) => _local = local;

    /// <summary>
    /// Bound only to the loopback address, so only this computer reaches the page; AyniKoken also
    /// uses it as the expected Origin.
    /// </summary>
    public string Url => $"http://127.0.0.1:{_config.StatusPort}/";

    public void Start()
    {
        _listener.Prefixes.Add(Url);
        try
        {
            // If Start throws, for example because the port is taken, the error is logged and the
            // accept loop is never started, so the agent keeps running without a page.
            _listener.Start();
            _state.Log("bilgi", $"Durum sayfası: {Url}");
        }
        catch (Exception e)
        {
            _state.Log("hata", $"Durum sayfası açılamadı ({_config.StatusPort}): {e.Message}");
            return;
        }

        // Fire-and-forget: the accept loop runs in the background and Start returns at once.
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Stopping or disposing the listener makes GetContextAsync throw one of these two
            // types, which ends the loop instead of surfacing the error.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { break; }

            // Each request gets its own task, so a slow handler does not hold up accepting the
            // next request. SaveSetup, for example, blocks on a network call.
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath;

            // Only POST is handled here; a GET to /kurulum falls through to the status page like
            // any other path.
            if (context.Request.HttpMethod == "POST" && path == "/kurulum")
            {
                // Form kasa bilgisayarında ve başka kökenlerden kullanılamaz;
                // denense de istek yalnız sayfaya geri yönlenir.
                if (Formlar(context) && AyniKoken(context)) SaveSetup(context);
                else Redirect(context);
                return;
            }

            // These two paths are taken for any method; KasaUcu checks the method itself and
            // answers 404 for a wrong one.
            if (path is "/durum" or "/eslestir")
            {
                KasaUcu(context, path);
                return;
            }

            Write(context, Page(Formlar(context)));
        }
        catch { /* sayfa isteği düşerse ajanı etkilemesin */ }
    }

    private void SaveSetup(HttpListenerContext context)
    {
        // The body is read as an application/x-www-form-urlencoded string and parsed into
        // name/value pairs.
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(reader.ReadToEnd());

        var server = (form["server_url"] ?? "").Trim();
        // An empty field or one equal to the current BaseUrl leaves the configuration untouched
        // and unsaved.
        if (server.Length > 0 && server != _config.BaseUrl)
        {
            _config.ServerUrl = server;
            _config.Save();
        }

        // A missing or non-numeric branch_id yields null, meaning no branch was chosen.
        var secilenSube = int.TryParse(form["branch_id"], out var sid) ? sid : (int?)null;

        // Şube seçim formu yalnız şubeyi gönderir; e-posta, parola ve cihaz
        // adı bekleyen girişten alınır.
        string email, parola, cihaz;
        // Both conditions are needed. If a branch_id arrives after the pending login has expired,
        // the branch form carries no e-mail or password, so the check below fails with "E-posta ve
        // parola gerekli."
        if (secilenSube is { } && _bekleyen is { } giris && Taze(giris))
        {
            (email, parola, cihaz) = (giris.Email, giris.Parola, giris.CihazAdi);
        }
        else
        {
            email = (form["email"] ?? "").Trim();
            // The password is taken as sent, unlike the e-mail and device name, which are trimmed.
            parola = form["password"] ?? "";
            cihaz = (form["device_name"] ?? "").Trim();
        }

        if (email.Length == 0 || parola.Length == 0)
        {
            _kurulumHatasi = "E-posta ve parola gerekli.";
            Redirect(context);
            return;
        }

        // The request thread blocks until the server answers, and the browser waits for the
        // redirect until then.
        var result = ApiClient.BaglanAsync(
            _config.BaseUrl, email, parola, secilenSube, cihaz, _version).GetAwaiter().GetResult();

        // Several branches: the credentials and branch list are kept for five minutes, and the
        // redirected page shows SubeSecimKarti in place of the login form.
        if (result.SubeSecimiGerekli)
        {
            _bekleyen = new BekleyenGiris(email, parola, cihaz, result.Subeler, DateTime.UtcNow);
            _kurulumHatasi = null;
            Redirect(context);
            return;
        }

        if (!result.Basarili)
        {
            // A failed attempt also drops any pending login, so a rejected branch choice requires
            // logging in from the start again.
            _bekleyen = null;
            _kurulumHatasi = result.Hata ?? "Bağlanılamadı.";
            Redirect(context);
            return;
        }

        _bekleyen = null;
        _kurulumHatasi = null;
        // A successful result is taken to carry a token; it is saved before the restart is
        // requested so the restarted agent can read it.
        _config.Token = result.Token!;
        _config.Save();
        _state.Log("bilgi", $"Bağlanıldı: {result.Agent?.Tenant} / {result.Agent?.Branch}");
        // The restart is requested before the redirect is sent; the browser then lands on a page
        // that reloads itself every ten seconds.
        Program.RequestRestart();
        Redirect(context);
    }

    /// <summary>
    /// Kasa uygulaması ajanla buradan konuşur. İstek kasa başlığını taşımalı
    /// ve tarayıcı kökeni (Origin) içermemelidir.
    /// </summary>
    private void KasaUcu(HttpListenerContext context, string yol)
    {
        var istek = context.Request;

        // The header must be exactly "1" and Origin must be absent or empty. Otherwise the answer
        // is 403 before the path or method is looked at.
        if (istek.Headers["X-Solralia-Kasa"] != "1"
            || !string.IsNullOrEmpty(istek.Headers["Origin"]))
        {
            Json(context, 403, new() { ["ok"] = false, ["hata"] = "Yetkisiz istek." });
            return;
        }

        if (yol == "/durum" && istek.HttpMethod == "GET")
        {
            // The JSON keys are the names the caller reads; isletme_id, isletme and jeton_gecersiz
            // come directly from AgentState.
            Json(context, 200, new()
            {
                ["surum"] = _version,
                ["kurulu"] = _config.IsConfigured,
                ["bagli"] = _state.Connected,
                ["panel"] = _config.BaseUrl,
                ["cihaz"] = Environment.MachineName,
                ["isletme_id"] = _state.TenantId,
                ["isletme"] = _state.TenantName,
                ["jeton_gecersiz"] = _state.Unauthorized,
            });
            return;
        }

        if (yol == "/eslestir" && istek.HttpMethod == "POST")
        {
            string? yeni = null;
            var degistir = false;

            try
            {
                // An empty or invalid JSON body throws JsonException, which leaves yeni null and
                // degistir false, so the request ends in 409 or 422 below.
                using var okuyucu = new StreamReader(istek.InputStream, Encoding.UTF8);
                using var doc = JsonDocument.Parse(okuyucu.ReadToEnd());

                if (doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                    yeni = t.GetString();

                // Only the JSON literal true counts; "true" as a string or 1 leaves degistir
                // false.
                degistir = doc.RootElement.TryGetProperty("degistir", out var d)
                    && d.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { /* gövde yok sayılır */ }

            // İşletmeden kopmak zor olsun diye: bağlıyken başka jetona geçmek
            // yalnız kasiyerin açıkça onayladığı istekle olur.
            if (_config.IsConfigured && !degistir)
            {
                Json(context, 409, new() { ["ok"] = false, ["hata"] = "Ajan zaten bağlı." });
                return;
            }

            // This check runs after the 409 check, so a configured agent asked without degistir
            // answers 409 even for a malformed token. A token must be exactly 64 ASCII letters or
            // digits.
            if (yeni is null || !System.Text.RegularExpressions.Regex.IsMatch(yeni, "^[A-Za-z0-9]{64}$"))
            {
                Json(context, 422, new() { ["ok"] = false, ["hata"] = "Geçersiz jeton." });
                return;
            }

            // The new token replaces the old one and any half-finished form login or error is
            // discarded, so the page does not show stale setup state after the restart.
            _config.Token = yeni;
            _config.Save();
            _bekleyen = null;
            _kurulumHatasi = null;

            _state.Log("bilgi", degistir
                ? "Kasa uygulaması üzerinden başka işletmeye bağlanıldı."
                : "Kasa uygulaması üzerinden bağlanıldı.");

            Program.RequestRestart();
            Json(context, 200, new() { ["ok"] = true });
            return;
        }

        Json(context, 404, new() { ["ok"] = false, ["hata"] = "Bulunamadı." });
    }

    /// <summary>
    /// Serializes the dictionary with System.Text.Json, sets the length and closes the response;
    /// callers must return right after calling it.
    /// </summary>
    private static void Json(HttpListenerContext context, int kod, Dictionary<string, object?> veri)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(veri));
        context.Response.StatusCode = kod;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static void Redirect(HttpListenerContext context)
    {
        // 303 makes the browser follow with a GET, so reloading the result does not resend the
        // form. The elle=1 flag is carried over from the request's query.
        context.Response.StatusCode = 303;
        context.Response.Headers["Location"] =
            context.Request.QueryString["elle"] == "1" ? "/?elle=1" : "/";
        context.Response.Close();
    }

    private static void Write(HttpListenerContext context, string html)
    {
        // The status code stays at its default of 200.
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private string Page(bool formlar)
    {
        // Builds the whole page on each request. The first card is chosen in this order: a fresh
        // pending login, then the login form when unconfigured and forms are allowed, then the
        // unconfigured hint, then the status and printer cards.
        var body = new StringBuilder();
        body.Append(@"<!doctype html><html lang=""tr""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>Restoran Yazdırma Ajanı</title>");
        // Sayfa 10 saniyede bir yenilenir; form gösterilirken yenileme
        // kapalıdır, yoksa yazılanlar silinir.
        if (!FormGosteriliyor(formlar))
            body.Append("<meta http-equiv=\"refresh\" content=\"10\">");
        body.Append(@"<style>
  body{font:14px/1.5 system-ui,-apple-system,Segoe UI,sans-serif;background:#f6f7f9;color:#111;margin:0;padding:24px}
  .wrap{max-width:760px;margin:0 auto}
  .card{background:#fff;border:1px solid #e5e7eb;border-radius:12px;padding:16px;margin-bottom:16px}
  h1{font-size:18px;margin:0 0 4px}h2{font-size:14px;margin:0 0 10px;color:#374151}
  .muted{color:#6b7280;font-size:12px}
  .ok{color:#047857}.bad{color:#b91c1c}
  .pill{display:inline-block;padding:2px 8px;border-radius:999px;font-size:12px}
  .pill.ok{background:#ecfdf5}.pill.bad{background:#fef2f2}
  table{width:100%;border-collapse:collapse}td{padding:4px 0;vertical-align:top}
  td.t{white-space:nowrap;color:#6b7280;width:70px;font-variant-numeric:tabular-nums}
  input{width:100%;padding:8px;border:1px solid #d1d5db;border-radius:8px;font:inherit;box-sizing:border-box}
  label{display:block;margin-bottom:10px}label span{display:block;font-size:12px;color:#374151;margin-bottom:4px}
  button{padding:8px 14px;border:0;border-radius:8px;background:#111827;color:#fff;font:inherit;cursor:pointer}
  select{width:100%;padding:8px;border:1px solid #d1d5db;border-radius:8px;font:inherit;box-sizing:border-box;background:#fff}
  details{margin:10px 0}summary{cursor:pointer;font-size:12px;color:#6b7280}
  .card.uyari{border-color:#fecaca;background:#fef2f2;color:#b91c1c}
</style></head><body><div class=""wrap"">");

        body.Append($@"<h1>Restoran Yazdırma Ajanı</h1><p class=""muted"">Sürüm {_version}</p>");

        // Read once into a local so the check and the output use the same value even if another
        // request changes the field meanwhile.
        var hata = _kurulumHatasi;
        if (!string.IsNullOrEmpty(hata))
            body.Append($@"<div class=""card uyari"">{Esc(hata)}</div>");

        if (_bekleyen is { } giris && Taze(giris))
        {
            body.Append(SubeSecimKarti(giris));
        }
        else if (!_config.IsConfigured && formlar)
        {
            body.Append(GirisKarti("Panele bağlan", "Giriş yap ve bağlan"));
        }
        else if (!_config.IsConfigured)
        {
            body.Append(@"<div class=""card"">
  <h2>Durum</h2>
  <p><span class=""pill bad"">Bağlı değil</span></p>
  <p>Bu bilgisayarda <b>Lanlalix Restoran</b> programını açıp sahip, yönetici ya da müdür
     hesabıyla giriş yapın; ajan o hesaba kendiliğinden bağlanır.</p>
</div>");
        }
        else
        {
            var pill = _state.Connected ? "pill ok" : "pill bad";
            var label = _state.Connected ? "Bağlı" : "Bağlantı yok";

            body.Append($@"<div class=""card"">
  <h2>Durum</h2>
  <p><span class=""{pill}"">{label}</span></p>
  <table>
    <tr><td>İşletme</td><td><b>{Esc(_state.TenantName)} / {Esc(_state.BranchName)}</b></td></tr>
    <tr><td>Ajan</td><td>{Esc(_state.AgentName)}</td></tr>
    <tr><td>Panel</td><td>{Esc(_config.BaseUrl)}</td></tr>
    <tr><td>Son bağlantı</td><td>{Time(_state.LastContactAt)}</td></tr>
    <tr><td>Son yazdırma</td><td>{Time(_state.LastPrintAt)}</td></tr>
    <tr><td>Basılan / hatalı</td><td>{_state.PrintedCount} / {_state.FailedCount}</td></tr>
  </table>");

            var error = _state.LastError;
            if (!string.IsNullOrEmpty(error))
                body.Append($@"<p class=""bad"">{Esc(error)}</p>");

            body.Append("</div>");

            body.Append(@"<div class=""card""><h2>Yazıcılar</h2>");

            if (_state.Printers.Count == 0)
            {
                body.Append(@"<p class=""muted"">Panelde bu şube için yazıcı tanımlanmamış.</p>");
            }
            else
            {
                body.Append("<table>");
                foreach (var printer in _state.Printers)
                {
                    var where = printer.Connection == "network" ? $"{printer.Target}:{printer.Port}" : printer.Target;
                    body.Append($@"<tr><td><b>{Esc(printer.Name)}</b> <span class=""muted"">{Esc(printer.Role)}</span></td><td class=""muted"">{Esc(where)}</td></tr>");
                }
                body.Append("</table>");
            }

            body.Append("</div>");

            if (formlar)
            {
                body.Append(GirisKarti("Ayarlar", "Yeniden bağlan", katlanmis: true));
            }
            else
            {
                body.Append(@"<div class=""card""><p class=""muted"">Başka bir işletmeye ya da şubeye geçmek için
Lanlalix Restoran programında o hesapla giriş yapın; program bu bilgisayarı
bağlamayı sorar (Yazıcılar ya da Yazar Kasa sayfasında ""Bu işletmeye bağla"").</p></div>");
            }
        }

        // This card depends only on the okc settings and appears whether or not the agent is
        // configured. A new OkcKopru is built on every render.
        if (_config.Okc.Enabled)
        {
            var kopru = new OkcKopru(_config.Okc);
            var simulator = _config.Okc.Simulator
                ? @"<p class=""bad""><b>SİMÜLATÖR AÇIK:</b> gerçek yazar kasaya gitmiyor, fiş numaraları sahte ve mali değeri yok. Yalnız deneme içindir.</p>"
                : "";

            body.Append($@"<div class=""card"">
  <h2>Yazar kasa (kablolu)</h2>
  {simulator}
  <table>
    <tr><td>Köprü</td><td class=""muted"">{Esc(kopru.Aciklama("{marka}"))}</td></tr>
    <tr><td>Son işlem</td><td>{Esc(_state.OkcSonIslem)} <span class=""muted"">{Time(_state.OkcSonIslemAt)}</span></td></tr>
  </table>");

            var okcHata = _state.OkcHata;
            if (!string.IsNullOrEmpty(okcHata))
                body.Append($@"<p class=""bad"">{Esc(okcHata)}</p>");

            body.Append(@"<p class=""muted"">Ayarlar yalnız agent.json dosyasının ""okc"" bölümünden değişir.</p></div>");
        }

        // Shown only while an attached local server reports Running; LanUrl is encoded like the
        // other values.
        if (_local is { Running: true } local)
        {
            body.Append($@"<div class=""card"">
  <h2>Yerel sunucu</h2>
  <table>
    <tr><td>Durum</td><td><span class=""pill ok"">Çalışıyor</span></td></tr>
    <tr><td>Tabletlerin adresi</td><td><b>{Esc(local.LanUrl)}</b></td></tr>
    <tr><td>İşçi sayısı</td><td>{local.WorkerCount}</td></tr>
  </table>
  <p class=""muted"">Salondaki tabletler ve telefonlar bu adrese bağlanır.</p>
</div>");
        }

        body.Append("<div class=\"card\"><h2>Son olaylar</h2><table>");
        // Shows at most the first 40 entries in the order Recent returns them; entries with level
        // "hata" get the red style.
        foreach (var entry in _state.Recent().Take(40))
        {
            var css = entry.Level == "hata" ? "bad" : "";
            body.Append($@"<tr><td class=""t"">{entry.At:HH:mm:ss}</td><td class=""{css}"">{Esc(entry.Message)}</td></tr>");
        }
        body.Append("</table></div></div></body></html>");

        return body.ToString();
    }

    private string GirisKarti(string baslik, string dugme, bool katlanmis = false)
    {
        // The device name is prefilled with the machine name and the panel address with the
        // current BaseUrl. SaveSetup saves that address only if it is edited.
        var alanlar = $@"<form method=""post"" action=""{FormAdresi}"">
  <label><span>E-posta</span><input name=""email"" type=""email"" required></label>
  <label><span>Parola</span><input name=""password"" type=""password"" required></label>
  <label><span>Bu bilgisayarın adı</span><input name=""device_name"" value=""{Esc(Environment.MachineName)}""></label>
  <details>
    <summary>Gelişmiş</summary>
    <label><span>Panel adresi</span><input name=""server_url"" value=""{Esc(_config.BaseUrl)}""></label>
  </details>
  <button type=""submit"">{Esc(dugme)}</button>
</form>";

        if (!katlanmis)
        {
            return $@"<div class=""card"">
  <h2>{Esc(baslik)}</h2>
  <p class=""muted"">Panele girerken kullandığınız e-posta ve parolayı yazın.</p>
  {alanlar}
</div>";
        }

        // The folded form is used on the configured page, so the reconnect form stays closed until
        // its summary is clicked.
        return $@"<div class=""card""><details><summary>{Esc(baslik)}</summary>{alanlar}</details></div>";
    }

    private string SubeSecimKarti(BekleyenGiris giris)
    {
        // Option values are branch ids, which SaveSetup reads back with int.TryParse. The form
        // sends no e-mail or password, so SaveSetup takes those from _bekleyen.
        var secenekler = new StringBuilder();
        foreach (var s in giris.Subeler)
            secenekler.Append($@"<option value=""{s.Id}"">{Esc(s.Name)}</option>");

        return $@"<div class=""card"">
  <h2>Şube seçin</h2>
  <p class=""muted"">{Esc(giris.Email)} birden çok şubeye yetkili.
     Bu bilgisayar hangi şubenin fişlerini basacak?</p>
  <form method=""post"" action=""{FormAdresi}"">
    <label><span>Şube</span><select name=""branch_id"">{secenekler}</select></label>
    <button type=""submit"">Bağlan</button>
  </form>
</div>";
    }

    /// <summary>
    /// A missing time shows as a dash; the value is formatted as stored, with no time zone
    /// conversion.
    /// </summary>
    private static string Time(DateTime? at) =>
        at?.ToString("dd.MM.yyyy HH:mm:ss") ?? "—";

    /// <summary>
    /// Null becomes an em dash before encoding, so missing names and addresses appear as "—" on the
    /// page.
    /// </summary>
    private static string Esc(string? text) => WebUtility.HtmlEncode(text ?? "—");
}
