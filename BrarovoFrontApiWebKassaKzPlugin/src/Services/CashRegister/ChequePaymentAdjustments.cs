/*
 * Mutable holder for additional cash and card sums, a prepayment offset sum and prepayment text on
 * a cheque.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class ChequePaymentAdjustments
    {
        public decimal AdditionalCashSum { get; set; }

        public decimal AdditionalCardSum { get; set; }

        public decimal PrepaymentOffsetSum { get; set; }

        public string PrepaymentText { get; set; }
    }
}
