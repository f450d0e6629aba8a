/*
 * Sends receipt bytes to a printer unchanged and turns every outcome into a PrintResult rather
 * than an exception. Send rejects empty data, then routes by Connection: "network" writes over TCP
 * to Target:Port, and any other value uses the operating system queue named by Target. Non-Windows
 * systems pipe the bytes into lp with the raw option. Windows writes a RAW document through
 * winspool, then IsiIzle polls the queued job through YaziciDurumu for at most IzlemeMs. Short
 * flattens error text to one line.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Fiş gönderen motor:
///   network  → yazıcının TCP portuna doğrudan
///   windows  → winspool.Drv RAW (GDI dönüşümü yok)
///   unix     → CUPS 'lp -o raw' (aynı mantık)
/// </summary>
public static class RawPrinter
{
    /// <summary>
    /// Shared 15-second limit for the TCP connect, the socket send and receive, and waiting for lp
    /// to exit.
    /// </summary>
    private const int TimeoutMs = 15_000;

    /// <summary>
    /// Fiş kuyruğa verildikten sonra yazıcının işi kabul edip etmediğini izleme süresi. Bu süre dolunca
    /// iş silinmiyor, kuyrukta bekler.
    /// </summary>
    private const int IzlemeMs = 8_000;

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string printerName, out nint printer, nint defaults);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int StartDocPrinter(nint printer, int level, ref DOCINFOA docInfo);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, nint bytes, int count, out int written);

    /// <summary>
    /// Sequential layout mirrors the native DOC_INFO_1 passed at level 1 to StartDocPrinter, so
    /// field order must stay as is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
    }

    public static PrintResult Send(byte[] data, PrinterTarget printer)
    {
        try
        {
            if (data.Length == 0)
                return PrintResult.Fail("Boş yazdırma verisi");

            if (printer.Connection == "network")
                return SendToNetwork(data, printer);

            return SendToSystem(data, printer);
        }
        catch (Exception e)
        {
            // Catches anything the paths throw, such as a socket write failing or lp not starting,
            // so callers only receive a PrintResult.
            return PrintResult.Fail(Short(e.Message));
        }
    }

    private static PrintResult SendToNetwork(byte[] data, PrinterTarget printer)
    {
        if (string.IsNullOrWhiteSpace(printer.Target))
            return PrintResult.Fail("Yazıcı IP adresi tanımsız");

        using var client = new TcpClient { SendTimeout = TimeoutMs, ReceiveTimeout = TimeoutMs };

        try
        {
            // TcpClient's send and receive timeouts do not bound connecting, so the connect task
            // is waited on with TimeoutMs. A false result means the limit passed, and disposal
            // abandons the attempt.
            if (!client.ConnectAsync(printer.Target, printer.Port).Wait(TimeoutMs))
                return PrintResult.Fail($"{printer.Target}:{printer.Port} yanıt vermiyor (zaman aşımı)");
        }
        catch (AggregateException ae)
        {
            // Wait wraps connect failures in AggregateException, so it is unwrapped to let
            // SocketReason map a SocketException to readable text.
            var reason = ae.GetBaseException() is SocketException s
                ? SocketReason(s)
                : ae.GetBaseException().Message;

            return PrintResult.Fail($"{printer.Target}:{printer.Port} — {reason}");
        }

        using var stream = client.GetStream();
        // Success only means the bytes were flushed to the socket. No reply is read from the
        // printer.
        stream.Write(data, 0, data.Length);
        stream.Flush();

        return PrintResult.Success();
    }

    private static PrintResult SendToSystem(byte[] data, PrinterTarget printer)
    {
        if (string.IsNullOrWhiteSpace(printer.Target))
            return PrintResult.Fail("Yazıcı adı tanımsız");

        if (!OperatingSystem.IsWindows())
            return SendToCups(data, printer.Target);

        return SendToWindowsSpooler(data, printer.Target);
    }

    private static PrintResult SendToCups(byte[] data, string queue)
    {
        // ArgumentList passes the queue name as its own argument, so spaces need no quoting; "-o
        // raw" asks CUPS not to filter the data.
        var psi = new ProcessStartInfo("lp")
        {
            RedirectStandardInput  = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            ArgumentList           = { "-d", queue, "-o", "raw" },
        };

        using var process = Process.Start(psi);
        if (process is null)
            return PrintResult.Fail("lp başlatılamadı");

        // Disposing stdin closes the pipe and signals end of input to lp; without it lp keeps
        // waiting and WaitForExit times out.
        using (var stdin = process.StandardInput.BaseStream)
            stdin.Write(data, 0, data.Length);

        if (!process.WaitForExit(TimeoutMs))
            return PrintResult.Fail("lp zaman aşımına uğradı");

        return process.ExitCode == 0
            ? PrintResult.Success()
            : PrintResult.Fail(Short(process.StandardError.ReadToEnd()));
    }

    [SupportedOSPlatform("windows")]
    private static PrintResult SendToWindowsSpooler(byte[] data, string printerName)
    {
        // GetLastWin32Error is read right after the failing call, before another native call can
        // overwrite it.
        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
            return PrintResult.Fail($"Yazıcı açılamadı: {printerName} (hata {Marshal.GetLastWin32Error()})");

        var unmanagedData = IntPtr.Zero;

        try
        {
            var docInfo = new DOCINFOA
            {
                pDocName    = "Restoran Fis",
                pOutputFile = null,
                pDataType   = "RAW",
            };

            // StartDocPrinter returns the job id, or 0 on failure. The id is kept so IsiIzle can
            // poll the job and, if needed, delete it.
            var jobId = StartDocPrinter(hPrinter, 1, ref docInfo);
            if (jobId == 0)
                return PrintResult.Fail($"Yazdırma işi açılamadı (hata {Marshal.GetLastWin32Error()})");

            if (!StartPagePrinter(hPrinter))
            {
                // Ends the already started document before returning; finally still closes the
                // printer handle.
                EndDocPrinter(hPrinter);
                return PrintResult.Fail($"Sayfa açılamadı (hata {Marshal.GetLastWin32Error()})");
            }

            unmanagedData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, unmanagedData, data.Length);

            // The write counts only if the call succeeds and every byte was accepted. For example,
            // wrote 120 of 150 gives the failure "(120/150)".
            var written = WritePrinter(hPrinter, unmanagedData, data.Length, out var wrote)
                && wrote == data.Length;

            EndPagePrinter(hPrinter);
            EndDocPrinter(hPrinter);

            if (!written)
                return PrintResult.Fail($"Veri eksik yazıldı ({wrote}/{data.Length})");

            // EndDocPrinter kağıdın çıktığını değil, fişin yazıcı kuyruğuna verildiğini söyler.
            // Sorun varsa işi kuyruktan silip nedenini bildiriyoruz.
            return IsiIzle(hPrinter, jobId);
        }
        finally
        {
            if (unmanagedData != IntPtr.Zero)
                Marshal.FreeHGlobal(unmanagedData);

            // IsiIzle runs inside the try, so the handle stays open while it polls and is closed
            // only afterwards.
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Kuyruktaki işin ne aşamada olduğunu izler. Somut bir sorun görülür görülmez
    /// iş silinip kullanıcıya nedeniyle birlikte bildirilir. Sorun görülmezse izleme süresi
    /// dolunca iş kuyrukta bırakılır ve kuyruğa verildi sayılır.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static PrintResult IsiIzle(IntPtr printer, int isNo)
    {
        // TickCount64 is monotonic, so clock changes do not move the deadline. For example,
        // starting at 1000 ms, polling stops at 9000 ms.
        var sinir = Environment.TickCount64 + IzlemeMs;

        while (true)
        {
            var durum = YaziciDurumu.IsDurumu(printer, isNo);
            if (durum is null || YaziciDurumu.Bitti(durum.Value))
                return PrintResult.Success();

            // A job-level problem takes priority. The printer's manual offline setting is checked
            // only when IsiSorunu gives null.
            var sorun = YaziciDurumu.IsSorunu(durum.Value)
                ?? (YaziciDurumu.ElleCevrimdisi(printer) ? "yazıcı Windows'ta \"çevrimdışı kullan\" ayarında" : null);

            if (sorun is not null)
            {
                YaziciDurumu.IsiSil(printer, isNo);
                return PrintResult.Fail($"Basılamadı: {sorun}. Fiş Windows kuyruğundan silindi.");
            }

            // Checked after the problem test, so a problem seen on the last poll is still
            // reported. On timeout the job stays queued.
            if (Environment.TickCount64 >= sinir)
                return PrintResult.Success("Kuyruğa verildi (yazıcı henüz almadı)");

            Thread.Sleep(250);
        }
    }

    private static string SocketReason(SocketException e) => e.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "yazıcı bağlantıyı reddetti (kapalı ya da yanlış port)",
        SocketError.NetworkUnreachable
        or SocketError.HostUnreachable => "yazıcıya ağdan ulaşılamıyor",
        SocketError.TimedOut => "yazıcı yanıt vermiyor",
        SocketError.HostNotFound => "IP adresi bulunamadı",
        _ => e.Message,
    };

    private static string Short(string message)
    {
        // Line breaks become spaces to keep one line. For example, a 350-character message keeps
        // its first 200 characters.
        message = message.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return message.Length <= 200 ? message : message[..200];
    }
}
