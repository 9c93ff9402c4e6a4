/*
 * Mutable plan for settling prepayments on a final cheque. It holds the fiscal prepayment
 * operations with their sum, a separate non-fiscal prepayment sum, extra cash and card sums, and a
 * prepayment flag that is set on its own.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class FinalPrepaymentPlan
    {
        public IReadOnlyList<PrepaymentFiscalOperation> FiscalPrepayments { get; set; } =
            Array.Empty<PrepaymentFiscalOperation>();

        public decimal FiscalPrepaymentSum { get; set; }

        public decimal NonFiscalPrepaymentSum { get; set; }

        /// <summary>
        /// Recomputed on each read rather than stored: a fiscal 100 plus a non-fiscal 20 gives an
        /// offset of 120.
        /// </summary>
        public decimal OffsetSum => FiscalPrepaymentSum + NonFiscalPrepaymentSum;

        public decimal AdditionalCashSum { get; set; }

        public decimal AdditionalCardSum { get; set; }

        public bool HasPrepayments { get; set; }
    }
}
