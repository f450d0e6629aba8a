// YER TUTUCU: PayGo'nun PCPOSOKC .NET kütüphanesi (üreticinin; NuGet'te yok) yerine. Yalnız köprünün
// çağırdığı üyeler; bu sürecin belleğinde tek yazar kasa gibi davranır: mod, Z ve sıradaki fiş
// numarası ve işlem durumuyla echo/ping; kasiyer girişi; mod değişimi; eşleme (gerçek kütüphane gibi
// çalışma klasöründe bir .ECR dosyasında); metin olarak KDV oranları, kısım ve yemek kartı listesi;
// açılan, doldurulan (tek kalem ya da toplu), bir ya da birkaç ödemeyle kapanan ya da tek
// Transaction'da biten fiş; ara toplam; iptal; Z ve numarayla fiş kopyası (hiç olmamış fişte hata
// 236); X ve Z rapor metni. Kapanan fişler çalışma klasöründeki paygo-rulo.txt'ye de "basılır";
// orada KAGIT-YOK adlı bir dosya durdukça kâğıt yoktur ve basan her komut hata 2 verir.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PCPOSOKC
{
    public enum COMMTYPE { CommSerial, CommTCP }

    public enum ECR_ERRORS { Success = 0, NotConnected = 1, InvalidParam = 2, PortNotFound = 3 }

    public enum Tags
    {
        Echo, Ping, ChangeMode, Pairing, QueryPairing, CashierLogin, GetVatRates, DeptInfo, GetConfigure,
        IssueReceipt, BeginReceiptAck, BeginReceiptOne, BeginReceiptBatch, AddItemsToReceiptAck,
        ChargePayment, ChargePaymentAckRspn, CloseReceipt, CloseReceiptAck, CancelReceipt,
        Transaction, TransactionAck, ReportFiscal, ReadReceiptCopy,
    }

    public struct GroupDF6F
    {
        public string ErrRespCode;
    }

    /// <summary>Komut ve cevap alanları; hepsi metin.</summary>
    public struct Members
    {
        public Tags ResponsedTag;
        public GroupDF6F groupDF6F;
        public string InternalErrNum, EcrMode, AppVersion, FiscalId, ZNum, ReceiptNum, CashierId, CashierPwd, TranStatus,
            RemainAmount, Amount, SubTotalAmonut, PaymentType, CurrencyFlag, FreeText, DocumentType, Vkn, DispatchNote,
            IsLaterOn, BillSerialNo, OrderNo, ProcessType, DepartmentId, UnitPrice, Quantity, ItemName, BatchItemsCount,
            BatchItemsDetail, VatRates, DepartmentInfo, MealAppList, ReportType, ReportSoftCopy;
    }

    public static class Utils
    {
        public static string GetErrExplain(int kod) => "PayGo hata " + kod;
    }

    public static class DLL
    {
        // İşlem durumu kodları (TranStatus).
        private const int Kapali = 0, Acik = 1, KalanVar = 2, KapanisBekliyor = 3;

        private sealed class Fis
        {
            public uint Z, No;
            public long Toplam, Odenen;
            public bool Iptal;
            public readonly List<string> Satirlar = new List<string>();
            public long Kalan => Toplam - Odenen;
        }

        private static readonly string[] Kisimlar = { "1. GIDA %1", "2. YEMEK %10", "3. ICECEK %20" };
        private static readonly string[] YemekKartlari = { "MULTINET", "SODEXO", "SETCARD", "TICKET RESTAURANT" };
        private const string Eslesme = "PAYGO.ECR";

        private static readonly object Kilit = new object();
        private static readonly List<Fis> Kapananlar = new List<Fis>();
        private static bool _acik;
        private static string _mod = "02", _kasiyer = "1";
        private static uint _z = 1, _sonFis;
        private static Fis _fis;

        public static void SetLogStatus(bool acik, string yol) { }

        public static void SetDeviceInfo(string firma, string model, string surum) { }

        public static int OpenCommEx(COMMTYPE tip, string port, string ip, int tcpPort, int zaman)
        {
            lock (Kilit)
            {
                if (tip == COMMTYPE.CommSerial) return (int)ECR_ERRORS.PortNotFound;
                if (string.IsNullOrWhiteSpace(ip) || tcpPort <= 0) return (int)ECR_ERRORS.InvalidParam;
                _acik = true;
                return 0;
            }
        }

        public static void CloseComm() { lock (Kilit) _acik = false; }

        public static int SendCmdToDeviceCustomTimeout(Tags tag, ref Members istek, ref Members cevap, int ms)
        {
            lock (Kilit)
            {
                if (!_acik) return (int)ECR_ERRORS.NotConnected;
                cevap = new Members { ResponsedTag = tag };
                var hata = tag == Tags.Pairing || File.Exists(Eslesme) ? Isle(tag, istek, ref cevap) : 13;
                cevap.InternalErrNum = hata.ToString(CultureInfo.InvariantCulture);
                return 0;
            }
        }

        private static readonly Tags[] Basan = { Tags.BeginReceiptBatch, Tags.BeginReceiptOne, Tags.CloseReceipt, Tags.CancelReceipt, Tags.Transaction, Tags.ReportFiscal };

        private static int Isle(Tags tag, Members i, ref Members c)
        {
            if (Array.IndexOf(Basan, tag) >= 0 && i.ProcessType != "A7" && File.Exists("KAGIT-YOK")) return 2;
            switch (tag)
            {
                case Tags.Echo: return 0;
                case Tags.Pairing: File.WriteAllText(Eslesme, "eşli"); return 0;
                case Tags.Ping:
                    c.EcrMode = _mod; c.AppVersion = "PCPOSOKC yer tutucu 1.0"; c.FiscalId = "PG00000001";
                    c.ZNum = _z.ToString(); c.ReceiptNum = (_sonFis + 1).ToString(); c.CashierId = _kasiyer; c.TranStatus = Durum();
                    return 0;
                case Tags.QueryPairing:
                    c.TranStatus = Durum();
                    if (_fis != null) { c.ReceiptNum = _fis.No.ToString(); c.RemainAmount = _fis.Kalan.ToString(); }
                    return 0;
                case Tags.ChangeMode:
                    if (_fis != null) return 9;
                    if (i.EcrMode != "02" && i.EcrMode != "03") return 272;
                    _mod = i.EcrMode;
                    return 0;
                case Tags.CashierLogin:
                    if (i.CashierPwd != "0000") return 203;
                    _kasiyer = i.CashierId;
                    return 0;
                case Tags.GetVatRates: c.VatRates = Metin("%1 %10 %20"); return 0;
                case Tags.DeptInfo: c.DepartmentInfo = Metin(string.Join("\n", Kisimlar)); return 0;
                case Tags.GetConfigure: c.MealAppList = Metin("YEMEK KARTLARI\n" + string.Join("\n", YemekKartlari)); return 0;
                case Tags.IssueReceipt: return Ac(i, ref c);
                case Tags.BeginReceiptBatch:
                    if (_fis == null || _fis.Odenen > 0) return 11;
                    foreach (var blok in (i.BatchItemsDetail ?? "").Split('\r').Where(b => b.Contains("DepId:")))
                    {
                        var alan = blok.Split('\n').Where(s => s.Contains(':')).ToDictionary(s => s.Substring(0, s.IndexOf(':')), s => s.Substring(s.IndexOf(':') + 1));
                        var h = Kalem(alan["DepId"], alan["UnitPrice"], alan["Quantity"], alan["ItemName"]);
                        if (h != 0) return h;
                    }
                    return 0;
                case Tags.BeginReceiptOne:
                    if (_fis == null) return 11;
                    if (i.ProcessType == "A7")
                    {
                        c.SubTotalAmonut = _fis.Toplam.ToString(); c.ZNum = _fis.Z.ToString(); c.ReceiptNum = _fis.No.ToString();
                        return 0;
                    }
                    return _fis.Odenen > 0 ? 11 : Kalem(i.DepartmentId, i.UnitPrice, i.Quantity, i.ItemName);
                case Tags.ChargePayment: return Ode(i, ref c);
                case Tags.CloseReceipt: return Kapat(ref c);
                case Tags.CancelReceipt:
                    if (_fis == null || _fis.Odenen > 0) return 1;
                    _fis.Iptal = true;
                    _fis.Satirlar.Add("*** FİŞ İPTAL ***");
                    return Kapat(ref c);
                case Tags.Transaction:
                    var hata = Ac(i, ref c);
                    if (hata == 0) hata = Isle(Tags.BeginReceiptBatch, i, ref c);
                    if (hata == 0) hata = Ode(i, ref c);
                    if (hata == 0) hata = Kapat(ref c);
                    if (hata == 0) c.ResponsedTag = Tags.TransactionAck;
                    return hata;
                case Tags.ReportFiscal:
                    if (_mod != "03") return 3;
                    var z = i.ReportType == "200000";
                    var satis = Kapananlar.Where(f => f.Z == _z && !f.Iptal).ToList();
                    c.ReportSoftCopy = Metin($"{(z ? "Z" : "X")} RAPORU\nZ NO: {_z}\nFİŞ ADEDİ: {satis.Count}\nTOPLAM: {satis.Sum(f => f.Toplam) / 100m:0.00}");
                    if (z) { _z++; _sonFis = 0; }
                    return 0;
                case Tags.ReadReceiptCopy:
                    var fis = Kapananlar.FirstOrDefault(f => f.Z == Sayi(i.ZNum) && f.No == Sayi(i.ReceiptNum));
                    if (fis == null) return 236;
                    c.TranStatus = "00";
                    c.ReportSoftCopy = Metin(string.Join("\n", fis.Satirlar));
                    return 0;
                default: return 272;
            }
        }

        private static int Ac(Members i, ref Members c)
        {
            if (_fis != null) return 9;
            if (_mod != "02") return 4;
            if (i.DocumentType != "00" && (i.Vkn ?? "").Length is not (10 or 11)) return 1;
            _fis = new Fis { Z = _z, No = _sonFis + 1 };
            _fis.Satirlar.Add($"{(i.DocumentType == "00" ? "FİŞ" : "FATURA")} NO: {_fis.No}  Z NO: {_fis.Z}" + (i.DocumentType == "00" ? "" : "  VKN: " + i.Vkn));
            c.ZNum = _fis.Z.ToString();
            c.ReceiptNum = _fis.No.ToString();
            c.ResponsedTag = Tags.BeginReceiptAck;
            return 0;
        }

        private static int Kalem(string kisim, string fiyat, string adet, string hexAd)
        {
            var k = (int)Sayi(kisim);
            if (k < 1 || k > Kisimlar.Length) return 221;
            var tutar = (long)Sayi(fiyat) * (long)Sayi(adet) / 1000;
            if (tutar <= 0) return 1;
            var ad = Encoding.UTF8.GetString(Enumerable.Range(0, (hexAd ?? "").Length / 2).Select(n => Convert.ToByte(hexAd.Substring(n * 2, 2), 16)).ToArray());
            _fis.Toplam += tutar;
            _fis.Satirlar.Add($"{ad} {Sayi(adet) / 1000m:0.###} x {Sayi(fiyat) / 100m:0.00}  {Kisimlar[k - 1].Substring(Kisimlar[k - 1].IndexOf('%'))}  {tutar / 100m:0.00}");
            return 0;
        }

        private static int Ode(Members i, ref Members c)
        {
            if (_fis == null || _fis.Toplam == 0) return 11;
            var tutar = (long)Sayi(i.Amount);
            var tip = i.PaymentType switch
            {
                "01" => "NAKİT", "02" => "KART", "04" => "HAVALE", "07" => "AÇIK HESAP",
                _ => Sayi(i.PaymentType) is var y && y >= 8 && y - 8 < YemekKartlari.Length ? YemekKartlari[y - 8] : null,
            };
            if (tip == null) return 272;
            if (tutar <= 0 || tutar > _fis.Kalan) return 1;
            _fis.Odenen += tutar;
            _fis.Satirlar.Add($"{tip}  {tutar / 100m:0.00}");
            c.RemainAmount = _fis.Kalan.ToString();
            c.ResponsedTag = Tags.ChargePaymentAckRspn;
            return 0;
        }

        private static int Kapat(ref Members c)
        {
            if (_fis == null) return 11;
            if (!_fis.Iptal && _fis.Kalan > 0) { c.RemainAmount = _fis.Kalan.ToString(); return 6; }
            if (!_fis.Iptal) _fis.Satirlar.Add($"TOPLAM {_fis.Toplam / 100m:0.00}");
            Kapananlar.Add(_fis);
            _sonFis = _fis.No;
            c.ZNum = _fis.Z.ToString();
            c.ReceiptNum = _fis.No.ToString();
            c.RemainAmount = "0";
            c.ResponsedTag = Tags.CloseReceiptAck;
            try { File.AppendAllText("paygo-rulo.txt", string.Join("\n", _fis.Satirlar) + "\n\n", new UTF8Encoding(false)); }
            catch (IOException) { }
            _fis = null;
            return 0;
        }

        private static string Durum() =>
            (_fis == null ? Kapali : _fis.Odenen == 0 ? Acik : _fis.Kalan > 0 ? KalanVar : KapanisBekliyor).ToString("00");

        private static uint Sayi(string s) => uint.TryParse((s ?? "").Trim(), out var v) ? v : 0;

        /// <summary>Kütüphane metni sistemin kod sayfasıyla verir; köprü UTF-8'e geri çevirir.</summary>
        private static string Metin(string s) => Encoding.Default.GetString(Encoding.UTF8.GetBytes(s));
    }
}
