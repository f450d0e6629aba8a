using System;
using System.Diagnostics;
using System.IO;

namespace Solralia.Restoran.OkcKopru
{
    /// <summary>
    /// Köprü sunucusunun kimlik dosyası: süreç numarası ve başlangıç zamanı. Adlı mutex Mono'da
    /// süreçler arası çalışmadığından sunucunun çalışıp çalışmadığı bu dosyadan anlaşılır.
    /// </summary>
    public static class SunucuKimligi
    {
        /// <summary>Bu sürecin kimliğini dosyaya yazar.</summary>
        public static void Yaz(string yol)
        {
            using (var ben = Process.GetCurrentProcess()) File.WriteAllText(yol, $"{ben.Id} {Baslangic(ben)}");
        }

        /// <summary>Dosyadaki süreç hâlâ aynı süreç mi.</summary>
        public static bool Calisiyor(string yol)
        {
            try
            {
                var parca = File.ReadAllText(yol).Split(' ');
                using var p = Process.GetProcessById(int.Parse(parca[0]));
                // Mono aynı sürecin başlangıç zamanını kendi içinden ve dışarıdan birkaç ms farklı okur.
                return !p.HasExited && Math.Abs(Baslangic(p) - long.Parse(parca[1])) < TimeSpan.TicksPerSecond;
            }
            catch { return false; }
        }

        private static long Baslangic(Process p) => p.StartTime.ToUniversalTime().Ticks;
    }
}
