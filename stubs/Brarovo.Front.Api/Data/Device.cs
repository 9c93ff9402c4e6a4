// Stands in for the host program's plug-in API (Brarovo.Front.Api): devices and device results.
using System;
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.Data.Device
{
    public enum State { Stopped, Starting, Running }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    /// <summary>The host's record of a configured cash register.</summary>
    public interface ICashRegisterInfo
    {
        string FriendlyName { get; }
    }

    public class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public string FriendlyName { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber,
            int? documentNumber, int? orderNumber, int? billNumber, string documentDateTime, string documentInfo, string comment = null)
        {
            CashSum = cashSum; TotalIncomeSum = totalIncomeSum; SessionNumber = sessionNumber; SerialNumber = serialNumber;
            DocumentNumber = documentNumber; OrderNumber = orderNumber; BillNumber = billNumber;
            DocumentDateTime = documentDateTime; DocumentInfo = documentInfo; Comment = comment;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? SessionNumber { get; }
        public string SerialNumber { get; }
        public int? DocumentNumber { get; }
        public int? OrderNumber { get; }
        public int? BillNumber { get; }
        public string DocumentDateTime { get; }
        public string DocumentInfo { get; }
        public string Comment { get; }
    }

    public class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
        public int? SessionNumber { get; set; }
        public string SerialNumber { get; set; }
        public bool RestaurantMode { get; set; }
        public bool OfflineMode { get; set; }
        public bool HaveRegisterDateTime { get; set; }
        public DateTime? RegisterDateTime { get; set; }
        public int? ErrorCode { get; set; }
        public bool? IsOfdConnected { get; set; }
        public string FiscalStorage { get; set; }
        public string ExtendedStatus { get; set; }
        public int? OfdResponseCode { get; set; }
        public int? FnResponseCode { get; set; }
        public int? OfdBufferedDocuments { get; set; }
        public int? OfdDocumentNumber { get; set; }
        public int? OfdFirstUnsentDocumentNumber { get; set; }
        public string OfdUrl { get; set; }
        public string OfdOrgName { get; set; }
        public string OfdSalesAddress { get; set; }
        public DateTime? OfdChequeDateTime { get; set; }
        public decimal? OfdChequeSum { get; set; }
        public string OfdTaxpayerIdNumber { get; set; }
        public string StatusBarInfo { get; set; }
        public int? SalesCount { get; set; }
        public decimal? SalesSumTotal { get; set; }
        public decimal? SalesSum { get; set; }
        public int? RefundsCount { get; set; }
        public decimal? RefundsSum { get; set; }
        public int? CancelCount { get; set; }
        public decimal? CancelSum { get; set; }
        public decimal? CashPaymentSum { get; set; }
        public decimal? NonCashPaymentsSum { get; set; }
    }

    public class DirectIoResult
    {
        public DirectIoResult(string data, string message) { Data = data; Message = message; }
        public string Data { get; }
        public string Message { get; }
    }

    public class QueryInfoResult { }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool NeedToCheckBillNumber { get; set; }
        public bool IsRegisterStatusSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
        public bool PrintDetailedChequeWithPrepay { get; set; }
        public bool IsCustomDuplicateCheckSupported { get; set; }
    }
}
