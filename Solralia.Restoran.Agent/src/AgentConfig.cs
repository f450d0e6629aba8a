using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Ajanın yerelde tuttuğu ayarlar: merkezin adresi ve eşleme jetonu.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>Sunucu adresi boşsa kullanılan varsayılan panel adresi.</summary>
    public const string VarsayilanPanel = "https://restoran.solralia.com";

    /// <summary>
    /// Load also puts VarsayilanPanel back when the file holds a blank or whitespace address.
    /// </summary>
    [JsonPropertyName("server_url")]
    public string ServerUrl { get; set; } = VarsayilanPanel;

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("poll_seconds")]
    public int PollSeconds { get; set; } = 3;

    [JsonPropertyName("status_port")]
    public int StatusPort { get; set; } = 17654;

    /// <summary>Kurulumla gelen yerel Laravel sunucusu.</summary>
    [JsonPropertyName("local_server")]
    public LocalServerConfig LocalServer { get; set; } = new();

    /// <summary>ÖKC/mali yazar ayarları.</summary>
    [JsonPropertyName("okc")]
    public OkcConfig Okc { get; set; } = new();

    /// <summary>
    /// Only the token decides whether the agent counts as set up; the server address is never
    /// checked here.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => Token.Length > 0;

    /// <summary>
    /// Falls back to ~/.config under the user profile when the platform reports no application data
    /// folder.
    /// </summary>
    public static string Directory() =>
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) is { Length: > 0 } appData
                ? appData
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config"),
            "SolraliaRestoranAjan");

    public static string FilePath() => Path.Combine(Directory(), "agent.json");

    /// <summary>
    /// Never throws on a missing or unreadable file: it returns defaults instead, and a JSON
    /// literal null also yields defaults.
    /// </summary>
    public static AgentConfig Load()
    {
        AgentConfig config;
        try
        {
            var file = FilePath();
            config = !File.Exists(file)
                ? new AgentConfig()
                : JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(file)) ?? new AgentConfig();
        }
        catch
        {
            // Bozuk dosya servisi kapatmasın — sıfırdan başla.
            config = new AgentConfig();
        }
        // A file that omits or blanks server_url would otherwise leave BaseUrl empty.
        if (string.IsNullOrWhiteSpace(config.ServerUrl))
            config.ServerUrl = VarsayilanPanel;
        // Yol boşsa kendi yerinden bul.
        config.LocalServer.ResolveFromInstall();
        return config;
    }

    /// <summary>
    /// Creates the folder first because WriteAllText fails when the directory is missing; the file
    /// is overwritten whole.
    /// </summary>
    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory());
        File.WriteAllText(FilePath(), JsonSerializer.Serialize(this, Json));
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string BaseUrl => ServerUrl.TrimEnd('/');
}

public sealed class LocalServerConfig
{
    /// <summary>PHP çalıştırılabilir dosyası.</summary>
    [JsonPropertyName("php_path")]
    public string PhpPath { get; set; } = "";

    /// <summary>Laravel projesi (artisan bu klasörde).</summary>
    [JsonPropertyName("app_path")]
    public string AppPath { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>Dışarıya (tablet) açılan port.</summary>
    [JsonPropertyName("listen_port")]
    public int ListenPort { get; set; } = 8080;

    /// <summary>Dahili PHP worker'larının ilk portu.</summary>
    [JsonPropertyName("worker_base_port")]
    public int WorkerBasePort { get; set; } = 8091;

    [JsonPropertyName("workers")]
    public int Workers { get; set; } = 4;

    /// <summary>
    /// Yollar boşsa kurulumla gelen yerel sunucunun yollarını ajanın kendi klasöründen bul.
    /// </summary>
    public void ResolveFromInstall()
    {
        // If either path is already set, neither is touched, so a partly filled config stays as
        // the user left it.
        if (!string.IsNullOrEmpty(PhpPath) || !string.IsNullOrEmpty(AppPath)) return;

        var kok = System.AppContext.BaseDirectory;
        var php = System.IO.Path.Combine(kok, "php", "php.exe");
        var app = System.IO.Path.Combine(kok, "laravel");
        // Both the bundled php.exe and the artisan file must exist; otherwise Enabled keeps its
        // loaded value.
        if (!File.Exists(php) || !File.Exists(System.IO.Path.Combine(app, "artisan"))) return;

        PhpPath = php;
        AppPath = app;
        // Finding a bundled server switches it on even if the file had it disabled.
        Enabled = true;
    }
}

/// <summary>ÖKC/mali yazar ayarları.</summary>
public sealed class OkcConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>Köprü programının dosya yolu.</summary>
    [JsonPropertyName("kopru_yolu")]
    public string KopruYolu { get; set; } = "";

    /// <summary>Sanal yazarkasa (test amaçlı).</summary>
    [JsonPropertyName("simulator")]
    public bool Simulator { get; set; }

    [JsonPropertyName("satis_bekleme")]
    public int SatisBekleme { get; set; } = 180;
}
