/*
 * Wraps the panel's agent HTTP endpoints over one shared HttpClient. BaglanAsync logs in with
 * e-mail and password and turns each expected failure into an error text. The other calls send the
 * stored token as a Bearer header through GonderAsync, which throws on failure so the agent's
 * polling loop decides what to do. Mesaj reads the JSON "message" from panel error bodies, and the
 * DTO classes map the panel's snake_case JSON names onto the properties.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Merkez panelle (Laravel) konuşan istemci. Hatalar ajanı düşürmez: giriş hatası metin olarak,
/// çalışma döngüsündeki hata istisna olarak döner (401 → <see cref="AgentUnauthorizedException"/>).
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// One client serves every instance and the static login. A request that runs past 20 seconds
    /// ends in a TaskCanceledException, which both BaglanAsync and the agent loop catch as "panel
    /// unreachable".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _baseUrl;
    private readonly string _token;

    public ApiClient(string baseUrl, string token)
    {
        _baseUrl = baseUrl;
        _token = token;
    }

    /// <summary>
    /// Jetonla merhaba: panel işletmeyi, şubeyi, ajan adını ve şubenin yazıcılarını döner. Ajan da bu
    /// bilgisayarın sistem yazıcılarını ve durumlarını bildirir.
    /// </summary>
    public Task<HelloDto> HelloAsync(string version, List<string> sistemYazicilari,
        List<Dictionary<string, object?>> durumlar, List<Dictionary<string, string>>? yazarKasalar, CancellationToken ct) =>
        GonderAsync<HelloDto>(HttpMethod.Post, "/api/agent/hello",
            new { version, system_printers = sistemYazicilari, printer_states = durumlar, okc = yazarKasalar }, ct);

    /// <summary>Bekleyen ÖKC satışları ve komutları.</summary>
    public Task<OkcListesi> OkcIsleriAsync(CancellationToken ct) =>
        GonderAsync<OkcListesi>(HttpMethod.Get, "/api/agent/okc", null, ct);

    /// <summary>ÖKC işinin sonucu; tur "isler" (satış) ya da "komutlar".</summary>
    public Task OkcSonucAsync(string tur, long id, OkcSonuc sonuc, CancellationToken ct) =>
        GonderAsync<JsonElement>(HttpMethod.Post, $"/api/agent/okc/{tur}/{id}/sonuc", sonuc, ct);

    /// <summary>Bekleyen baskı işleri.</summary>
    public async Task<List<PrintJobDto>> IslerAsync(CancellationToken ct) =>
        (await GonderAsync<IsListesi>(HttpMethod.Get, "/api/agent/jobs", null, ct)).Jobs;

    /// <summary>İşin sonucu; panel bu işi bir daha vermez.</summary>
    public Task SonucAsync(long id, PrintResult sonuc, CancellationToken ct) =>
        GonderAsync<JsonElement>(HttpMethod.Post, $"/api/agent/jobs/{id}/result", new { ok = sonuc.Ok, message = sonuc.Message }, ct);

    private async Task<T> GonderAsync<T>(HttpMethod yontem, string yol, object? govde, CancellationToken ct)
    {
        using var istek = new HttpRequestMessage(yontem, _baseUrl + yol);
        istek.Headers.Authorization = new("Bearer", _token);
        istek.Headers.Accept.Add(new("application/json"));
        if (govde != null) istek.Content = JsonContent.Create(govde);
        using var yanit = await Http.SendAsync(istek, ct);
        // Unauthorized is checked before the general success test, so a rejected token surfaces as
        // AgentUnauthorizedException, which the agent loop handles apart from network errors.
        if (yanit.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new AgentUnauthorizedException();
        if (!yanit.IsSuccessStatusCode)
            throw new HttpRequestException(Mesaj(await yanit.Content.ReadAsStringAsync(ct)) ?? $"Panel {(int)yanit.StatusCode} döndü.");
        // A body of JSON null deserializes to null and is turned into a JsonException, so callers
        // never receive null.
        return await yanit.Content.ReadFromJsonAsync<T>(ct) ?? throw new JsonException("Panelden boş cevap geldi.");
    }

    /// <summary>
    /// Panelde e-posta ve parolayla giriş yapar; cevap jeton ve ajan bilgisi, seçilecek şubeler ya da
    /// sayfada gösterilecek hata metnidir.
    /// </summary>
    public static async Task<BaglanmaSonucu> BaglanAsync(
        string baseUrl, string email, string password, int? branchId, string deviceName, string version)
    {
        try
        {
            // This call carries no token and no cancellation token; only the client's 20-second
            // timeout bounds it.
            using var yanit = await Http.PostAsJsonAsync($"{baseUrl}/api/agent/connect", new
            {
                email,
                password,
                branch_id = branchId,
                device_name = deviceName,
                version,
            });
            var govde = await yanit.Content.ReadAsStringAsync();
            if (!yanit.IsSuccessStatusCode)
                return new BaglanmaSonucu { Hata = Mesaj(govde) ?? $"Panel {(int)yanit.StatusCode} döndü." };

            // The body is read as a string first so the same text can feed Mesaj on failure; a
            // body of JSON null yields a null cevap, hence the null-conditional reads.
            var cevap = JsonSerializer.Deserialize<BaglanCevabi>(govde);
            var sonuc = new BaglanmaSonucu { Token = cevap?.Token, Agent = cevap?.Agent, Subeler = cevap?.Branches };
            // An answer that BaglanmaSonucu judges to be neither a completed login nor a branch
            // choice is reported as an unclear reply.
            return sonuc.Basarili || sonuc.SubeSecimiGerekli
                ? sonuc
                : new BaglanmaSonucu { Hata = "Panelden anlaşılır cevap gelmedi." };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network failures, timeouts and malformed JSON become an error text instead of an
            // exception.
            return new BaglanmaSonucu { Hata = $"Panele ulaşılamadı: {e.Message}" };
        }
    }

    /// <summary>Laravel hata gövdesindeki "message"; yoksa null.</summary>
    private static string? Mesaj(string govde)
    {
        // A body that is not JSON, such as an HTML error page, throws JsonException here and
        // yields null, so the caller falls back to the status code.
        try
        {
            using var doc = JsonDocument.Parse(govde);
            // Only a string "message" counts: {"message":"Yetkisiz"} gives "Yetkisiz", while a
            // number in that field gives null.
            return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private sealed class BaglanCevabi
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("agent")]
        public AgentInfoDto? Agent { get; set; }

        [JsonPropertyName("branches")]
        public List<SubeDto>? Branches { get; set; }
    }
}

/// <summary>Panelden gelen baskı işi: yazıcının numarası ve gönderilecek ham baytlar.</summary>
public sealed class PrintJobDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Matched against the Id of the printers held in agent state; an unknown id fails the job
    /// instead of printing.
    /// </summary>
    [JsonPropertyName("printer_id")]
    public long PrinterId { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>JSON'da base64.</summary>
    [JsonPropertyName("data")]
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

internal sealed class IsListesi
{
    /// <summary>
    /// Defaults to an empty list, so a reply without "jobs" means nothing to print.
    /// </summary>
    [JsonPropertyName("jobs")]
    public List<PrintJobDto> Jobs { get; set; } = new();
}

public sealed class OkcListesi
{
    [JsonPropertyName("isler")]
    public List<OkcIsDto> Isler { get; set; } = new();

    [JsonPropertyName("komutlar")]
    public List<OkcKomutDto> Komutlar { get; set; } = new();
}
