using System.Runtime.InteropServices;

namespace Solralia.Restoran.Agent;

public static class Program
{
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

        try { CalisAsync(config, state, kapat.Token).GetAwaiter().GetResult(); }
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
    internal static async Task CalisAsync(AgentConfig config, AgentState state, CancellationToken kapat)
    {
        while (!kapat.IsCancellationRequested)
        {
            CancellationTokenSource oturum;
            lock (Kilit) _oturum = oturum = CancellationTokenSource.CreateLinkedTokenSource(kapat);
            try { await OturumAsync(config, state, oturum.Token); }
            catch (OperationCanceledException) { }
            finally { lock (Kilit) { if (_oturum == oturum) _oturum = null; } oturum.Dispose(); }
        }
    }

    private static Task OturumAsync(AgentConfig config, AgentState state, CancellationToken ct) =>
        Task.Delay(Timeout.Infinite, ct);
}
