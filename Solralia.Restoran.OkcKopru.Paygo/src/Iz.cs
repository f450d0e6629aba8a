/*
 * Builds a plain-text diagnostic report from the two trace files in the kasa folder, each read
 * after its ".eski" predecessor. Satis keeps lines from a given moment onward and gives each file
 * an equal share of 60,000 characters, 30,000 each. Hepsi covers the last `gun` calendar days,
 * caps each trace section at 300,000 and each daily Log file at 120,000, then trims the whole
 * report to 900,000. Every cap keeps the end of the text, so the newest lines survive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Solralia.Restoran.OkcKopru.Paygo
{
    /// <summary>Köprü tanı izi: iz dosyaları ve günlük Log dosyalarından rapor metni.</summary>
    public static class Iz
    {
        public const int SatisAzami = 60_000;
        public const int IstekAzami = 900_000;

        /// <summary>Satışın başlangıcından itibaren iz.</summary>
        public static string Satis(DateTime baslangic)
        {
            var sb = new StringBuilder();
            foreach (var d in Dosyalar) Bolum(sb, d, Satirlar(d, baslangic), SatisAzami / Dosyalar.Length);
            return sb.ToString();
        }

        /// <summary>Son günlerin (varsayılan iki gün) izi ve Log dosyaları.</summary>
        public static string Hepsi(int gun = 2)
        {
            var sb = new StringBuilder();
            // For gun = 2 this is midnight yesterday; for gun = 1 it is midnight today.
            var son = DateTime.Now.Date.AddDays(1 - gun);
            sb.Append("Köprü (derleme ").Append(Derleme()).Append(") · kasa klasörü ").AppendLine(Ayarlar.KasaKlasoru());
            foreach (var d in Dosyalar) Bolum(sb, d, Satirlar(d, son), 300_000);
            for (var g = son; g <= DateTime.Now.Date; g = g.AddDays(1))
            {
                var ad = $"Log{g:yyyyMMdd}.txt";
                // Each day's Log file is looked up in the kasa folder, then the working folder,
                // then the application folder, and the first one that exists is used.
                var yol = new[] { Ayarlar.KasaKlasoru(), Ayarlar.CalismaKlasoru(), AppDomain.CurrentDomain.BaseDirectory }
                    .Select(k => Path.Combine(k, ad)).FirstOrDefault(File.Exists);
                if (yol != null) Bolum(sb, ad, Oku(yol), 120_000);
            }
            return Kes(sb.ToString(), IstekAzami);
        }

        private static string Derleme()
        {
            // Falls back to "?" if the assembly's file time can't be read.
            try { return File.GetLastWriteTime(typeof(Iz).Assembly.Location).ToString("yyyy-MM-dd HH:mm"); }
            catch { return "?"; }
        }

        private static void Bolum(StringBuilder sb, string ad, IEnumerable<string> satirlar, int azami)
        {
            var metin = string.Join(Environment.NewLine, satirlar);
            // Files that are missing or have no matching lines add no heading.
            if (metin.Length == 0) return;
            sb.Append("===== ").Append(ad).AppendLine(" =====");
            sb.AppendLine(Kes(metin, azami));
        }

        /// <summary>
        /// Keeps the last azami characters. For example, 100 characters with azami 60 drops the
        /// first 40. The note line is added on top, so the result is slightly longer than azami.
        /// </summary>
        private static string Kes(string metin, int azami) => metin.Length > azami
            ? "… (baştan " + (metin.Length - azami) + " karakter kesildi)" + Environment.NewLine + metin.Substring(metin.Length - azami)
            : metin;

        private static IEnumerable<string> Satirlar(string ad, DateTime baslangic)
        {
            var yol = Path.Combine(Ayarlar.KasaKlasoru(), ad);
            // Lines before the first timestamp in the file are skipped, because al starts false.
            bool al = false;   // zaman damgasız satırlar önceki damgalı satırın kararını izler
            foreach (var satir in Oku(yol + ".eski").Concat(Oku(yol)))
            {
                if (satir.Length >= 19 && DateTime.TryParseExact(satir.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    al = t >= baslangic;
                if (al) yield return satir;
            }
        }

        private static IEnumerable<string> Oku(string yol)
        {
            try
            {
                if (!File.Exists(yol)) return Array.Empty<string>();
                // Read and delete sharing let the file be read while the logger still writes to it
                // or renames it.
                using var yayin = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var okuyan = new StreamReader(yayin, Encoding.UTF8);
                return okuyan.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
            catch { return Array.Empty<string>(); }
        }

        private static readonly string[] Dosyalar = { "paygo-kopru.log", "paygo-kopru-iz.log" };
    }
}
