using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KopruOrtak
{
    /// <summary>
    /// Bir köprü programı, ajanın çalıştırdığı gibi: mono altında bir satır girdi, bir satır cevap;
    /// arkada `--sunucu` süreci yer tutucu yazar kasayı tutar. Ayarlar ve kanal geçici klasörde.
    /// </summary>
    public sealed class KopruSureci : IDisposable
    {
        private readonly string _exe;
        public string Klasor { get; } = Path.Combine(Path.GetTempPath(), "kopru-test-" + Guid.NewGuid().ToString("N"));
        public string Ayar => Path.Combine(Klasor, "SolraliaRestoranAjan");

        /// <param name="proje">Köprünün proje klasörü; exe onun çıktısından çalışır.</param>
        public KopruSureci(string testProjesi, string proje, string exe)
        {
            _exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", testProjesi), proje), exe);
            Directory.CreateDirectory(Klasor);
        }

        /// <summary>Cevap satırı, JSON kaçışları çözülmüş olarak.</summary>
        public string Calistir(string satir, params string[] argumanlar)
        {
            var psi = new ProcessStartInfo("mono", "\"" + _exe + "\" " + string.Join(" ", argumanlar))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Klasor;
            psi.EnvironmentVariables["HOME"] = Klasor;
            psi.EnvironmentVariables["TMPDIR"] = Klasor;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.WriteLine(satir);
                p.StandardInput.Close();
                var cevap = p.StandardOutput.ReadLine();
                Assert.True(p.WaitForExit(300_000));
                return Regex.Unescape(cevap ?? "");
            }
        }

        public void Dispose()
        {
            Calistir("", "--dur");
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }
}
