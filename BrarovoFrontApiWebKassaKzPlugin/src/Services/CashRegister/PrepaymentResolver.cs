/*
 * Decides how an order's prepayments are deducted when a closing cheque or a refund cheque is
 * built. FromOrder copies the order's payments into snapshots. Resolve keeps the live ones and
 * checks their fiscal total against the prepayment sum the cheque task carries. BuildFinalPlan
 * then matches each live fiscal prepayment to a stored fiscal operation and returns a
 * FinalPrepaymentPlan, while BuildFinalRefundPlan reaches the same plan type from the task sum and
 * the stored operations alone. HasOrphanFiscalCache separately compares the fiscal result cache
 * with the operation records, and sum disagreements beyond a cent throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PaymentStatus = Brarovo.Front.Api.Data.Orders.PaymentStatus;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal static class PrepaymentResolver
    {
        /// <summary>
        /// Every sum comparison here uses a strict greater-than against this value, so a difference
        /// of exactly 0.01 still matches: 100.00 against 100.01 passes, while 100.00 against 100.02
        /// does not.
        /// </summary>
        private static readonly decimal SumTolerance = 0.01m;

        /// <summary>
        /// Only prepay payments count, so a null snapshot or a regular payment is never live. Among
        /// prepayments only the Storned and Deleted statuses are excluded, and every other status
        /// is treated as live.
        /// </summary>
        public static bool IsLive(OrderPrepaymentSnapshot payment)
        {
            if (payment == null || !payment.IsPrepay)
                return false;
            // Сторнированная и удалённая предоплата не вычитается.
            return payment.Status != PaymentStatus.Storned
                && payment.Status != PaymentStatus.Deleted;
        }

        // Срез предоплат заказа: ссылки на объекты front-api не сохраняются.
        public static IReadOnlyList<OrderPrepaymentSnapshot> FromOrder(IOrder order)
        {
            // A missing order or payment list yields an empty list rather than null, and null
            // entries in the list are skipped.
            if (order?.Payments == null)
                return Array.Empty<OrderPrepaymentSnapshot>();
            // IsCash is true only for a non-null type of kind Cash, so a payment with no type
            // counts as card. IsFiscal follows the type's PrintCheque flag and defaults to true
            // when the type is null.
            return order.Payments
                .Where(p => p != null)
                .Select(p => new OrderPrepaymentSnapshot
                {
                    Id = p.Id,
                    Sum = p.Sum,
                    IsCash = p.Type != null && p.Type.Kind == PaymentTypeKind.Cash,
                    IsPrepay = p.IsPrepay,
                    Status = p.Status,
                    IsFiscal = p.Type?.PrintCheque ?? true
                })
                .ToList();
        }

        /// <summary>
        /// Returns the order's live fiscal prepayments after checking that their cash plus card
        /// total equals the task's prepayment sum. Live non-fiscal prepayments are returned
        /// separately and kept out of that check: a task of 500 with fiscal cash 300, card 200 and
        /// a non-fiscal 100 passes.
        /// </summary>
        public static PrepaymentResolution Resolve(
            ChequeTask chequeTask,
            IReadOnlyList<OrderPrepaymentSnapshot> orderPayments,
            bool orderLoaded,
            IPluginLogger logger)
        {
            decimal taskSum = ChequeMapper.GetPrepaymentSum(chequeTask);
            // Without the order nothing can be matched, so a positive task prepayment throws. A
            // zero sum returns a resolution with OrderLoaded false and every other field at its
            // default.
            if (!orderLoaded)
            {
                if (taskSum > 0)
                    throw new InvalidOperationException(
                        "Не удалось прочитать заказ, а в чеке есть предоплата. " +
                        "Закрытие невозможно.");
                logger?.Debug("PrepaymentResolver.Resolve :: заказ не прочитан, предоплаты в чеке нет");
                return new PrepaymentResolution { OrderLoaded = false };
            }

            // A null payment list is treated as empty, which leaves any positive task sum
            // unmatched below.
            List<OrderPrepaymentSnapshot> live = (orderPayments ?? Array.Empty<OrderPrepaymentSnapshot>())
                .Where(PrepaymentResolver.IsLive)
                .ToList();
            List<OrderPrepaymentSnapshot> fiscalLive = live.Where(x => x.IsFiscal).ToList();
            List<OrderPrepaymentSnapshot> nonFiscalLive = live.Where(x => !x.IsFiscal).ToList();
            decimal cashSum = fiscalLive.Where(x => x.IsCash).Sum(x => x.Sum);
            decimal cardSum = fiscalLive.Where(x => !x.IsCash).Sum(x => x.Sum);
            decimal liveSum = cashSum + cardSum;
            // A mismatch is logged with every live payment and then thrown; for example, a task of
            // 500 against live fiscal payments of 480 throws.
            if (Math.Abs(liveSum - taskSum) > SumTolerance)
            {
                logger?.Warn(
                    $"PrepaymentResolver.Resolve :: сумма предоплат не совпадает | TaskSum={taskSum} " +
                    $"Live={liveSum} " +
                    $"NonFiscal={nonFiscalLive.Sum(x => x.Sum)} Payments={string.Join(",", live.Select(x => $"{x.Id}:{x.Sum}:{x.Status}:Fiscal={x.IsFiscal}"))}");
                throw new InvalidOperationException(
                    $"Сумма предоплаты в чеке ({taskSum}) не совпадает с живыми " +
                    $"предоплатами заказа ({liveSum}).");
            }
            logger?.Debug(
                $"PrepaymentResolver.Resolve :: живые предоплаты | Count={fiscalLive.Count} Cash={cashSum} " +
                $"Card={cardSum} TaskSum={taskSum} " +
                $"NonFiscalCount={nonFiscalLive.Count} NonFiscalSum={nonFiscalLive.Sum(x => x.Sum)}");
            // LiveIds drops Guid.Empty ids while LivePayments keeps those payments, so the two
            // lists can differ in length.
            return new PrepaymentResolution
            {
                LiveCashSum = cashSum,
                LiveCardSum = cardSum,
                LiveIds = fiscalLive.Select(x => x.Id).Where(id => id != Guid.Empty).ToList(),
                LivePayments = fiscalLive,
                NonFiscalPayments = nonFiscalLive,
                OrderLoaded = true
            };
        }

        // Есть ли фискализированный чек предоплаты заказа, для которого нет записи учёта.
        public static bool HasOrphanFiscalCache(
            Sql.DbContext dbContext,
            Guid orderId)
        {
            // A null context or an empty order id reports no orphan.
            if (dbContext == null || orderId == Guid.Empty)
                return false;
            // Collects the distinct prepayment ids that have a final, non-refund cache entry for
            // this order.
            Guid[] fiscalized = dbContext.FiscalResultCacheTable
                .Where(x => x.OrderId == orderId
                            && x.PrepaymentId != null
                            && x.PrepaymentId != Guid.Empty
                            && x.IsFinal
                            && !x.Refund)
                .Select(x => x.PrepaymentId.Value)
                .Distinct()
                .ToArray();
            if (fiscalized.Length == 0)
                return false;
            // Any operation record with the prepayment id counts as known, whatever its other
            // fields hold. The result is true once one fiscalized id is missing, e.g. cache ids A
            // and B with a record only for A.
            HashSet<Guid> known = new HashSet<Guid>(dbContext.PrepaymentFiscalOperationTable
                .Where(x => x.OrderId == orderId
                            && x.PrepaymentId != null
                            && x.PrepaymentId != Guid.Empty)
                .Select(x => x.PrepaymentId.Value));
            return fiscalized.Any(id => !known.Contains(id));
        }

        /// <summary>
        /// Builds the closing-cheque plan. Each live fiscal prepayment either deducts through its
        /// stored fiscal operation, moves into the cheque's cash or card payments if the old scheme
        /// already refunded it, or stops the closing. Null inputs are treated as empty.
        /// </summary>
        public static FinalPrepaymentPlan BuildFinalPlan(
            PrepaymentResolution live,
            IReadOnlyList<PrepaymentFiscalOperation> unrefunded,
            IReadOnlyList<PrepaymentFiscalOperation> alreadyAutoRefunded,
            IPluginLogger logger)
        {
            live = live ?? new PrepaymentResolution();
            unrefunded = unrefunded ?? Array.Empty<PrepaymentFiscalOperation>();
            alreadyAutoRefunded = alreadyAutoRefunded ?? Array.Empty<PrepaymentFiscalOperation>();
            IReadOnlyList<OrderPrepaymentSnapshot> livePayments =
                live.LivePayments ?? Array.Empty<OrderPrepaymentSnapshot>();
            logger?.Trace(
                $"PrepaymentResolver.BuildFinalPlan :: LiveCash={live.LiveCashSum} LiveCard={live.LiveCardSum} " +
                $"Unrefunded={unrefunded.Count} AutoRefunded={alreadyAutoRefunded.Count} LiveIds={live.LiveIds?.Count ?? 0}");

            var fiscal = new List<PrepaymentFiscalOperation>();
            decimal fiscalPrepaymentSum = 0;
            decimal additionalCashSum = 0;
            decimal additionalCardSum = 0;
            var unmatched = new List<OrderPrepaymentSnapshot>();
            foreach (OrderPrepaymentSnapshot payment in livePayments)
            {
                // Takes the first unrefunded operation with this prepayment id that is not yet in
                // the plan. Two live payments sharing an id therefore consume two separate
                // operations instead of one operation twice.
                PrepaymentFiscalOperation op = unrefunded.FirstOrDefault(
                    x => x.PrepaymentId == payment.Id && !fiscal.Contains(x));
                // A payment whose id is Guid.Empty takes neither this branch nor the auto-refunded
                // one, so it always lands in unmatched and makes the method throw.
                if (op != null && payment.Id != Guid.Empty)
                {
                    decimal opSum = op.CashSum + op.CardSum;
                    // A difference between the operation's sum and the order's sum is only logged.
                    // The amount deducted is the order's payment.Sum, not the operation's.
                    if (Math.Abs(opSum - payment.Sum) > SumTolerance)
                        logger?.Warn(
                            $"PrepaymentResolver.BuildFinalPlan :: сумма фискальной предоплаты отличается от заказа | PrepaymentId={payment.Id} " +
                            $"Fiscalized={opSum} Order={payment.Sum}");
                    logger?.Debug(
                        $"PrepaymentResolver.BuildFinalPlan :: предоплата вычитается из чека закрытия | PrepaymentId={payment.Id} Sum={payment.Sum} " +
                        $"ExternalCheckNumber={op.ExternalCheckNumber} Legacy={!ChequeMapper.IsPrepaymentExternalCheckNumber(op.ExternalCheckNumber)} " +
                        $"ContainsOrderItems={op.ContainsOrderItems} State={op.ProcessState}");
                    fiscal.Add(op);
                    fiscalPrepaymentSum += payment.Sum;
                    continue;
                }
                // Предоплата уже возвращена старой схемой и идёт в оплаты.
                if (payment.Id != Guid.Empty && alreadyAutoRefunded.Any(x => x.PrepaymentId == payment.Id))
                {
                    // The amount goes to the cash or card side according to the snapshot's IsCash,
                    // not the refunded operation's own split.
                    logger?.Debug(
                        $"PrepaymentResolver.BuildFinalPlan :: предоплата уже возвращена старой схемой, идёт в оплаты | PrepaymentId={payment.Id} Sum={payment.Sum} IsCash={payment.IsCash}");
                    if (payment.IsCash)
                        additionalCashSum += payment.Sum;
                    else
                        additionalCardSum += payment.Sum;
                    continue;
                }
                unmatched.Add(payment);
            }
            // A single unmatched payment aborts the whole plan, and the error reports the total of
            // all unmatched sums.
            if (unmatched.Count > 0)
            {
                logger?.Warn(
                    "PrepaymentResolver.BuildFinalPlan :: нет записи о фискализации предоплаты | PrepaymentIds=" +
                    $"{string.Join(",", unmatched.Select(x => x.Id))}");
                throw new InvalidOperationException(
                    "В учёте плагина WebKassa не найден чек предоплаты на сумму " +
                    $"{unmatched.Sum(x => x.Sum)}. Закрытие заказа остановлено, чтобы не пробить предоплату повторно. " +
                    "Обратитесь в техподдержку.");
            }

            // Non-fiscal prepayments need no operation record; they are only logged here and
            // summed into NonFiscalPrepaymentSum.
            IReadOnlyList<OrderPrepaymentSnapshot> nonFiscal =
                live.NonFiscalPayments ?? Array.Empty<OrderPrepaymentSnapshot>();
            foreach (OrderPrepaymentSnapshot payment in nonFiscal)
                logger?.Debug($"PrepaymentResolver.BuildFinalPlan :: нефискальная предоплата вычитается из чека закрытия | PrepaymentId={payment.Id} Sum={payment.Sum} IsCash={payment.IsCash}");
            // Unrefunded operations that no live payment consumed only produce warnings and stay
            // out of FiscalPrepayments.
            foreach (PrepaymentFiscalOperation op in unrefunded.Where(x => !fiscal.Contains(x)))
                logger?.Warn(
                    $"PrepaymentResolver.BuildFinalPlan :: фискальный чек предоплаты не возвращён, но предоплаты нет в заказе | PrepaymentId={op.PrepaymentId} ExternalCheckNumber={op.ExternalCheckNumber}");

            // HasPrepayments also counts payments that took the auto-refunded branch, since they
            // are part of livePayments.
            return new FinalPrepaymentPlan
            {
                FiscalPrepaymentSum = fiscalPrepaymentSum,
                NonFiscalPrepaymentSum = nonFiscal.Sum(x => x.Sum),
                FiscalPrepayments = fiscal,
                AdditionalCashSum = additionalCashSum,
                AdditionalCardSum = additionalCardSum,
                HasPrepayments = livePayments.Count > 0 || nonFiscal.Count > 0
            };
        }

        /// <summary>
        /// Builds the refund-cheque plan without the order. Every unrefunded operation is taken,
        /// auto-refunded operations become extra cash and card, and the remainder of the task's
        /// prepayment sum is the fiscal part. When taskPrepaymentSum is zero or negative, both
        /// operation lists are ignored and only the non-fiscal remainder is computed.
        /// </summary>
        public static FinalPrepaymentPlan BuildFinalRefundPlan(
            decimal taskPrepaymentSum,
            IReadOnlyList<PrepaymentFiscalOperation> unrefunded,
            IReadOnlyList<PrepaymentFiscalOperation> alreadyAutoRefunded,
            decimal positionsTotal,
            decimal paymentsTotal,
            decimal? sourceSaleTotal,
            IPluginLogger logger)
        {
            decimal fiscalPrepaymentSum = 0;
            decimal additionalCashSum = 0;
            decimal additionalCardSum = 0;
            PrepaymentFiscalOperation[] fiscal = Array.Empty<PrepaymentFiscalOperation>();
            if (taskPrepaymentSum > 0)
            {
                fiscal = (unrefunded ?? Array.Empty<PrepaymentFiscalOperation>()).ToArray();
                alreadyAutoRefunded = alreadyAutoRefunded ?? Array.Empty<PrepaymentFiscalOperation>();
                additionalCashSum = alreadyAutoRefunded.Sum(x => x.CashSum);
                additionalCardSum = alreadyAutoRefunded.Sum(x => x.CardSum);
                // For example, a task of 1000 with auto-refunded cash of 200 gives a fiscal part
                // of 800, which is then checked against the stored operations' cash plus card.
                fiscalPrepaymentSum = taskPrepaymentSum - additionalCashSum - additionalCardSum;
                decimal accountedFiscalSum = fiscal.Sum(x => x.CashSum + x.CardSum);
                logger?.Debug(
                    $"PrepaymentResolver.BuildFinalRefundPlan :: TaskPrepaymentSum={taskPrepaymentSum} Fiscal={fiscalPrepaymentSum} " +
                    $"AccountedFiscal={accountedFiscalSum} AutoRefundedCash={additionalCashSum} AutoRefundedCard={additionalCardSum} " +
                    $"Unrefunded={fiscal.Length} AutoRefunded={alreadyAutoRefunded.Count}");
                // A mismatch is tolerated only when the fiscal part is not negative, there are
                // operations or the fiscal part is zero, a source sale total is known, and
                // positions minus the fiscal part equals it. Fiscal 800, accounted 700, positions
                // 3000 and source 2200 pass because 3000 - 800 = 2200.
                if (Math.Abs(accountedFiscalSum - fiscalPrepaymentSum) > SumTolerance)
                {
                    // Расхождение с учётом допускается, только если позиции за вычетом
                    // предоплаты совпадают с суммой чека-основания.
                    bool canDeductBySourceSale =
                        fiscalPrepaymentSum >= 0m &&
                        (fiscal.Length != 0 || fiscalPrepaymentSum == 0m) &&
                        sourceSaleTotal.HasValue &&
                        Math.Abs(positionsTotal - fiscalPrepaymentSum - sourceSaleTotal.Value) <= SumTolerance;
                    if (!canDeductBySourceSale)
                    {
                        logger?.Warn(
                            "PrepaymentResolver.BuildFinalRefundPlan :: предоплаты в учёте плагина не совпадают с задачей | " +
                            $"TaskPrepaymentSum={taskPrepaymentSum} Fiscal={fiscalPrepaymentSum} AccountedFiscal={accountedFiscalSum} SourceSaleTotal={sourceSaleTotal}");
                        // The message shows the accounted total including auto-refunded sums, e.g.
                        // 700 + 200 = 900 against a task of 1000.
                        throw new InvalidOperationException(
                            $"Сумма предоплат в чеке возврата ({taskPrepaymentSum}) не совпадает с учётом плагина WebKassa " +
                            $"({accountedFiscalSum + additionalCashSum + additionalCardSum}). Возврат остановлен. Обратитесь в техподдержку.");
                    }
                    logger?.Warn(
                        "PrepaymentResolver.BuildFinalRefundPlan :: сумма фискальных предоплат в учёте отличается от задачи, вычет по основанию | " +
                        $"Fiscal={fiscalPrepaymentSum} AccountedFiscal={accountedFiscalSum} SourceSaleTotal={sourceSaleTotal}");
                }
            }

            // Непокрытый оплатами остаток позиций считается нефискальной предоплатой,
            // только если оплаты совпадают с суммой чека-основания.
            decimal paymentsAndAutoRefundedSum = paymentsTotal + additionalCashSum + additionalCardSum;
            // For example, positions 3000, fiscal 800, payments 1900 and auto-refunded 200 give an
            // uncovered amount of 100.
            decimal uncovered = positionsTotal - fiscalPrepaymentSum - paymentsAndAutoRefundedSum;
            decimal nonFiscalPrepaymentSum = 0;
            // This threshold equals SumTolerance, so an uncovered remainder of 0.01 or less is
            // ignored.
            if (uncovered > 0.01m)
            {
                // The 100 becomes non-fiscal only when payments plus auto-refunded sums, 2100
                // here, match the source sale total. Otherwise it is only warned about and the
                // plan keeps zero, without throwing.
                if (sourceSaleTotal.HasValue && Math.Abs(paymentsAndAutoRefundedSum - sourceSaleTotal.Value) <= SumTolerance)
                {
                    nonFiscalPrepaymentSum = uncovered;
                    logger?.Info(
                        $"PrepaymentResolver.BuildFinalRefundPlan :: нефискальная предоплата вычитается из возврата | NonFiscal={nonFiscalPrepaymentSum} SourceSaleTotal={sourceSaleTotal}");
                }
                else
                {
                    logger?.Warn(
                        "PrepaymentResolver.BuildFinalRefundPlan :: позиции не покрыты оплатами и не совпадают с основанием | " +
                        $"Uncovered={uncovered} Positions={positionsTotal} Payments={paymentsAndAutoRefundedSum} SourceSaleTotal={sourceSaleTotal}");
                }
            }

            // FiscalPrepayments here lists every unrefunded operation, not only those whose sums
            // make up the fiscal part.
            return new FinalPrepaymentPlan
            {
                FiscalPrepaymentSum = fiscalPrepaymentSum,
                NonFiscalPrepaymentSum = nonFiscalPrepaymentSum,
                FiscalPrepayments = fiscal,
                AdditionalCashSum = additionalCashSum,
                AdditionalCardSum = additionalCardSum,
                HasPrepayments = taskPrepaymentSum > 0 || nonFiscalPrepaymentSum > 0
            };
        }
    }
}
