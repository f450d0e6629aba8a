using System;

namespace Solralia.Restoran.OkcKopru.Inpos
{
    /// <summary>
    /// Saat ve uyku; testlerde alt sınıfla değiştirilebilir.
    /// </summary>
    public class Saat
    {
        /// <summary>Yerel saat.</summary>
        public virtual DateTime Simdi => DateTime.Now;

        /// <summary>
        /// Tests can override this so that waits return at once.
        /// </summary>
        public virtual void Uyu(TimeSpan sure) => System.Threading.Thread.Sleep(sure);
    }
}
