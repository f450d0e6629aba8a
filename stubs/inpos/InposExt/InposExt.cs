// YER TUTUCU: Inpos'un InposExt .NET kütüphanesi (üreticinin; NuGet'te yok) yerine. Yalnız köprünün
// çağırdığı üyeler; bu sürecin belleğinde tek yazar kasa gibi davranır: adı ve KDV'siyle 1–8
// kısımları, Z ve fiş numarasıyla açılan satış, toplamı oluşturan kalemler, fişi kapatan ödemeler,
// Z ve numarayla okunan kapanmış fişler, iptal, tuş kilidi, kâğıt ve fiş limiti. Kapanan ya da
// iptal edilen her fiş çalışma klasöründeki inpos-rulo.txt'ye de "basılır".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Inpos
{
    public enum InposExtError { None, Connection, NotInitialized, Timeout, PaperOut, InvalidScreen, ScreenFailure, Rejected, PairingNeeded, HashCheck, EncryptionFailure, TsmMissing }

    public enum InposExtErrorDetail { NoError, InvalidParameter, SaleNotOpen, AmountExceeded, UnknownAcquirer }

    public enum InposEcrState { Unknown, ReadyForSale, SaleSuccess, CashierEntry, SaleInProgress, SaleError, CardCancellation, PaymentSelection, CardPayment, CashPayment, TicketPayment, ZReportRequired }

    public enum InposEcrSaleState { None, WaitingParam, PaymentWaiting }

    public enum Unit { Adet, Kilogram, Litre }

    public enum PaymentType { Nakit, Kart, Ticket }

    /// <summary>Ödemeyi alan kuruluş; yemek kartı firmaları 10001-10008.</summary>
    public enum Acquirer { Otomatik = 0, Metropol = 10001, Multinet = 10002, Setcard = 10003, Sodexo = 10004, Ticket = 10005, Tokenflex = 10006, Paycell = 10007, Iwallet = 10008 }

    public struct InposEcrSaleItem
    {
        public byte section;
        public string name;
        /// <summary>Kalemde adet × 1000; kısım bilgisinde KDV × 100.</summary>
        public uint multiplier;
        public ulong unitPrice;
        public uint discountRate;
        public ulong discountAmount;
        public Unit unit;
    }

    public struct InposEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong amountToPay;
    }

    public struct InposSaleReceipt
    {
        public uint zNo;
        public uint receiptNo;
    }

    public static class InposExt
    {
        private sealed class Fis
        {
            public uint Z, No;
            public ulong Toplam, Odenen;
            public readonly List<string> Satirlar = new List<string>();
        }

        private static readonly (string Ad, uint Kdv)[] Kisimlar =
            { ("GIDA", 1), ("YEMEK", 10), ("ICECEK", 20), ("TUTUN", 20), ("", 0), ("", 0), ("", 0), ("", 0) };

        private const ulong Limit = 5_000_000;
        private static readonly object Kilit = new object();
        private static readonly List<Fis> Kapali = new List<Fis>();
        private static bool _bagli;
        private static uint _z = 1, _sonFis;
        private static Fis _acik;
        private static InposExtErrorDetail _detay;

        public static string Version() => "InposExt yer tutucu 1.0";

        public static InposExtErrorDetail ErrorDetail() => _detay;

        public static InposExtError Initialize(uint uygulama, string sicil, string ip, ushort port, int zaman)
        {
            lock (Kilit)
            {
                if (uygulama == 0 || (sicil ?? "").Length != 12 || port == 0) return Hata(InposExtErrorDetail.InvalidParameter, InposExtError.PairingNeeded);
                _bagli = true;
                return Hata(InposExtErrorDetail.NoError, InposExtError.None);
            }
        }

        public static void Close() { lock (Kilit) _bagli = false; }

        public static InposExtError EcrState(uint zaman, out InposEcrState durum)
        {
            lock (Kilit)
            {
                durum = _bagli ? Ekran() : InposEcrState.Unknown;
                return Bagli();
            }
        }

        public static InposExtError EcrSaleState(uint zaman, out InposEcrState durum, out InposEcrSaleState satis)
        {
            lock (Kilit)
            {
                durum = _bagli ? Ekran() : InposEcrState.Unknown;
                satis = _acik == null ? InposEcrSaleState.None
                    : _acik.Odenen > 0 ? InposEcrSaleState.PaymentWaiting : InposEcrSaleState.WaitingParam;
                return Bagli();
            }
        }

        public static InposExtError CheckPrinterPaper(uint zaman) { lock (Kilit) return Bagli(); }

        public static InposExtError SectionData(uint zaman, ref InposEcrSaleItem kisim)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                if (kisim.section < 1 || kisim.section > 8) return Hata(InposExtErrorDetail.InvalidParameter, InposExtError.Rejected);
                var k = Kisimlar[kisim.section - 1];
                kisim.name = k.Ad;
                kisim.multiplier = k.Kdv * 100;
                return InposExtError.None;
            }
        }

        public static InposExtError SaleLimit(uint zaman, ref ulong limit)
        {
            lock (Kilit)
            {
                limit = Limit;
                return Bagli();
            }
        }

        public static InposExtError BlockEcrKeys() { lock (Kilit) { return Bagli(); } }

        public static InposExtError UnblockEcrKeys() { lock (Kilit) { return Bagli(); } }

        public static InposExtError StartSale(uint zaman)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                if (_acik != null) return InposExtError.InvalidScreen;
                _acik = new Fis { Z = _z, No = _sonFis + 1 };
                _acik.Satirlar.Add($"FİŞ NO: {_acik.No}  Z NO: {_acik.Z}");
                return InposExtError.None;
            }
        }

        public static InposExtError SaleState(uint zaman, out InposEcrSaleState satis, ref InposEcrSaleTotals toplam, ref InposSaleReceipt fis)
        {
            lock (Kilit)
            {
                satis = _acik == null ? InposEcrSaleState.None : InposEcrSaleState.WaitingParam;
                if (Bagli() != InposExtError.None) return Bagli();
                if (_acik == null) return Hata(InposExtErrorDetail.SaleNotOpen, InposExtError.ScreenFailure);
                toplam = Toplamlar(_acik);
                fis = new InposSaleReceipt { zNo = _acik.Z, receiptNo = _acik.No };
                return InposExtError.None;
            }
        }

        public static InposExtError AddSaleItem(uint zaman, ref InposEcrSaleItem kalem, ref InposEcrSaleTotals toplam)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                if (_acik == null || _acik.Odenen > 0) return Hata(InposExtErrorDetail.SaleNotOpen, InposExtError.ScreenFailure);
                if (kalem.section < 1 || kalem.section > 8 || Kisimlar[kalem.section - 1].Ad.Length == 0 || kalem.multiplier == 0)
                    return Hata(InposExtErrorDetail.InvalidParameter, InposExtError.Rejected);
                var tutar = kalem.unitPrice * kalem.multiplier / 1000;
                if (_acik.Toplam + tutar > Limit) return Hata(InposExtErrorDetail.AmountExceeded, InposExtError.Rejected);
                _acik.Toplam += tutar;
                _acik.Satirlar.Add($"{kalem.name} {kalem.multiplier / 1000m:0.###} x {kalem.unitPrice / 100m:0.00}  %{Kisimlar[kalem.section - 1].Kdv}  {tutar / 100m:0.00}");
                toplam = Toplamlar(_acik);
                return InposExtError.None;
            }
        }

        public static InposExtError AddPayment(PaymentType tip, ulong tutar) => AddPayment(tip, tutar, Acquirer.Otomatik, Acquirer.Otomatik);

        /// <summary>Açık fişe ödeme ekler; kalan sıfırlanınca fiş kapanır.</summary>
        public static InposExtError AddPayment(PaymentType tip, ulong tutar, Acquirer firma, Acquirer ikinci)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                if (_acik == null || _acik.Toplam == 0) return Hata(InposExtErrorDetail.SaleNotOpen, InposExtError.ScreenFailure);
                if (tutar == 0 || tutar > _acik.Toplam - _acik.Odenen) return Hata(InposExtErrorDetail.AmountExceeded, InposExtError.Rejected);
                if (firma != Acquirer.Otomatik && (tip != PaymentType.Ticket || !Enum.IsDefined(typeof(Acquirer), firma)))
                    return Hata(InposExtErrorDetail.UnknownAcquirer, InposExtError.Rejected);
                _acik.Odenen += tutar;
                _acik.Satirlar.Add($"{tip}{(firma != Acquirer.Otomatik ? " " + firma : "")}  {tutar / 100m:0.00}");
                if (_acik.Odenen == _acik.Toplam) Kapat(false);
                return InposExtError.None;
            }
        }

        /// <summary>Kalan tutarı verilen tiple ödeyip satışı bitirir.</summary>
        public static InposExtError EndSale(PaymentType tip)
        {
            ulong kalan;
            lock (Kilit)
            {
                if (_acik == null) return Bagli() != InposExtError.None ? Bagli() : Hata(InposExtErrorDetail.SaleNotOpen, InposExtError.ScreenFailure);
                kalan = _acik.Toplam - _acik.Odenen;
            }
            return AddPayment(tip, kalan);
        }

        public static InposExtError CancelSale(uint zaman)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                if (_acik == null) return Hata(InposExtErrorDetail.SaleNotOpen, InposExtError.ScreenFailure);
                Kapat(true);
                return InposExtError.None;
            }
        }

        /// <summary>Kapanmış fişin toplamları; bilinmeyen ya da iptal edilmiş fişte Rejected.</summary>
        public static InposExtError ReceiptData(uint zaman, ref InposSaleReceipt fis, ref InposEcrSaleTotals toplam)
        {
            lock (Kilit)
            {
                if (Bagli() != InposExtError.None) return Bagli();
                var z = fis.zNo;
                var no = fis.receiptNo;
                var bulunan = Kapali.FirstOrDefault(f => f.Z == z && f.No == no);
                if (bulunan == null) return Hata(InposExtErrorDetail.InvalidParameter, InposExtError.Rejected);
                toplam = Toplamlar(bulunan);
                return InposExtError.None;
            }
        }

        private static InposEcrState Ekran() =>
            _acik == null ? InposEcrState.ReadyForSale
            : _acik.Odenen > 0 ? InposEcrState.PaymentSelection
            : InposEcrState.SaleInProgress;

        private static InposEcrSaleTotals Toplamlar(Fis f) =>
            new InposEcrSaleTotals { totalAmount = f.Toplam, amountToPay = f.Toplam - f.Odenen };

        private static InposExtError Bagli() => _bagli ? InposExtError.None : Hata(InposExtErrorDetail.NoError, InposExtError.NotInitialized);

        private static InposExtError Hata(InposExtErrorDetail detay, InposExtError hata)
        {
            _detay = detay;
            return hata;
        }

        /// <summary>Açık fişi kapatır (iptalde kayda geçmez) ve rulosuna basar; numara tüketilir.</summary>
        private static void Kapat(bool iptal)
        {
            var f = _acik;
            _acik = null;
            _sonFis = f.No;
            f.Satirlar.Add(iptal ? "*** FİŞ İPTAL ***" : $"TOPLAM {f.Toplam / 100m:0.00}");
            if (!iptal) Kapali.Add(f);
            try { File.AppendAllText("inpos-rulo.txt", string.Join("\n", f.Satirlar) + "\n\n", new UTF8Encoding(false)); }
            catch (IOException) { }
        }
    }
}
