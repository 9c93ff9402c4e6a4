/*
 * Exercises the prepayment rules behind fiscal cheques: which order payments count as live
 * prepayments, how they are checked against a cheque task's prepayment sum, and how final sale and
 * refund plans combine recorded fiscal operations, auto-refunded ones and non-fiscal payments.
 * FromOrder turns an order into snapshots, Resolve checks those snapshots against the task, and
 * BuildFinalPlan consumes the resolution together with the operation records. Every rejected case
 * surfaces as InvalidOperationException. The last test uses a scratch database to check the query
 * for printed prepayments that have no operation record.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using LinqToDB;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class PrepaymentResolverTests
    {
        /// <summary>
        /// Prepayment ids shared by the snapshots and the operation records, so the plan can match
        /// records to live payments by id.
        /// </summary>
        private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

        /// <summary>
        /// The defaults make a payment live: Processed, a prepay, and fiscal through PrintCheque.
        /// Each test overrides only the property it varies.
        /// </summary>
        private static OrderPayment Paid(decimal sum, PaymentTypeKind kind, PaymentStatus status = PaymentStatus.Processed, bool isPrepay = true, bool fiscal = true) =>
            new OrderPayment { Sum = sum, Type = new PaymentType { Kind = kind, PrintCheque = fiscal }, Status = status, IsPrepay = isPrepay };

        /// <summary>
        /// Builds an operation record for a prepayment id; the card sum defaults to zero, so most
        /// records are cash-only.
        /// </summary>
        private static PrepaymentFiscalOperation Op(Guid id, decimal cash, decimal card = 0m) =>
            new PrepaymentFiscalOperation { PrepaymentId = id, CashSum = cash, CardSum = card };

        [Fact]
        public void ResolveCountsOnlyLiveFiscalPrepaymentsAndMatchesThemWithTheTask()
        {
            var cash = Paid(1000m, PaymentTypeKind.Cash);
            var card = Paid(500m, PaymentTypeKind.Card);
            var nonFiscal = Paid(200m, PaymentTypeKind.Cash, fiscal: false);
            // Only cash and card count as live. The others are non-fiscal, null, storned, deleted
            // or not a prepay, and only nonFiscal is reported separately.
            var order = new Order
            {
                Payments = new List<OrderPayment>
                {
                    cash, card, nonFiscal, null,
                    Paid(300m, PaymentTypeKind.Card, PaymentStatus.Storned), Paid(400m, PaymentTypeKind.Cash, PaymentStatus.Deleted),
                    Paid(700m, PaymentTypeKind.Cash, isPrepay: false),
                }
            };
            var snapshots = PrepaymentResolver.FromOrder(order);

            // The live sum is 1000 + 500 = 1500, so the task's 1500.01 is still accepted. A
            // difference of 0.01 passes, while 1700 below does not.
            var resolution = PrepaymentResolver.Resolve(new ChequeTask { PrepaymentSum = 1500.01m }, snapshots, true, null);

            Assert.True(resolution.OrderLoaded);
            Assert.Equal((1000m, 500m), (resolution.LiveCashSum, resolution.LiveCardSum));
            Assert.Equal(new[] { cash.Id, card.Id }, resolution.LiveIds);
            Assert.Equal(nonFiscal.Id, Assert.Single(resolution.NonFiscalPayments).Id);
            // The non-fiscal prepayment is never part of the task's prepayment sum.
            Assert.Throws<InvalidOperationException>(() => PrepaymentResolver.Resolve(new ChequeTask { PrepaymentSum = 1700m }, snapshots, true, null));
        }

        [Fact]
        public void UnreadOrderIsAcceptedOnlyWhenTheTaskHasNoPrepayment()
        {
            // With the order not loaded and no snapshots, a task without a prepayment resolves
            // with OrderLoaded false. A task with 100 cannot be checked, so it throws.
            Assert.False(PrepaymentResolver.Resolve(new ChequeTask(), null, false, null).OrderLoaded);
            Assert.Throws<InvalidOperationException>(() => PrepaymentResolver.Resolve(new ChequeTask { PrepaymentSum = 100m }, null, false, null));
        }

        [Fact]
        public void FinalPlanDeductsRecordedPrepaymentsPaysBackAutoRefundedOnesAndStopsOnUnrecordedOnes()
        {
            // Three live prepayments totalling 1800, plus a non-fiscal one of 200.
            var live = new PrepaymentResolution
            {
                LivePayments = new[] { OrderPrepaymentSnapshot.LiveCash(A, 1000m), OrderPrepaymentSnapshot.LiveCard(B, 500m), OrderPrepaymentSnapshot.LiveCash(C, 300m) },
                NonFiscalPayments = new[] { OrderPrepaymentSnapshot.NonFiscalCash(Guid.NewGuid(), 200m) },
            };
            // A's record says 999 although its live payment is 1000.
            var opA = Op(A, 999m);
            var opB = Op(B, 0m, 500m);
            var leftOver = Op(Guid.NewGuid(), 50m);

            // C is passed as auto-refunded rather than recorded, so its 300 becomes additional
            // cash instead of a fiscal prepayment. The offset is 1500 fiscal + 200 non-fiscal =
            // 1700.
            var plan = PrepaymentResolver.BuildFinalPlan(live, new[] { opA, opB, leftOver }, new[] { Op(C, 300m) }, null);

            // The order's sums are deducted (1000, not the recorded 999); a record with no live payment is ignored.
            Assert.Equal(1500m, plan.FiscalPrepaymentSum);
            Assert.Equal(new[] { opA, opB }, plan.FiscalPrepayments);
            Assert.Equal((300m, 0m), (plan.AdditionalCashSum, plan.AdditionalCardSum));
            Assert.Equal(200m, plan.NonFiscalPrepaymentSum);
            Assert.Equal(1700m, plan.OffsetSum);
            Assert.True(plan.HasPrepayments);

            // With only A recorded and nothing auto-refunded, B's 500 and C's 300 are unrecorded,
            // and the message carries their 800 total.
            var stopped = Assert.Throws<InvalidOperationException>(() => PrepaymentResolver.BuildFinalPlan(live, new[] { opA }, null, null));
            Assert.Contains("800", stopped.Message);
            // No resolution and no records give an empty plan rather than an error.
            Assert.False(PrepaymentResolver.BuildFinalPlan(null, null, null, null).HasPrepayments);
        }

        [Fact]
        public void FinalRefundPlanNeedsRecordsMatchingTheTaskPrepaymentOrTheSourceSale()
        {
            // Task prepayment 1000 of which 300 was auto-refunded: the records must hold the other 700.
            var plan = PrepaymentResolver.BuildFinalRefundPlan(1000m, new[] { Op(A, 700m) }, new[] { Op(B, 300m) }, 2000m, 1000m, null, null);
            // The 700 recorded becomes the fiscal part, and the 300 auto-refund becomes additional
            // cash, leaving nothing non-fiscal.
            Assert.Equal((700m, 300m, 0m), (plan.FiscalPrepaymentSum, plan.AdditionalCashSum, plan.NonFiscalPrepaymentSum));
            Assert.True(plan.HasPrepayments);

            // 600 recorded plus 300 auto-refunded is 100 short of 1000, so it throws without a
            // source sale. When the source sale matches, the plan still reports 1000 - 300 = 700
            // as fiscal.
            Assert.Throws<InvalidOperationException>(() =>
                PrepaymentResolver.BuildFinalRefundPlan(1000m, new[] { Op(A, 600m) }, new[] { Op(B, 300m) }, 2000m, 1000m, null, null));
            // The same shortfall passes when positions less the prepayment equal the source sale.
            Assert.Equal(700m, PrepaymentResolver.BuildFinalRefundPlan(1000m, new[] { Op(A, 600m) }, new[] { Op(B, 300m) }, 2000m, 1000m, 1300m, null).FiscalPrepaymentSum);

            // Without a task prepayment, positions not covered by payments count as a non-fiscal prepayment
            // only when the payments equal the source sale.
            var nonFiscal = PrepaymentResolver.BuildFinalRefundPlan(0m, null, null, 2000m, 1500m, 1500m, null);
            // Positions of 2000 against payments of 1500 leave 500, which counts as non-fiscal
            // because the payments equal the source sale of 1500.
            Assert.Equal(500m, nonFiscal.NonFiscalPrepaymentSum);
            Assert.True(nonFiscal.HasPrepayments);
            // A source sale of 1400 differs from the payments of 1500, so the uncovered 500 is not
            // counted.
            var mismatch = PrepaymentResolver.BuildFinalRefundPlan(0m, null, null, 2000m, 1500m, 1400m, null);
            Assert.Equal(0m, mismatch.NonFiscalPrepaymentSum);
            Assert.False(mismatch.HasPrepayments);
        }

        [Fact]
        public void OrphanFiscalCacheIsAPrintedPrepaymentWithoutAnOperationRecord()
        {
            // The scratch database is disposed at the end of the test.
            using var scratch = new ScratchDatabase();
            var db = scratch.Db;
            Guid order = Guid.NewGuid(), refundOnly = Guid.NewGuid();
            // A final fiscal cache for prepayment A with no operation record is an orphan. The
            // same cache on refundOnly is marked as a refund and is not counted.
            db.Insert(new FiscalResultCache { OrderId = order, PrepaymentId = A, IsFinal = true });
            db.Insert(new FiscalResultCache { OrderId = refundOnly, PrepaymentId = A, IsFinal = true, Refund = true });

            Assert.True(PrepaymentResolver.HasOrphanFiscalCache(db, order));
            Assert.False(PrepaymentResolver.HasOrphanFiscalCache(db, refundOnly));

            // Any operation record for the same order and prepayment clears the orphan, even one
            // marked as a refund.
            db.Insert(new PrepaymentFiscalOperation { OrderId = order, PrepaymentId = A, IsRefund = true });
            Assert.False(PrepaymentResolver.HasOrphanFiscalCache(db, order));
        }
    }
}
