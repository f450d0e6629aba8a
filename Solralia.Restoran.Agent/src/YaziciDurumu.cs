using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Solralia.Restoran.Agent;

/// <summary>
/// Windows yazdırma kuyruğundan (winspool) iş ve yazıcı durumu: kuyruğa verilen fişin basılıp
/// basılmadığı, takıldıysa nedeni ve yazıcının anlık durumu.
/// </summary>
[SupportedOSPlatform("windows")]
public static class YaziciDurumu
{
    /// <summary>Yazıcının anlık durum etiketi ve kuyrukta bekleyen iş sayısı.</summary>
    public sealed record Durum(string Ad, int Bekleyen);

    // Değerler WinSpool.h'tan.
    private const uint JOB_STATUS_PAUSED = 0x1;
    private const uint JOB_STATUS_ERROR = 0x2;
    private const uint JOB_STATUS_DELETING = 0x4;
    private const uint JOB_STATUS_OFFLINE = 0x20;
    private const uint JOB_STATUS_PAPEROUT = 0x40;
    private const uint JOB_STATUS_PRINTED = 0x80;
    private const uint JOB_STATUS_DELETED = 0x100;
    private const uint JOB_STATUS_BLOCKED_DEVQ = 0x200;
    private const uint JOB_STATUS_USER_INTERVENTION = 0x400;
    private const uint JOB_STATUS_COMPLETE = 0x1000;

    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400;
    private const uint JOB_CONTROL_DELETE = 5;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(nint printer, uint jobId, uint level, nint buffer, uint size, out uint needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetJob(nint printer, uint jobId, uint level, nint buffer, uint command);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(nint printer, uint level, nint buffer, uint size, out uint needed);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public string pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public nint pDevMode;
        public string pSepFile, pPrintProcessor, pDatatype, pParameters;
        public nint pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    /// <summary>İşin durum bayrakları; iş kuyrukta artık yoksa null.</summary>
    public static uint? IsDurumu(nint printer, int isNo) =>
        Al<JOB_INFO_1>((b, s) => (GetJob(printer, (uint)isNo, 1, b, s, out var n), n)) is { } bilgi ? bilgi.Status : null;

    /// <summary>İş yazıcıya gitti ya da kuyruktan çıkıyor.</summary>
    public static bool Bitti(uint durum) =>
        (durum & (JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE | JOB_STATUS_DELETED | JOB_STATUS_DELETING)) != 0;

    /// <summary>İşin takıldığı somut sorun; sorun yoksa null.</summary>
    public static string? IsSorunu(uint durum) =>
        (durum & JOB_STATUS_PAPEROUT) != 0 ? "yazıcıda kâğıt yok"
        : (durum & JOB_STATUS_OFFLINE) != 0 ? "yazıcı çevrimdışı"
        : (durum & JOB_STATUS_USER_INTERVENTION) != 0 ? "yazıcı müdahale bekliyor (kapak açık ya da kâğıt sıkışmış olabilir)"
        : (durum & JOB_STATUS_BLOCKED_DEVQ) != 0 ? "yazıcı sürücüsü işi kabul etmedi"
        : (durum & JOB_STATUS_ERROR) != 0 ? "yazıcı hata bildirdi"
        : (durum & JOB_STATUS_PAUSED) != 0 ? "iş kuyrukta duraklatılmış"
        : null;

    /// <summary>Yazıcı Windows'ta "çevrimdışı kullan" ayarında mı.</summary>
    public static bool ElleCevrimdisi(nint printer) =>
        Yazici(printer) is { } y && (y.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0;

    /// <summary>İşi kuyruktan siler; silinemezse sessizce geçer.</summary>
    public static void IsiSil(nint printer, int isNo) => SetJob(printer, (uint)isNo, 0, 0, JOB_CONTROL_DELETE);

    /// <summary>Yazıcının durum etiketi ve bekleyen iş sayısı; okunamazsa null.</summary>
    public static Durum? Oku(nint printer) =>
        Yazici(printer) is { } y ? new Durum(Etiket(y.Status, y.Attributes), (int)y.cJobs) : null;

    private static string Etiket(uint durum, uint nitelik) =>
        (nitelik & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 ? "çevrimdışı kullan"
        : (durum & 0x80) != 0 ? "çevrimdışı"
        : (durum & 0x10) != 0 ? "kâğıt yok"
        : (durum & 0x8) != 0 ? "kâğıt sıkıştı"
        : (durum & 0x400000) != 0 ? "kapak açık"
        : (durum & 0x100000) != 0 ? "müdahale bekliyor"
        : (durum & 0x2) != 0 ? "hata"
        : (durum & 0x1) != 0 ? "duraklatıldı"
        : (durum & 0x400) != 0 ? "yazdırıyor"
        : "hazır";

    private static PRINTER_INFO_2? Yazici(nint printer) =>
        Al<PRINTER_INFO_2>((b, s) => (GetPrinter(printer, 2, b, s, out var n), n));

    /// <summary>
    /// winspool'un iki adımlı okuması: önce gereken boyut sorulur, sonra yapı o büyüklükte bir
    /// arabelleğe okunur (metinler arabelleğin devamına işaret eder).
    /// </summary>
    private static T? Al<T>(Func<nint, uint, (bool Tamam, uint Gereken)> oku) where T : struct
    {
        var (_, gereken) = oku(0, 0);
        if (gereken == 0) return null;
        var arabellek = Marshal.AllocHGlobal((int)gereken);
        try
        {
            return oku(arabellek, gereken).Tamam ? Marshal.PtrToStructure<T>(arabellek) : null;
        }
        finally { Marshal.FreeHGlobal(arabellek); }
    }
}
