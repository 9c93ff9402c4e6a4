/*
 * Snapshot of one order prepayment: its id, sum, cash or card kind, payment status and whether it
 * is fiscal. The static factories cover the common cases and all of them go through Create. Create
 * always sets IsPrepay to true and leaves IsFiscal at its default of true.
 */
using System;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class OrderPrepaymentSnapshot
    {
        public Guid Id { get; set; }

        public decimal Sum { get; set; }

        public bool IsCash { get; set; }

        public bool IsPrepay { get; set; }

        public PaymentStatus Status { get; set; }

        /// <summary>
        /// Stays true unless changed afterwards; NonFiscalCash is the only factory that clears it.
        /// </summary>
        public bool IsFiscal { get; set; } = true;

        public static OrderPrepaymentSnapshot LiveCard(Guid id, decimal sum) => Create(id, sum, false, PaymentStatus.Processed);

        public static OrderPrepaymentSnapshot NewCard(Guid id, decimal sum) => Create(id, sum, false, PaymentStatus.New);

        public static OrderPrepaymentSnapshot LiveCash(Guid id, decimal sum) => Create(id, sum, true, PaymentStatus.Processed);

        public static OrderPrepaymentSnapshot NonFiscalCash(Guid id, decimal sum)
        {
            var item = Create(id, sum, true, PaymentStatus.Processed);
            // Set after Create because Create takes no fiscal flag.
            item.IsFiscal = false;
            return item;
        }

        public static OrderPrepaymentSnapshot StornedCard(Guid id, decimal sum) => Create(id, sum, false, PaymentStatus.Storned);

        public static OrderPrepaymentSnapshot CancelledCard(Guid id, decimal sum) => Create(id, sum, false, PaymentStatus.Cancelled);

        /// <summary>
        /// Card factories pass isCash false and differ only in status: Processed, New, Storned or
        /// Cancelled.
        /// </summary>
        private static OrderPrepaymentSnapshot Create(Guid id, decimal sum, bool isCash, PaymentStatus status) =>
            new OrderPrepaymentSnapshot { Id = id, Sum = sum, IsCash = isCash, IsPrepay = true, Status = status };
    }
}
