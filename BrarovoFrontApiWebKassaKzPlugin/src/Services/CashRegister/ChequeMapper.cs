/*
 * Turns a Front API cheque task into a WebKassa check request, and holds the helpers used around
 * that conversion. BuildRequest is the main path: it builds the external check number, maps sales
 * into positions through MapPosition and EnsureNonNegativePositionTotals, and maps payments with
 * rounding and adjustments. It turns any prepayment offset into a whole-check discount and, for
 * returns, loads the source sale from the local database to fill the return basis. Several task
 * values are read by reflection on property name, so a missing or unreadable property falls back
 * to null or zero instead of failing. Positions are mutable objects passed between steps:
 * discounts are clipped and moved, and taxes are recomputed last, once the list is final.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Преобразование данных Front API в запрос WebKassa.
    /// </summary>
    internal static class ChequeMapper
    {
        /// <summary>
        /// Unit code given to every position by MapPosition; no per-sale unit is read.
        /// </summary>
        internal const int DefaultUnitCode = 796;
        /// <summary>
        /// Tax type sent for every position that carries a tax percent, including zero-percent
        /// positions from TaxId "2" or from a taxable sale with a zero Vat.
        /// </summary>
        internal const long TaxTypeVat = 100;
        /// <summary>
        /// Tax type for positions with no tax percent and for the prepayment ticket modifier.
        /// </summary>
        private const long TaxTypeNoVat = 0;

        /// <summary>
        /// Upper bound checked in BuildRequest after any suffix is appended. The number builders
        /// below use the order number, a dash and a 32-digit N-format Guid, so order 15 already
        /// takes 35 characters; adding "-PREPAY" makes 42, which still fits.
        /// </summary>
        internal const int MaxExternalCheckNumberLength = 50;
        /// <summary>
        /// The builders below end external numbers with these suffixes.
        /// IsPrepaymentExternalCheckNumber and IsFinalExternalCheckNumber match them at the end,
        /// ignoring case, to tell the two kinds of number apart.
        /// </summary>
        internal const string PrepaymentExternalCheckNumberSuffix = "-PREPAY";
        internal const string FinalExternalCheckNumberSuffix = "-FINAL";
        /// <summary>
        /// Default ticket modifier text, used when the caller passes no prepayment text or only
        /// whitespace.
        /// </summary>
        internal const string PrepaymentTicketModifierText = "Предоплата";

        /// <summary>
        /// Builds the full check request. Optional arguments let a caller override the external
        /// number, operation type and return basis, add payment adjustments and a prepayment
        /// offset, and append a suffix. Throws InvalidOperationException when the number is too
        /// long, when no positions or no payments can be formed, or when a return has no usable
        /// basis.
        /// </summary>
        public static CheckRequest BuildRequest(
            ChequeTask chequeTask,
            IPluginLogger logger,
            DbContext dbContext,
            ChequePaymentAdjustments paymentAdjustments = null,
            string externalCheckNumberSuffix = null,
            CheckRequestReturnBasisDetails returnBasisDetailsOverride = null,
            EnumCheckOperationType? operationTypeOverride = null,
            FiscalOperationFlowType? flowType = null,
            bool suppressPrint = false,
            Guid? saleOrderId = null,
            string externalCheckNumberOverride = null)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            // An override replaces the generated number, but it still receives the suffix below,
            // so the length check applies to both.
            var externalCheckNumber = string.IsNullOrWhiteSpace(externalCheckNumberOverride)
                ? BuildExternalCheckNumber(chequeTask)
                : externalCheckNumberOverride;

            if (!string.IsNullOrWhiteSpace(externalCheckNumberSuffix))
            {
                externalCheckNumber += externalCheckNumberSuffix;
            }

            // Checked before any mapping, so an over-long number fails before positions, payments
            // or the database are touched.
            if (externalCheckNumber.Length > MaxExternalCheckNumberLength)
            {
                throw new InvalidOperationException(
                    $"Номер чека для WebKassa длиннее {MaxExternalCheckNumberLength} символов: {externalCheckNumber}");
            }

            // Payments are built before positions, and both lists feed the prepayment and zero-sum
            // branches below. BuildPositions throws ArgumentNullException on a null Sales list.
            var payments = BuildPayments(chequeTask, logger, paymentAdjustments);
            var positions = BuildPositions(chequeTask.Sales, logger);

            // An empty Sales list reaches here with no positions and is rejected.
            if (positions == null || positions.Count == 0)
            {
                throw new InvalidOperationException(
                    $"ChequeMapper.BuildRequest :: список позиций пуст | ChequeTaskId={chequeTask.Id}");
            }

            // A prepayment already paid earlier is not charged again. It becomes a whole-check
            // discount, so positions keep full prices and the payments only have to cover the
            // remainder. For example, positions of 5000 and an offset of 2000 leave 3000 to pay.
            var prepaymentOffset = paymentAdjustments?.PrepaymentOffsetSum ?? decimal.Zero;
            List<CheckRequestTicketModifier> ticketModifiers = null;
            if (prepaymentOffset > decimal.Zero)
            {
                var prepaidModifier =
                    BuildPrepaymentTicketModifier(positions, prepaymentOffset, logger, paymentAdjustments?.PrepaymentText);
                ticketModifiers = new List<CheckRequestTicketModifier> { prepaidModifier };

                // When the prepayment covers the whole order, the remainder is zero and no payment
                // was built. The request still needs a payment, so a zero cash payment is added.
                // If the totals differ and payments stay empty, the check further down throws.
                if (payments.Count == 0)
                {
                    var positionsTotal = positions.Sum(CalculatePositionRawTotal);
                    if (positionsTotal == prepaidModifier.Sum)
                    {
                        payments.Add(new CheckRequestPayment
                        {
                            Sum = decimal.Zero,
                            PaymentType = ((int)EnumPaymentType.Cash).ToString()
                        });

                        if (logger != null)
                        {
                            logger.Warn($"ChequeMapper.BuildRequest :: остаток после предоплат 0, чек на 0 ₸ | ChequeTaskId={chequeTask.Id}");
                        }
                    }
                }
            }

            // Чек на 0 ₸ с нулевой фискальной оплатой: пустой список оплат недопустим.
            if (payments.Count == 0 && prepaymentOffset == decimal.Zero)
            {
                var positionsTotal = positions.Sum(CalculatePositionRawTotal);
                // Only a zero positions total with at least one cash or card entry in the task
                // qualifies. Cash is chosen when the task lists any cash entry, otherwise card. A
                // zero total without such entries falls through to the empty-payments error.
                if (positionsTotal == decimal.Zero && HasFiscalPaymentEntries(chequeTask))
                {
                    var paymentType = chequeTask.CashPayments?.Count > 0
                        ? EnumPaymentType.Cash
                        : EnumPaymentType.Card;

                    payments.Add(new CheckRequestPayment
                    {
                        Sum = decimal.Zero,
                        PaymentType = ((int)paymentType).ToString()
                    });

                    if (logger != null)
                    {
                        logger.Warn(
                            $"ChequeMapper.BuildRequest :: нулевая фискальная оплата, чек на 0 ₸ | ChequeTaskId={chequeTask.Id} PaymentType={paymentType}");
                    }
                }
            }

            if (payments == null || payments.Count == 0)
            {
                throw new InvalidOperationException(
                    $"ChequeMapper.BuildRequest :: список оплат пуст | ChequeTaskId={chequeTask.Id}");
            }

            // A refund and a cancellation both map to SaleReturn unless the caller forces a type.
            // A forced SaleReturn also triggers the return basis lookup below.
            var operationType = operationTypeOverride
                ?? (chequeTask.IsCancellation || chequeTask.IsRefund
                    ? EnumCheckOperationType.SaleReturn
                    : EnumCheckOperationType.Sale);

            // The return basis is loaded only for returns, and only when the caller did not pass
            // one. Callers that already hold the source receipt therefore skip the database lookup
            // and the errors it can raise.
            var returnBasisDetails = returnBasisDetailsOverride ?? (operationType == EnumCheckOperationType.SaleReturn
                ? BuildReturnBasisDetails(chequeTask, logger, dbContext, saleOrderId, flowType)
                : null);

            var orderId = GetOrderId(chequeTask);
            var prepaymentId = GetPrepaymentId(chequeTask);
            var chequeId = GetChequeId(chequeTask);
            // Refund follows the task flags alone and does not look at operationTypeOverride.
            var isRefund = chequeTask.IsCancellation || chequeTask.IsRefund;

            // Taxes are recomputed here with NoRound, after clipping and discount transfers, and
            // replace the values MapPosition computed with RoundByPosition. For example, a 16
            // percent position totalling 100.50 got 13.93 at mapping (taken from 101) and gets
            // 13.86 now (taken from 100.50).
            var roundType = EnumRoundType.NoRound;
            RecalculatePositionTaxes(positions, roundType);

            var request = new CheckRequest
            {
                OperationType = operationType,
                RoundType = roundType,
                ExternalCheckNumber = externalCheckNumber,
                Positions = positions,
                TicketModifiers = ticketModifiers,
                Payments = payments,
                CustomerEmail = chequeTask.OfdEmail,
                CustomerPhone = chequeTask.OfdPhoneNumber,
                ReturnBasisDetails = returnBasisDetails,
                OrderId = orderId,
                ChequeId = chequeId,
                Refund = isRefund,
                PrepaymentId = prepaymentId,
                FlowType = flowType,
                SuppressPrint = suppressPrint
            };

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildRequest :: запрос сформирован | " +
                    $"ChequeTaskId={chequeTask.Id} ExternalCheckNumber={externalCheckNumber} " +
                    $"Positions={positions.Count} Payments={payments.Count}");
            }

            return request;
        }

        /// <summary>
        /// Классифицирует задачу чека: предоплата, возврат предоплаты или готовый чек.
        /// </summary>
        public static ChequeTaskScenario Classify(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            // Refund and cancellation are treated alike, and any non-null entry in PrepaymentIds
            // marks the task as prepayment-related. The four outcomes form a grid: refund with ids
            // gives PrepaymentRefund, refund alone FinalRefund, ids alone PrepaymentPayment, and
            // neither FinalPayment.
            var isRefund = chequeTask.IsRefund || chequeTask.IsCancellation;
            var hasPrepaymentIds = HasPrepaymentIds(chequeTask);

            if (isRefund && hasPrepaymentIds)
            {
                return ChequeTaskScenario.PrepaymentRefund;
            }

            if (isRefund)
            {
                return ChequeTaskScenario.FinalRefund;
            }

            if (hasPrepaymentIds)
            {
                return ChequeTaskScenario.PrepaymentPayment;
            }

            return ChequeTaskScenario.FinalPayment;
        }

        /// <summary>
        /// Finds the original sale of a return in the local database. It copies the receipt date,
        /// check number and offline flag, and parses the total and the cash register registration
        /// number from the stored WebKassa response. Every failure path throws
        /// InvalidOperationException with a reason, so no basis is built from partial data.
        /// </summary>
        private static CheckRequestReturnBasisDetails BuildReturnBasisDetails(
            ChequeTask chequeTask,
            IPluginLogger logger,
            DbContext dbContext,
            Guid? saleOrderId,
            FiscalOperationFlowType? flowType)
        {
            if (dbContext == null)
            {
                throw new InvalidOperationException("Для возврата требуется локальная БД с данными исходной продажи.");
            }

            // An explicit non-empty saleOrderId, such as one from ResolveSaleOrderId, takes
            // priority over the task's own OrderId.
            var orderId = saleOrderId.HasValue && saleOrderId.Value != Guid.Empty
                ? saleOrderId
                : GetOrderId(chequeTask);
            if (!orderId.HasValue || orderId.Value == Guid.Empty)
            {
                throw new InvalidOperationException("Для возврата не найден OrderId в ChequeTask.");
            }

            var prepaymentId = GetPrepaymentId(chequeTask);
            // The lookup uses the first readable prepayment id, if any. Only the FinalRefund flow
            // retries with FindCoveringPrepaymentSale for the same order when the first lookup
            // finds nothing.
            var sourceSale = dbContext.FindSourceSale(orderId.Value, prepaymentId);
            if (sourceSale == null && flowType == FiscalOperationFlowType.FinalRefund)
            {
                sourceSale = dbContext.FindCoveringPrepaymentSale(orderId.Value);
            }

            if (sourceSale == null)
            {
                // A sale still waiting in the offline queue gets its own message saying the return
                // becomes possible after it is sent. A failed queue check counts as not queued and
                // leads to the generic not-found error.
                if (IsSaleInOfflineQueue(dbContext, orderId.Value, prepaymentId, logger))
                {
                    var saleKind = flowType == FiscalOperationFlowType.PrepaymentRefund
                        ? "Предоплата"
                        : "Продажа";
                    throw new InvalidOperationException(
                        $"{saleKind} ещё в оффлайн-очереди: возврат будет доступен после её отправки в WebKassa.");
                }

                throw new InvalidOperationException(
                    $"Для возврата не найдена исходная продажа в БД. OrderId={orderId}");
            }

            var receiptDateTime = sourceSale.DateTime;
            var checkNumber = sourceSale.CheckNumber;
            var isOffline = sourceSale.OfflineMode;

            // A missing, blank or unparsable total or registration number comes back as null and
            // makes the completeness check below throw.
            var total = TryReadDecimalFromResponseJson(sourceSale.ResponseJson, "Data", "Total");
            var registrationNumber = TryReadStringFromResponseJson(sourceSale.ResponseJson, "Data", "Cashbox", "RegistrationNumber");

            if (string.IsNullOrWhiteSpace(receiptDateTime) || string.IsNullOrWhiteSpace(checkNumber) || total == null || string.IsNullOrWhiteSpace(registrationNumber))
            {
                throw new InvalidOperationException(
                    $"Основание возврата найдено, но данные неполные. OrderId={orderId} PrepaymentId={prepaymentId}");
            }

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildReturnBasisDetails :: основание возврата сформировано | " +
                    $"CheckNumber={checkNumber} Total={total.Value} OrderId={orderId} PrepaymentId={prepaymentId}");
            }

            return new CheckRequestReturnBasisDetails
            {
                DateTime = receiptDateTime,
                Total = total.Value,
                CheckNumber = checkNumber,
                RegistrationNumber = registrationNumber,
                IsOffline = isOffline
            };
        }

        /// <summary>
        /// Wraps the database queue check so that any exception is logged as a warning and read as
        /// false. The caller's error about the missing sale then stays the one reported.
        /// </summary>
        private static bool IsSaleInOfflineQueue(
            DbContext dbContext,
            Guid orderId,
            Guid? prepaymentId,
            IPluginLogger logger)
        {
            try
            {
                return dbContext.IsSaleInOfflineQueue(orderId, prepaymentId);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Warn(
                        $"ChequeMapper.IsSaleInOfflineQueue :: не удалось проверить оффлайн-очередь | OrderId={orderId} PrepaymentId={prepaymentId} Message={ex.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// Reads OrderId through ReadGuidProperty, so a task type without a readable OrderId yields
        /// null.
        /// </summary>
        internal static Guid? GetOrderId(ChequeTask chequeTask)
        {
            return ReadGuidProperty(chequeTask, "OrderId");
        }

        /// <summary>
        /// Исходный заказ продажи: сначала отменяемая задача, затем группа заказов, затем сам заказ.
        /// </summary>
        internal static Guid? ResolveSaleOrderId(Guid? taskOrderId, Guid? stornedOrderId, Guid? groupOrderId = null)
        {
            // Empty Guids count as absent for the storned and group ids. The group order is used
            // only when it differs from the task's order, with a null task order compared as
            // Guid.Empty. For example, task A with group B gives B, task A with group A gives A,
            // and a null task order with group B gives B.
            if (stornedOrderId.HasValue && stornedOrderId.Value != Guid.Empty)
            {
                return stornedOrderId;
            }

            if (groupOrderId.HasValue && groupOrderId.Value != Guid.Empty)
            {
                var taskValue = taskOrderId ?? Guid.Empty;
                if (taskValue != groupOrderId.Value)
                {
                    return groupOrderId;
                }
            }

            return taskOrderId;
        }

        /// <summary>
        /// The task Id, read by reflection, becomes ChequeId in the request.
        /// </summary>
        internal static Guid? GetChequeId(ChequeTask chequeTask)
        {
            return ReadGuidProperty(chequeTask, "Id");
        }

        /// <summary>
        /// First usable entry of PrepaymentIds, or null when there is none.
        /// </summary>
        internal static Guid? GetPrepaymentId(ChequeTask chequeTask)
        {
            return ReadPrepaymentId(chequeTask);
        }

        /// <summary>
        /// A null task or null CardPayments gives zero. Entries are summed as given, including zero
        /// sums.
        /// </summary>
        internal static decimal GetCardPaymentSum(ChequeTask chequeTask)
        {
            return chequeTask?.CardPayments?.Sum(p => p.Sum) ?? decimal.Zero;
        }

        /// <summary>
        /// Есть ли в задаче хотя бы одна фискальная оплата (даже нулевая по сумме предоплат).
        /// </summary>
        internal static bool HasFiscalPaymentEntries(ChequeTask chequeTask)
        {
            return chequeTask?.CashPayments?.Count > 0
                || chequeTask?.CardPayments?.Count > 0;
        }

        /// <summary>
        /// Нефискальное закрытие: нет фискальных оплат и предоплат, а сумма позиций равна нулю.
        /// </summary>
        internal static bool IsNonFiscalOnly(ChequeTask chequeTask)
        {
            // Any payment entry, a non-zero CashPayment or a non-zero prepayment sum rules the
            // task out before positions are built. Sales must not be null here, since
            // BuildPositions throws on a null list. An empty sales list returns false because at
            // least one position is required.
            if (chequeTask == null
                || HasFiscalPaymentEntries(chequeTask)
                || chequeTask.CashPayment != decimal.Zero
                || GetPrepaymentSum(chequeTask) != decimal.Zero)
            {
                return false;
            }

            var positions = BuildPositions(chequeTask.Sales, null);
            return positions.Count > 0 && positions.Sum(CalculatePositionRawTotal) == decimal.Zero;
        }

        internal static decimal GetResultSum(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return decimal.Zero;
            }

            // Reads ResultSum by reflection. When the property is absent, unreadable, null or not
            // parseable as an invariant-culture number, the result falls back to CashPayment plus
            // the card sum; for example, 600 cash and 400 card give 1000.
            var property = chequeTask.GetType().GetProperty("ResultSum");
            if (property == null || !property.CanRead)
            {
                return chequeTask.CashPayment + GetCardPaymentSum(chequeTask);
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return chequeTask.CashPayment + GetCardPaymentSum(chequeTask);
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            if (!decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                return chequeTask.CashPayment + GetCardPaymentSum(chequeTask);
            }

            return parsed;
        }

        internal static decimal GetPrepaymentSum(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return decimal.Zero;
            }

            // Same reflection pattern as GetResultSum, but every fallback is zero, so a task type
            // without PrepaymentSum behaves as having no prepayment.
            var property = chequeTask.GetType().GetProperty("PrepaymentSum");
            if (property == null || !property.CanRead)
            {
                return decimal.Zero;
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return decimal.Zero;
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            if (!decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                return decimal.Zero;
            }

            return parsed;
        }

        /// <summary>
        /// Compares the WebKassa total (positions less discount modifiers) with the sum of payments
        /// and throws only when payments fall short; overpayment passes. Missing positions or
        /// payments skip the check. For example, positions of 5000, a prepayment discount of 2000
        /// and payments of 2900 throw, because 3000 is more than 2900.
        /// </summary>
        public static void EnsurePaymentsCoverPositions(CheckRequest request)
        {
            if (request?.Positions == null || request.Payments == null)
            {
                return;
            }

            var requestTotal = CalculateRequestTotal(request);
            var paymentsTotal = request.Payments.Sum(x => x.Sum);
            if (requestTotal > paymentsTotal)
            {
                throw new InvalidOperationException(
                    $"Сумма чека ({requestTotal}) больше суммы платежей ({paymentsTotal}). Проверьте предоплату.");
            }
        }

        /// <summary>
        /// Сумма чека по формуле WebKassa: позиции + топ-скидка/наценка (Ticket).
        /// </summary>
        internal static decimal CalculateRequestTotal(CheckRequest request)
        {
            var positionsTotal = request?.Positions?.Sum(CalculatePositionRawTotal) ?? decimal.Zero;
            // Discount modifiers subtract and any other type adds. The prepayment modifier built
            // in this class is a discount.
            var modifiersTotal = request?.TicketModifiers?.Sum(
                modifier => modifier.Type == EnumDiscountType.Discount
                    ? -modifier.Sum
                    : modifier.Sum) ?? decimal.Zero;

            return positionsTotal + modifiersTotal;
        }

        /// <summary>
        /// Rounding amount read by reflection, or zero for any missing or unreadable value.
        /// BuildPayments applies any non-zero value, positive or negative, to one payment type.
        /// </summary>
        internal static decimal GetRoundSum(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return decimal.Zero;
            }

            var property = chequeTask.GetType().GetProperty("RoundSum");
            if (property == null || !property.CanRead)
            {
                return decimal.Zero;
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return decimal.Zero;
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            if (!decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                return decimal.Zero;
            }

            return parsed;
        }

        /// <summary>
        /// Returns true on the first non-null element of PrepaymentIds. Unlike ReadPrepaymentId, it
        /// does not require the element to parse as a Guid, so a non-Guid entry still classifies
        /// the task as prepayment-related while GetPrepaymentId returns null.
        /// </summary>
        private static bool HasPrepaymentIds(ChequeTask chequeTask)
        {
            var property = chequeTask.GetType().GetProperty("PrepaymentIds");
            if (property == null || !property.CanRead)
            {
                return false;
            }

            if (!(property.GetValue(chequeTask) is System.Collections.IEnumerable items))
            {
                return false;
            }

            foreach (var item in items)
            {
                if (item != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a Guid value directly, or any value whose string form parses as a Guid. An
        /// absent property or a null or unparsable value gives null. Guid.Empty is returned as is,
        /// so callers check for it themselves.
        /// </summary>
        private static Guid? ReadGuidProperty(ChequeTask chequeTask, string propertyName)
        {
            var property = chequeTask.GetType().GetProperty(propertyName);
            if (property == null || !property.CanRead)
            {
                return null;
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return null;
            }

            if (value is Guid guidValue)
            {
                return guidValue;
            }

            if (Guid.TryParse(value.ToString(), out var parsedGuid))
            {
                return parsedGuid;
            }

            return null;
        }

        private static Guid? ReadPrepaymentId(ChequeTask chequeTask)
        {
            // Для совместимости с версиями Front API: список ID может называться PrepaymentIds.
            var prepaymentListProperty = chequeTask.GetType().GetProperty("PrepaymentIds");
            if (prepaymentListProperty == null || !prepaymentListProperty.CanRead)
            {
                return null;
            }

            var value = prepaymentListProperty.GetValue(chequeTask);
            if (value == null)
            {
                return null;
            }

            // Returns the first entry that is a Guid or parses as one, skipping nulls and
            // unparsable entries. A value that is not enumerable gives null.
            if (value is System.Collections.IEnumerable ids)
            {
                foreach (var id in ids)
                {
                    if (id == null)
                    {
                        continue;
                    }

                    if (id is Guid guidValue)
                    {
                        return guidValue;
                    }

                    if (Guid.TryParse(id.ToString(), out var parsedGuid))
                    {
                        return parsedGuid;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the JSON and walks the path. Numeric tokens convert directly, and other tokens,
        /// such as a string like "1500.50", go through invariant-culture parsing. Invalid JSON, a
        /// root that is not an object, or any conversion error is caught and gives null.
        /// </summary>
        internal static decimal? TryReadDecimalFromResponseJson(string responseJson, params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var token = ResolveJsonPath(root, path);
                if (token == null)
                {
                    return null;
                }

                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                {
                    return token.Value<decimal>();
                }

                return decimal.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : (decimal?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blank strings count as missing, so the return basis check sees null for an empty
        /// registration number. Parse and lookup errors also give null.
        /// </summary>
        private static string TryReadStringFromResponseJson(string responseJson, params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var token = ResolveJsonPath(root, path);
                if (token == null)
                {
                    return null;
                }

                var value = token.Value<string>();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the path as given. If that fails and the path starts with Data, in any case, it
        /// tries again without that first segment. A response wrapped in Data and one stored
        /// unwrapped therefore both resolve: Data.Total falls back to Total at the root.
        /// </summary>
        private static JToken ResolveJsonPath(JObject root, IReadOnlyList<string> path)
        {
            var token = ResolveJsonPathCore(root, path);
            if (token != null)
            {
                return token;
            }

            if (path.Count > 0 && string.Equals(path[0], "Data", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveJsonPathCore(root, path.Skip(1).ToArray());
            }

            return null;
        }

        /// <summary>
        /// Indexes segment by segment and returns null at the first missing key. Indexing into a
        /// plain value such as a string throws, and the callers' catch blocks turn that into null.
        /// </summary>
        private static JToken ResolveJsonPathCore(JToken root, IReadOnlyList<string> path)
        {
            var token = root;
            foreach (var segment in path)
            {
                token = token?[segment];
                if (token == null)
                {
                    return null;
                }
            }

            return token;
        }

        /// <summary>
        /// Joins the invariant order number and the task Id in N format (32 hex digits, no dashes).
        /// For example, order 15 gives "15-" followed by 32 digits, 35 characters in all.
        /// </summary>
        private static string BuildExternalCheckNumber(ChequeTask chequeTask)
        {
            var prefix = chequeTask.OrderNumber.ToString(CultureInfo.InvariantCulture);
            object id = chequeTask.Id;

            if (id == null)
            {
                return prefix;
            }

            var uniqueNumber = string.Format(CultureInfo.InvariantCulture, "{0:N}", id);
            return prefix + "-" + uniqueNumber;
        }

        /// <summary>
        /// Внешний номер чека предоплаты в WebKassa: OrderNumber-PrepaymentId-PREPAY.
        /// </summary>
        internal static string BuildPrepaymentExternalCheckNumber(int orderNumber, Guid prepaymentId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:N}{2}", orderNumber, prepaymentId, PrepaymentExternalCheckNumberSuffix);
        }

        /// <summary>
        /// Внешний номер финального/возвратного чека: OrderNumber[-ChequeId]-FINAL.
        /// </summary>
        internal static string BuildFinalExternalCheckNumber(int orderNumber, Guid? chequeId)
        {
            // A missing or empty cheque id drops the middle part: order 15 gives "15-FINAL", and
            // with an id it gives "15-", 32 hex digits and "-FINAL".
            if (!chequeId.HasValue || chequeId.Value == Guid.Empty)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}", orderNumber, FinalExternalCheckNumberSuffix);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:N}{2}", orderNumber, chequeId.Value, FinalExternalCheckNumberSuffix);
        }

        internal static bool IsPrepaymentExternalCheckNumber(string externalCheckNumber)
        {
            return externalCheckNumber != null
                && externalCheckNumber.EndsWith(PrepaymentExternalCheckNumberSuffix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsFinalExternalCheckNumber(string externalCheckNumber)
        {
            return externalCheckNumber != null
                && externalCheckNumber.EndsWith(FinalExternalCheckNumberSuffix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool ContainsOrderItems(ChequeTask chequeTask)
        {
            // True if any sale line has transfer type Add; a null task or null Sales gives false.
            return chequeTask?.Sales?.Any(x => x != null && x.TransferType == ChequeTransferType.Add) ?? false;
        }

        /// <summary>
        /// Скидка на весь чек, равная сумме фискальных предоплат.
        /// </summary>
        internal static CheckRequestTicketModifier BuildPrepaymentTicketModifier(
            IReadOnlyCollection<CheckRequestPosition> positions,
            decimal offset,
            IPluginLogger logger,
            string text = null)
        {
            // The offset may not exceed the positions' raw total. An equal offset is allowed and
            // leaves a zero remainder, which BuildRequest pays with a zero cash payment when there
            // is no other payment. For example, a total of 5000 with an offset of 6000 throws.
            var orderTotal = positions != null
                ? positions.Sum(CalculatePositionRawTotal)
                : decimal.Zero;

            if (offset > orderTotal)
            {
                throw new InvalidOperationException(
                    $"Сумма фискальных предоплат ({offset}) больше суммы заказа ({orderTotal}). Закрытие с возвратом разницы не поддерживается.");
            }

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildPrepaymentTicketModifier :: предоплата — скидка на весь чек | " +
                    $"Offset={offset} OrderTotal={orderTotal} Remainder={orderTotal - offset}");
            }

            // The modifier carries zero tax with the no-VAT type, and caller text is trimmed.
            return new CheckRequestTicketModifier
            {
                Sum = offset,
                Text = string.IsNullOrWhiteSpace(text) ? PrepaymentTicketModifierText : text.Trim(),
                Type = EnumDiscountType.Discount,
                TaxType = TaxTypeNoVat,
                TaxPercent = 0,
                Tax = decimal.Zero
            };
        }

        /// <summary>
        /// Maps every sale in order, so a null element makes MapPosition throw. It then clips and
        /// redistributes discounts across the mapped lines. The Debug count of taxed positions
        /// includes any position with a percent, zero included.
        /// </summary>
        public static List<CheckRequestPosition> BuildPositions(
            IReadOnlyList<ChequeSale> sales,
            IPluginLogger logger = null)
        {
            if (sales == null)
            {
                throw new ArgumentNullException(nameof(sales));
            }

            var positions = new List<CheckRequestPosition>(sales.Count);
            foreach (var sale in sales)
            {
                var position = MapPosition(sale);
                positions.Add(position);
            }

            EnsureNonNegativePositionTotals(positions, logger);

            var taxPositions = positions.Count(p => p.TaxPercent.HasValue);
            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildPositions :: позиции смаплены | " +
                    $"Count={positions.Count} TaxPositions={taxPositions}");
            }

            return positions;
        }

        private static CheckRequestPosition MapPosition(ChequeSale sale)
        {
            if (sale == null)
            {
                throw new ArgumentNullException(nameof(sale));
            }

            // A missing discount or markup counts as zero, and negative values are replaced by
            // zero.
            var discount = sale.DiscountSum ?? decimal.Zero;
            var discountValue = discount > decimal.Zero ? discount : decimal.Zero;

            var markup = sale.IncreaseSum ?? decimal.Zero;
            var markupValue = markup > decimal.Zero ? markup : decimal.Zero;

            var vatPercent = sale.Vat;
            var isTaxable = sale.IsTaxable;

            long taxType;
            int? taxPercent;
            decimal tax;

            // An empty TaxId falls back to IsTaxable and Vat. A taxable sale with a zero Vat
            // becomes a zero-percent VAT position, a taxable sale with a non-zero Vat has it
            // rounded to a whole percent away from zero (12.5 becomes 13), and anything else is
            // untaxed. TaxId "2" fixes zero percent, "1" fixes 16 percent, and any other TaxId is
            // untaxed.
            if (string.IsNullOrEmpty(sale.TaxId))
            {
                if (isTaxable && vatPercent.HasValue)
                {
                    if (vatPercent.Value == decimal.Zero)
                    {
                        taxType = TaxTypeVat;
                        taxPercent = 0;
                        tax = decimal.Zero;
                    }
                    else
                    {
                        taxPercent = (int)Math.Round(vatPercent.Value, 0, MidpointRounding.AwayFromZero);
                        taxType = TaxTypeVat;
                        tax = CalculateTax(
                            sale.Amount ?? decimal.Zero,
                            sale.Price ?? decimal.Zero,
                            discountValue,
                            markupValue,
                            taxPercent.Value,
                            EnumRoundType.RoundByPosition);
                    }
                }
                else
                {
                    taxType = TaxTypeNoVat;
                    taxPercent = null;
                    tax = decimal.Zero;
                }
            }
            else if (sale.TaxId == "2")
            {
                taxPercent = 0;
                taxType = TaxTypeVat;
                tax = CalculateTax(
                    sale.Amount ?? decimal.Zero,
                    sale.Price ?? decimal.Zero,
                    discountValue,
                    markupValue,
                    taxPercent.Value,
                    EnumRoundType.RoundByPosition);
            }
            else if (sale.TaxId == "1")
            {
                taxPercent = (int)Math.Round(16m, 0, MidpointRounding.AwayFromZero);
                taxType = TaxTypeVat;
                tax = CalculateTax(
                    sale.Amount ?? decimal.Zero,
                    sale.Price ?? decimal.Zero,
                    discountValue,
                    markupValue,
                    taxPercent.Value,
                    EnumRoundType.RoundByPosition);
            }
            else
            {
                taxType = TaxTypeNoVat;
                taxPercent = null;
                tax = decimal.Zero;
            }

            string ntin = null;
            string gtin = null;

            // Ntin and Gtin come from the first fiscal tag with the matching code; absent tags
            // leave them null.
            if (sale.FiscalTags?.Any() == true)
            {
                ntin = sale.FiscalTags.FirstOrDefault(x => x.Code == 398006)?.Value;
                gtin = sale.FiscalTags.FirstOrDefault(x => x.Code == 398007)?.Value;
            }

            // A missing Count or Price becomes zero and gives a zero line total. The product id's
            // string form becomes the position code, and an empty mark is sent as null.
            return new CheckRequestPosition
            {
                PositionName = sale.Name,
                PositionCode = sale.ProductId.ToString(),
                Count = sale.Amount ?? decimal.Zero,
                Price = sale.Price ?? decimal.Zero,
                TaxType = taxType,
                TaxPercent = taxPercent,
                Tax = tax,
                Discount = discountValue,
                Markup = markupValue,
                UnitCode = DefaultUnitCode,
                WarehouseType = EnumWarehouseType.Type0,
                Mark = string.IsNullOrEmpty(sale.CommodityMark) ? null : sale.CommodityMark,
                Gtin = gtin,
                Ntin = ntin
            };
        }

        /// <summary>
        /// Extracts the tax already included in a gross amount: total × p/100 ÷ (1 + p/100),
        /// rounded to cents away from zero. With RoundByPosition, the total is first rounded to
        /// whole units. For example, 2 × 580 at 16 percent gives 1160 × 0.16 / 1.16 = 160.00.
        /// </summary>
        public static decimal CalculateTax(
            decimal count,
            decimal price,
            decimal? discount,
            decimal? markup,
            decimal taxPercent,
            EnumRoundType roundType = EnumRoundType.RoundByPosition)
        {
            var positionTotal = count * price
                                - (discount ?? decimal.Zero)
                                + (markup ?? decimal.Zero);

            var roundedPositionTotal = roundType == EnumRoundType.RoundByPosition
                ? Math.Round(positionTotal, 0, MidpointRounding.AwayFromZero)
                : positionTotal;

            var taxFactor = taxPercent / 100m;
            var tax = roundedPositionTotal * taxFactor / (1 + taxFactor);
            return Math.Round(tax, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Line total before tax, the way WebKassa computes it: count × price, less discount, plus
        /// markup. For example, 3 × 200 − 50 + 0 = 550. It is used for every sum and limit check in
        /// this class.
        /// </summary>
        internal static decimal CalculatePositionRawTotal(CheckRequestPosition position)
        {
            return position.Count * position.Price - position.Discount + position.Markup;
        }

        /// <summary>
        /// WebKassa: «Отрицательное значение скидки у одной из позиций» — скидка не может превышать сумму позиции.
        /// </summary>
        private static void EnsureNonNegativePositionTotals(List<CheckRequestPosition> positions, IPluginLogger logger)
        {
            if (positions == null || positions.Count == 0)
            {
                return;
            }

            decimal excessDiscount = decimal.Zero;
            foreach (var position in positions)
            {
                if (position.Discount < decimal.Zero)
                {
                    position.Discount = decimal.Zero;
                }

                if (position.Markup < decimal.Zero)
                {
                    position.Markup = decimal.Zero;
                }

                // A discount larger than its line's count × price + markup is cut to that amount,
                // and the cut part is collected as excess. For example, 1 × 100 with a discount of
                // 150 becomes discount 100 with an excess of 50.
                var rawTotal = position.Count * position.Price + position.Markup;
                if (position.Discount <= rawTotal)
                {
                    continue;
                }

                excessDiscount += position.Discount - rawTotal;
                position.Discount = rawTotal;
            }

            if (excessDiscount > decimal.Zero)
            {
                if (logger != null)
                {
                    logger.Warn(
                        $"ChequeMapper.EnsureNonNegativePositionTotals :: скидка больше суммы строк, перенос | Excess={excessDiscount}");
                }

                // The excess moves onto lines from the last one upward, each taking at most its
                // remaining total, so the check keeps as much of the original discount as
                // possible. Continuing the example, a later line of 1 × 300 with no discount takes
                // all 50 and ends at 250. Any amount still left after that is only logged.
                for (int i = positions.Count - 1; i >= 0 && excessDiscount > decimal.Zero; i--)
                {
                    var position = positions[i];
                    var raw = CalculatePositionRawTotal(position);
                    if (raw <= decimal.Zero)
                    {
                        continue;
                    }

                    var transfer = Math.Min(raw, excessDiscount);
                    position.Discount += transfer;
                    excessDiscount -= transfer;
                }

                if (excessDiscount > decimal.Zero && logger != null)
                {
                    logger.Warn(
                        $"ChequeMapper.EnsureNonNegativePositionTotals :: часть скидки некуда перенести | Left={excessDiscount}");
                }
            }

            var removed = positions.RemoveAll(p => CalculatePositionRawTotal(p) < decimal.Zero);
            if (removed > 0 && logger != null)
            {
                logger.Debug(
                    $"ChequeMapper.EnsureNonNegativePositionTotals :: отрицательные позиции исключены | Removed={removed} Left={positions.Count}");
            }
        }

        /// <summary>
        /// Only positions with a percent above zero are recomputed; zero-percent and untaxed
        /// positions keep the zero tax set in MapPosition. This must run after discount transfers,
        /// since those change the totals the tax is taken from.
        /// </summary>
        private static void RecalculatePositionTaxes(
            IEnumerable<CheckRequestPosition> positions,
            EnumRoundType roundType)
        {
            foreach (var position in positions.Where(x => x.TaxPercent.HasValue && x.TaxPercent.Value > 0))
            {
                position.Tax = CalculateTax(
                    position.Count,
                    position.Price,
                    position.Discount,
                    position.Markup,
                    position.TaxPercent.Value,
                    roundType);
            }
        }

        /// <summary>
        /// Builds at most one cash and one card payment. Cash is CashPayment plus additional cash,
        /// and card is the sum of the card entries plus additional card. The task's rounding goes
        /// to cash when cash is positive, otherwise to card. For example, cash 995 with rounding 5
        /// gives one cash payment of 1000, and cash 0, card 800 with rounding −0.5 gives card
        /// 799.5.
        /// </summary>
        public static HashSet<CheckRequestPayment> BuildPayments(
            ChequeTask chequeTask,
            IPluginLogger logger = null,
            ChequePaymentAdjustments paymentAdjustments = null)
        {
            var payments = new HashSet<CheckRequestPayment>();
            var additionalCash = paymentAdjustments?.AdditionalCashSum ?? decimal.Zero;
            var additionalCard = paymentAdjustments?.AdditionalCardSum ?? decimal.Zero;
            var cashSum = chequeTask.CashPayment + additionalCash;
            var cardSum = GetCardPaymentSum(chequeTask) + additionalCard;
            var roundSum = GetRoundSum(chequeTask);

            if (logger != null)
            {
                logger.Trace($"ChequeMapper.BuildPayments :: найдено округление | RoundSum={roundSum}");
            }

            if (roundSum != decimal.Zero)
            {
                if (cashSum > decimal.Zero)
                {
                    cashSum += roundSum;
                    if (logger != null)
                    {
                        logger.Trace($"ChequeMapper.BuildPayments :: округление добавлено к оплате PaymentType=0 | Applied={roundSum}");
                    }
                }
                else
                {
                    cardSum += roundSum;
                    if (logger != null)
                    {
                        logger.Trace($"ChequeMapper.BuildPayments :: округление добавлено к оплате PaymentType=1 | Applied={roundSum}");
                    }
                }
            }

            // Only positive sums become payments, so a type whose final sum is zero or below is
            // left out and the set may end up empty.
            if (cashSum > decimal.Zero)
            {
                payments.Add(new CheckRequestPayment
                {
                    Sum = cashSum,
                    PaymentType = ((int)EnumPaymentType.Cash).ToString()
                });
            }

            if (cardSum > decimal.Zero)
            {
                payments.Add(new CheckRequestPayment
                {
                    Sum = cardSum,
                    PaymentType = ((int)EnumPaymentType.Card).ToString()
                });
            }

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildPayments :: оплаты смаплены | " +
                    $"Cash={cashSum} Card={cardSum} PaymentTypes={payments.Count}");
            }

            if (logger != null)
            {
                logger.Trace($"ChequeMapper.BuildPayments :: доплаты к оплатам | AdditionalCash={additionalCash} AdditionalCard={additionalCard}");
            }

            if (logger != null)
            {
                logger.Trace($"ChequeMapper.BuildPayments :: сумма оплат после округления | Total={payments.Sum(x => x.Sum)}");
            }

            return payments;
        }
    }
}
