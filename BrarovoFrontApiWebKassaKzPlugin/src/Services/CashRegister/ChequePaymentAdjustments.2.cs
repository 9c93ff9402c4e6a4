/*
 * Holds two extra payment amounts for a cheque, one paid in cash and one paid by card.
 */
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Payments.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin.Utils;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class ChequePaymentAdjustments
    {
        public decimal AdditionalCashSum { get; set; }

        public decimal AdditionalCardSum { get; set; }
    }
}
