/*
 * Lists installed printer queues and, on Windows, reports each queue's current status. Listele
 * takes names from EnumPrinters at PRINTER_INFO_4 level or from lpstat -e output. It then drops
 * blank names and duplicates, sorts them ignoring case and keeps 100. Durumlar opens each given
 * name under a 2-second limit and reads its state through YaziciDurumu.Oku.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Solralia.Restoran.Agent;

/// <summary>
/// İşletim sisteminde yazıcı olarak kurulu cihazları listeler: Windows'ta yazdırma kuyrukları,
/// diğer sistemlerde CUPS kuyrukları.
/// </summary>
public static class SistemYazicilari
{
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out nint printer, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);

    // Değerler WinSpool.h'tan.
    // LOCAL|CONNECTIONS, PRINTER_INFO_4 düzeyinde makine üzerindeki ve paylaşımlı tüm kuyrukları verir.
    private const uint PRINTER_ENUM_LOCAL = 2;
    private const uint PRINTER_ENUM_CONNECTIONS = 4;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, nint printerEnum, uint bufferSize, out uint needed, out uint returned);

    // PRINTER_INFO_4 — yalnızca yazıcı adına bakıyoruz.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        /// <summary>
        /// Field order and the Unicode charset must match the native PRINTER_INFO_4 so that
        /// PtrToStructure reads each entry.
        /// </summary>
        public string pPrinterName;
        public string pServerName;
        public uint Attributes;
    }

    /// <summary>
    /// Yazıcı listesi — her zaman döner, hata alındığında boş liste.
    /// </summary>
    public static List<string> Listele()
    {
        try
        {
            // Distinct uses ordinal, case-sensitive equality while the sort ignores case, so names
            // differing only in case both remain. Take(100) applies after sorting.
            return (OperatingSystem.IsWindows() ? Windows() : Cups())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct()
                .OrderBy(a => a, StringComparer.CurrentCultureIgnoreCase)
                .Take(100)  // tavan
                .ToList();
        }
        catch
        {
            return new();
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<string> Windows()
    {
        // The first call passes a zero-size buffer only to learn the required byte count; zero
        // means there is nothing to list.
        EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, 0, 0, out var needed, out _);
        if (needed == 0) return new();

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, buffer, needed, out _, out var returned))
                return new();

            var structSize = Marshal.SizeOf<PRINTER_INFO_4>();
            var list = new List<string>((int)returned);

            for (var i = 0; i < returned; i++)
            {
                // Entries are contiguous, so entry i starts at buffer + i * structSize. For
                // example, on 64-bit, two pointers and a padded uint give 24 bytes.
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * structSize);
                if (info.pPrinterName is { Length: > 0 })
                    list.Add(info.pPrinterName);
            }

            return list;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // Eksik "lpstat" aracı listeyi bozmamalı — hata Listele içinde yakalanır.
    private static List<string> Cups()
    {
        // lpstat -e prints one destination per line. The lines are trimmed and blank ones are
        // dropped.
        using var p = Process.Start(new ProcessStartInfo("lpstat", "-e")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        });
        if (p is null) return new();

        // Output is read to the end before waiting, so a full pipe cannot stall lpstat.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5_000);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Her yazıcının anlık durumu — adı, durum etiketi ve sırada bekleyen iş sayısı.
    /// Yalnızca Windows'ta doldurulur; diğer sistemlerde boş liste döner.
    /// </summary>
    public static List<Dictionary<string, object?>> Durumlar(IEnumerable<string> adlar)
    {
        var durumlar = new List<Dictionary<string, object?>>();
        if (!OperatingSystem.IsWindows()) return durumlar;

        // Each name can block for up to 2 seconds, so 100 names may take about 200 seconds.
        foreach (var ad in adlar.Take(100))
        {
            try
            {
                // winspool.drv çağrıları takılabilir; her yazıcı 2 saniyelik sınırla sorgulanır.
                var task = Task.Run(() => OperatingSystem.IsWindows() ? TekDurum(ad) : null);
                // A timed-out task is not cancelled and keeps running, but that printer is left
                // out, as is one with a null status.
                if (task.Wait(2_000) && task.Result is { } d)
                    durumlar.Add(new Dictionary<string, object?> { ["ad"] = ad, ["durum"] = d.Ad, ["bekleyen"] = d.Bekleyen });
            }
            catch { }
        }

        return durumlar;
    }

    [SupportedOSPlatform("windows")]
    private static YaziciDurumu.Durum? TekDurum(string ad)
    {
        // A name that cannot be opened yields null. The handle is closed even if Oku throws.
        if (!OpenPrinter(ad, out var printer, 0)) return null;
        try { return YaziciDurumu.Oku(printer); }
        finally { ClosePrinter(printer); }
    }
}
