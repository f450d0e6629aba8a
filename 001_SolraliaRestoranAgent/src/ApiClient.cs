using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Merkez panelle (Laravel) konuşan istemci. Hatalar ajanı düşürmez: giriş hatası metin olarak,
/// çalışma döngüsündeki hata istisna olarak döner.
/// </summary>
public static class ApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Panelde e-posta ve parolayla giriş yapar; cevap jeton ve ajan bilgisi, seçilecek şubeler ya da
    /// sayfada gösterilecek hata metnidir.
    /// </summary>
    public static async Task<BaglanmaSonucu> BaglanAsync(
        string baseUrl, string email, string password, int? branchId, string deviceName, string version)
    {
        try
        {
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

            var cevap = JsonSerializer.Deserialize<BaglanCevabi>(govde);
            var sonuc = new BaglanmaSonucu { Token = cevap?.Token, Agent = cevap?.Agent, Subeler = cevap?.Branches };
            return sonuc.Basarili || sonuc.SubeSecimiGerekli
                ? sonuc
                : new BaglanmaSonucu { Hata = "Panelden anlaşılır cevap gelmedi." };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new BaglanmaSonucu { Hata = $"Panele ulaşılamadı: {e.Message}" };
        }
    }

    /// <summary>Laravel hata gövdesindeki "message"; yoksa null.</summary>
    private static string? Mesaj(string govde)
    {
        try
        {
            using var doc = JsonDocument.Parse(govde);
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
