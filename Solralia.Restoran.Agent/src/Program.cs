/*
 * Runs the agent process. Main starts the status page and the optional local server, then blocks
 * in CalisAsync until Ctrl+C or SIGTERM. CalisAsync builds one session after another, each on a
 * token linked to the shutdown token, and RequestRestart cancels the current one through the
 * shared _oturum field under Kilit. A session says hello to the panel, then on each poll prints
 * pending jobs, runs pending ÖKC sales and commands, and reports each result. A rejected token
 * parks the session until a restart; an unreachable panel is retried next poll with a fresh hello.
 */
using System.Runtime.InteropServices;

namespace Solralia.Restoran.Agent;

public static class Program
{
    /// <summary>
    /// Guards _oturum, which RequestRestart cancels while CalisAsync replaces and clears it.
    /// </summary>
    private static readonly object Kilit = new();
    private static CancellationTokenSource? _oturum;

    public static int Main(string[] args)
    {
        if (args.Contains(OkcKopru.SimulatorArg)) return OkcSimulator.Run();

        var config = AgentConfig.Load();
        var state = new AgentState();
        var surum = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        using var kapat = new CancellationTokenSource();
        // Ctrl+C ve SIGTERM ajanı ve PHP işçilerini düzgünce kapatır.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; kapat.Cancel(); };
        // In both handlers, setting Cancel to true stops the default termination, so the shutdown
        // token unwinds CalisAsync and the finally below still runs.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; kapat.Cancel(); });

        var status = new StatusServer(config, state, surum);
        LocalServer? local = null;
        if (config.LocalServer.Enabled)
        {
            local = new LocalServer(config.LocalServer, state);
            local.Start();
            status.AttachLocalServer(local);
        }
        status.Start();

        // Main blocks synchronously here; the local server is stopped even if the loop throws.
        try { CalisAsync(config, state, surum, kapat.Token).GetAwaiter().GetResult(); }
        finally { local?.Stop(); }
        state.Log("bilgi", "Ajan kapandı.");
        return 0;
    }

    /// <summary>
    /// Yeni jeton kaydedildi: çalışan oturum bırakılır, ajan kaydedilen jetonla yeniden bağlanır.
    /// Durum sayfası açık kalır.
    /// </summary>
    public static void RequestRestart()
    {
        lock (Kilit) _oturum?.Cancel();
    }

    /// <summary>Her yeniden başlatma isteğinde oturumu baştan kurar; ajan kapanınca döner.</summary>
    internal static async Task CalisAsync(AgentConfig config, AgentState state, string surum, CancellationToken kapat)
    {
        while (!kapat.IsCancellationRequested)
        {
            CancellationTokenSource oturum;
            // Linked to kapat so shutdown cancels the session too. It is stored before the session
            // starts so a restart can reach it.
            lock (Kilit) _oturum = oturum = CancellationTokenSource.CreateLinkedTokenSource(kapat);
            // Cancellation from either a restart or shutdown is swallowed and the while condition
            // tells the two apart; other exceptions leave the loop. The finally clears _oturum
            // only if it still holds this session.
            try { await OturumAsync(config, state, surum, oturum.Token); }
            catch (OperationCanceledException) { }
            finally { lock (Kilit) { if (_oturum == oturum) _oturum = null; } oturum.Dispose(); }
        }
    }

    /// <summary>
    /// Jeton varken panelle çalışma döngüsü: merhaba, sonra poll_seconds'ta bir bekleyen işler. Jeton
    /// geçersizse yeni jeton kaydedilene (RequestRestart) kadar bekler; panele ulaşılamazsa bir
    /// sonraki turda yeniden dener.
    /// </summary>
    private static async Task OturumAsync(AgentConfig config, AgentState state, string surum, CancellationToken ct)
    {
        if (!config.IsConfigured)
        {
            // Without a configured panel the session just waits until a restart or shutdown
            // cancels it.
            await Task.Delay(Timeout.Infinite, ct);
            return;
        }

        var api = new ApiClient(config.BaseUrl, config.Token);
        // ÖKC is off unless enabled in config; then kasalar stays null and the ÖKC step is skipped
        // on every poll.
        var okc = config.Okc.Enabled ? new OkcKopru(config.Okc) : null;
        // Panel, ajanın sürebildiği yazar kasaları ve her birinin açıklamasını görür.
        var kasalar = okc?.Markalar().Select(m => new Dictionary<string, string> { ["marka"] = m, ["aciklama"] = okc.Aciklama(m) }).ToList();
        var merhaba = false;
        while (true)
        {
            try
            {
                // Hello runs on the first poll and again after each connection error, so the panel
                // gets a fresh printer list after reconnecting.
                if (!merhaba)
                {
                    var yazicilar = SistemYazicilari.Listele();
                    state.MarkConnected(await api.HelloAsync(surum, yazicilar, SistemYazicilari.Durumlar(yazicilar), kasalar, ct));
                    merhaba = true;
                }
                foreach (var job in await api.IslerAsync(ct))
                    await api.SonucAsync(job.Id, Bas(job, state), ct);
                if (okc != null) await OkcIsleriAsync(api, okc, state, ct);
                state.MarkPolled();
            }
            catch (AgentUnauthorizedException)
            {
                // The session stays here until RequestRestart or shutdown cancels ct; no further
                // polling is done with this token.
                state.MarkUnauthorized();
                await Task.Delay(Timeout.Infinite, ct);
            }
            catch (Exception e) when (!ct.IsCancellationRequested
                && e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                state.MarkDisconnected($"Panele ulaşılamadı: {e.Message}");
                merhaba = false;
            }
            // The wait also follows errors; a PollSeconds of 0 or less still waits 1 second.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, config.PollSeconds)), ct);
        }
    }

