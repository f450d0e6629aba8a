/*
 * Keeps the agent's live status and its recent log in memory, and defines the data shapes it gets
 * from the panel. Each Mark method updates its fields under one shared lock, then writes to the
 * log through Log, which takes the same lock on its own. The hello response (HelloDto) fills the
 * tenant, branch, agent name and printer list through MarkConnected. A connection attempt's
 * outcome is carried in BaglanmaSonucu, and AgentUnauthorizedException marks a rejected token.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solralia.Restoran.Agent;

public sealed record LogEntry(DateTime At, string Level, string Message);

/// <summary>Ajanın çalışma durumu ve son günlük kayıtları.</summary>
public sealed class AgentState
{
    /// <summary>
    /// The log holds at most this many entries. Log drops the oldest ones once it has more.
    /// </summary>
    private const int LogCapacity = 200;

    /// <summary>
    /// Every Mark method and Log change their fields inside this one lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// New entries go to the front, so RemoveLast drops the oldest one and Recent lists the newest
    /// first.
    /// </summary>
    private readonly LinkedList<LogEntry> _log = new();

    public bool Connected { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastContactAt { get; private set; }
    public DateTime? LastPrintAt { get; private set; }
    public int PrintedCount { get; private set; }
    public int FailedCount { get; private set; }
    public string? TenantName { get; private set; }
    public int? TenantId { get; private set; }
    public bool Unauthorized { get; private set; }
    public IReadOnlyList<PrinterDto> Printers { get; private set; } = Array.Empty<PrinterDto>();
    public string? BranchName { get; private set; }
    public string? AgentName { get; private set; }

    /// <summary>ÖKC'de en son yapılan işlem ve zamanı.</summary>
    public string? OkcSonIslem { get; private set; }
    public DateTime? OkcSonIslemAt { get; private set; }
    public string? OkcHata { get; private set; }

    /// <summary>
    /// A null islem keeps the previous operation and its time. OkcHata is overwritten on every
    /// call, so a null hata clears an earlier error. Each non-null argument becomes its own log
    /// entry, written after the lock is released.
    /// </summary>
    public void MarkOkc(string? islem, string? hata)
    {
        lock (_lock)
        {
            if (islem is not null) { OkcSonIslem = islem; OkcSonIslemAt = DateTime.Now; }
            OkcHata = hata;
        }
        if (islem is not null) Log("bilgi", islem);
        if (hata is not null) Log("hata", hata);
    }

    /// <summary>
    /// The agent fields are read with null-conditional access, so a response with no agent block
    /// sets the tenant, branch and name to null. This also clears LastError and the Unauthorized
    /// flag.
    /// </summary>
    public void MarkConnected(HelloDto hello)
    {
        lock (_lock)
        {
            Connected = true;
            LastError = null;
            LastContactAt = DateTime.Now;
            TenantName = hello.Agent?.Tenant;
            TenantId = hello.Agent?.TenantId;
            Unauthorized = false;
            BranchName = hello.Agent?.Branch;
            AgentName = hello.Agent?.Name;
            Printers = hello.Printers;
        }
        Log("bilgi", $"Merkeze bağlanıldı: {TenantName} / {BranchName} · {Printers.Count} yazıcı");
    }

    /// <summary>
    /// A successful poll refreshes only the contact time and the error. It leaves the tenant and
    /// printers as they are and writes no log entry.
    /// </summary>
    public void MarkPolled()
    {
        lock (_lock)
        {
            Connected = true;
            LastContactAt = DateTime.Now;
            LastError = null;
        }
    }

    /// <summary>
    /// LastContactAt is left unchanged, so it still shows the last successful contact. No log entry
    /// is written.
    /// </summary>
    public void MarkDisconnected(string error)
    {
        lock (_lock)
        {
            Connected = false;
            LastError = error;
        }
    }

    public void MarkUnauthorized()
    {
        // Marks the agent disconnected with a fixed message, then sets Unauthorized under a second
        // lock. MarkConnected is the only method that clears the flag.
        MarkDisconnected("Jeton geçersiz. Panelden yeni ajan tanımlayın.");
        lock (_lock) Unauthorized = true;
    }

    public void MarkPrinted(string printer, string type)
    {
        lock (_lock)
        {
            PrintedCount++;
            LastPrintAt = DateTime.Now;
        }
        Log("bilgi", $"Basıldı: {printer} ({type})");
    }

    public void MarkFailed(string printer, string type, string error)
    {
        // A failure counts up but leaves LastPrintAt unchanged. That time only moves on successful
        // prints.
        lock (_lock) FailedCount++;
        Log("hata", $"Basılamadı: {printer} ({type}) — {error}");
    }

    public void Log(string level, string message)
    {
        lock (_lock)
        {
            // Example: with 200 entries stored, adding one makes 201, and the loop removes the
            // single oldest.
            _log.AddFirst(new LogEntry(DateTime.Now, level, message));
            while (_log.Count > LogCapacity) _log.RemoveLast();
        }
        // Konsola da yazılsın.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {level}: {message}");
    }

    public IReadOnlyList<LogEntry> Recent()
    {
        // Returns a copied list, so callers can go through it while Log keeps changing the
        // original.
        lock (_lock) return _log.ToList();
    }
}

public sealed class HelloDto
{
    [System.Text.Json.Serialization.JsonPropertyName("agent")]
    public AgentInfoDto? Agent { get; set; }

    /// <summary>
    /// Defaults to an empty list when the key is absent, which keeps Printers.Count working in
    /// MarkConnected.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("printers")]
    public List<PrinterDto> Printers { get; set; } = new();
}

/// <summary>Bağlanma denemesinin sonucu — başarı jetonu, şube seçimi isteği veya hata.</summary>
public sealed class BaglanmaSonucu
{
    public string? Token { get; init; }
    public AgentInfoDto? Agent { get; init; }
    public List<SubeDto>? Subeler { get; init; }
    public string? Hata { get; init; }

    /// <summary>
    /// Success depends only on a non-empty token. A branch choice is needed only when the list is
    /// non-null and has entries.
    /// </summary>
    public bool Basarili => !string.IsNullOrEmpty(Token);
    public bool SubeSecimiGerekli => Subeler is { Count: > 0 };
}

public sealed class AgentUnauthorizedException : Exception
{
    public AgentUnauthorizedException() : base("Jeton geçersiz veya ajan devre dışı.") { }
}

/// <summary>Panelde şubeye tanımlı fiş yazıcısı.</summary>
public sealed class PrinterDto
{
    /// <summary>Baskı işleri yazıcıyı bu numarayla gösterir.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("role")]
    public string? Role { get; set; }

    /// <summary>"network" ya da sistem yazıcısı.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("connection")]
    public string Connection { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("target")]
    public string Target { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("port")]
    public int Port { get; set; }
}

/// <summary>Panelin ajana bildirdiği işletme, şube ve ajan adı.</summary>
public sealed class AgentInfoDto
{
    [System.Text.Json.Serialization.JsonPropertyName("tenant")]
    public string? Tenant { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
    public int? TenantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("branch")]
    public string? Branch { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
}

/// <summary>Girişte seçilecek şube.</summary>
public sealed class SubeDto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
