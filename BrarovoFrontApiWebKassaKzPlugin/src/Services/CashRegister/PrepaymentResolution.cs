/*
 * Mutable result of resolving an order's prepayments. It holds the live ids and snapshots, their
 * card and cash sums, the non-fiscal payments and an order-loaded flag. The lists start as empty
 * arrays rather than null.
 */
using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class PrepaymentResolution
    {
        public System.Collections.Generic.IReadOnlyList<Guid> LiveIds { get; set; } =
            Array.Empty<Guid>();

        public System.Collections.Generic.IReadOnlyList<OrderPrepaymentSnapshot> LivePayments { get; set; } =
            Array.Empty<OrderPrepaymentSnapshot>();

        public decimal LiveCardSum { get; set; }

        public decimal LiveCashSum { get; set; }

        /// <summary>
        /// Recomputed on each read: cash 30 plus card 70 gives 100.
        /// </summary>
        public decimal LiveTotal => LiveCashSum + LiveCardSum;

        public System.Collections.Generic.IReadOnlyList<OrderPrepaymentSnapshot> NonFiscalPayments { get; set; } =
            Array.Empty<OrderPrepaymentSnapshot>();

        public bool OrderLoaded { get; set; }
    }
}
