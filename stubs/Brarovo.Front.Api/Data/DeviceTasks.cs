// Stands in for the host program's plug-in API (Brarovo.Front.Api): the tasks a host gives a cash register.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    /// <summary>A cheque to fiscalize: sale or refund, final or prepayment (a prepayment carries PrepaymentIds).</summary>
    public class ChequeTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? OrderId { get; set; }
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public int OrderNumber { get; set; }
        public int? BillNumber { get; set; }
        public int TableNumber { get; set; }
        public string CashierName { get; set; }
        public string WaiterName { get; set; }
        public IUser Waiter { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public decimal? ResultSum { get; set; }
        public decimal PrepaymentSum { get; set; }
        public decimal RoundSum { get; set; }
        public string OfdEmail { get; set; }
        public string OfdPhoneNumber { get; set; }
        public Document TextBeforeCheque { get; set; }
        public Document TextAfterCheque { get; set; }
    }

    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Price { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public bool IsTaxable { get; set; }
        public decimal? Vat { get; set; }
        public string TaxId { get; set; }
        public string CommodityMark { get; set; }
        public List<FiscalTag> FiscalTags { get; set; }
        public ChequeTransferType TransferType { get; set; }
    }

    public enum ChequeTransferType { Add }

    public class FiscalTag
    {
        public int Code { get; set; }
        public string Value { get; set; }
    }

    public class ChequePayment
    {
        public decimal Sum { get; set; }
    }

    public class OpenSessionTask
    {
        public string CashierName { get; set; }
    }

    public class PayInTask
    {
        public Guid? Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public Guid? Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
    }

    public class ZReportTask { }
    public class XReportTask { }
    public class PrintTextTask { }
    public class DirectIoTask { }
    public class BillTask { }
    public class CustomerDisplayTextTask { }
    public class GetCashRegisterStatusTask { }
}