    /// <summary>
    /// Panelin ÖKC satışlarını ve komutlarını işin markası ve kasasıyla köprüden geçirir; sonucu
    /// panele bildirir ve durum sayfasının "Yazar kasa" kartına işler.
    /// </summary>
    private static async Task OkcIsleriAsync(ApiClient api, OkcKopru okc, AgentState state, CancellationToken ct)
    {
        // Sales run before commands, and each result is posted to the panel before the next item
        // starts.
        var liste = await api.OkcIsleriAsync(ct);
        foreach (var job in liste.Isler)
        {
            var sonuc = await okc.SatisAsync(job, ct);
            await api.OkcSonucAsync("isler", job.Id, sonuc, ct);
            state.MarkOkc($"Satış {job.Referans}: {Ozet(sonuc)}", sonuc.Hata);
        }
        foreach (var k in liste.Komutlar)
        {
            // Every command, recognised or not, yields a result that is posted. Only sonuc-sor
            // passes Kasa through as possibly null; the others substitute an empty string, and an
            // unknown Tur gives an unknown result naming it.
            var sonuc = k.Tur switch
            {
                "sonuc-sor" => await okc.SonucSorAsync(k.Marka, k.Kasa, k.Referans, ct),
                "hazirla" => await okc.HazirlaAsync(k.Marka, k.Kasa ?? "", ct),
                "x" or "z" => await okc.RaporAsync(k.Marka, k.Kasa ?? "", k.Tur, ct),
                "kur" or "esle" or "durum" => await okc.KurulumAsync(k.Marka, k.Kasa ?? "", k.Tur, k.Kurulum ?? new(), ct),
                "gunluk" => await okc.GunlukAsync(k.Marka, k.Kasa ?? "", ct),
                _ => OkcSonuc.Bilinmiyor($"Tanınmayan ÖKC komutu: {k.Tur}"),
            };
            await api.OkcSonucAsync("komutlar", k.Id, sonuc, ct);
            // TrimEnd drops the space when there is no reference, e.g. Tur "z" with no Referans
            // gives "z: ...".
            state.MarkOkc($"{k.Tur} {k.Referans}".TrimEnd() + $": {Ozet(sonuc)}", sonuc.Hata);
        }
    }

    private static string Ozet(OkcSonuc s) =>
        s.FisNo is null ? s.Durum : $"{s.Durum} (fiş {s.FisNo}, Z {s.ZNo})";

    /// <summary>İşi panelin bildirdiği yazıcıya gönderir ve sonucu durum sayfasına işler.</summary>
    private static PrintResult Bas(PrintJobDto job, AgentState state)
    {
        // The printer must be among the branch printers held in state; a job for any other id is
        // failed and logged under "#id".
        var yazici = state.Printers.FirstOrDefault(p => p.Id == job.PrinterId);
        if (yazici is null)
        {
            var yok = PrintResult.Fail($"Yazıcı bu şubede tanımlı değil (#{job.PrinterId})");
            state.MarkFailed($"#{job.PrinterId}", job.Type, yok.Message);
            return yok;
        }

        var sonuc = RawPrinter.Send(job.Data, new PrinterTarget(yazici.Connection, yazici.Target, yazici.Port, yazici.Name));
        if (sonuc.Ok) state.MarkPrinted(yazici.Name, job.Type);
        else state.MarkFailed(yazici.Name, job.Type, sonuc.Message);
        return sonuc;
    }
}
