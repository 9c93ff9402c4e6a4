/*
 * Maps a local fiscal cheque task into a WebKassa.KZ check request. BuildRequest is the entry
 * point. It builds positions through BuildPositions and MapPosition and payments through
 * BuildPayments, and rejects a request that has neither. It picks sale or sale-return, and for a
 * return it loads the basis of the original sale from the FiscalResultCacheTable and from the
 * stored response JSON. Before the DTO is assembled, RecalculatePositionTaxes recomputes VAT with
 * the request's rounding mode. Task properties that may be absent, such as OrderId, PrepaymentIds,
 * ResultSum and RoundSum, are read by reflection and fall back to null or zero, so a missing
 * property never throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Преобразует локальную модель фискальной задачи RMS в DTO запроса WebKassa.KZ.
    /// </summary>
    internal static class ChequeMapper
    {
        /// <summary>
        /// Assigned to the UnitCode of every mapped position regardless of the sale data.
        /// </summary>
        private const int DefaultUnitCode = 796;
        /// <summary>
        /// TaxType written for positions that carry a VAT rate, including 0% rates, so a zero rate
        /// is still sent as a VAT position.
        /// </summary>
        private const long TaxTypeVat = 100;
        /// <summary>
        /// TaxType for positions sent without any rate; TaxPercent is then null and Tax is 0.
        /// </summary>
        private const long TaxTypeNoVat = 0;

        /// <summary>
        /// Формирует запрос WebKassa.KZ на основе локального ChequeTask.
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
            FiscalOperationProcessState? processState = null,
            bool suppressPrint = false)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            // The base number is "{OrderNumber}-{Id}"; an optional suffix is appended as is, e.g.
            // "42-<id>" with suffix "-R" becomes "42-<id>-R", so repeated operations on one task
            // can get distinct external numbers.
            var externalCheckNumber = BuildExternalCheckNumber(chequeTask);
            if (!string.IsNullOrWhiteSpace(externalCheckNumberSuffix))
            {
                externalCheckNumber += externalCheckNumberSuffix;
            }

            // Both lists are built before the emptiness checks. BuildPositions throws
            // ArgumentNullException on null Sales, and MapPosition throws on a null sale element.
            var positions = BuildPositions(chequeTask.Sales, logger);
            var payments = BuildPayments(chequeTask, logger, paymentAdjustments);

            // A request with no positions or no payments is rejected here instead of being sent,
            // and the task Id goes into the message.
            if (positions == null || positions.Count == 0)
            {
                throw new InvalidOperationException(
                    "ChequeMapper.BuildRequest :: список позиций пуст | " +
                    $"ChequeTaskId={chequeTask.Id}");
            }

            // BuildPayments drops sums that are zero or negative, so a task whose cash and card
            // totals are both ≤ 0 after rounding ends here.
            if (payments == null || payments.Count == 0)
            {
                throw new InvalidOperationException(
                    "ChequeMapper.BuildRequest :: список оплат пуст | " +
                    $"ChequeTaskId={chequeTask.Id}");
            }

            // The override wins. Otherwise a cancellation or a refund becomes SaleReturn and
            // everything else becomes Sale.
            var operationType = operationTypeOverride ?? ((chequeTask.IsCancellation || chequeTask.IsRefund)
                ? EnumCheckOperationType.SaleReturn
                : EnumCheckOperationType.Sale);

            // The return basis is loaded from the database only for SaleReturn with no override,
            // and that load throws if dbContext is null or the original sale can't be found.
            var returnBasisDetails = returnBasisDetailsOverride ??
                (operationType == EnumCheckOperationType.SaleReturn
                    ? BuildReturnBasisDetails(chequeTask, logger, dbContext)
                    : null);

            var orderId = GetOrderId(chequeTask);
            var prepaymentId = GetPrepaymentId(chequeTask);
            var chequeId = GetChequeId(chequeTask);
            // Refund comes from the task flags, not from operationType, so an operation-type
            // override doesn't change it.
            var isRefund = chequeTask.IsCancellation || chequeTask.IsRefund;
            // NoRound is passed to RecalculatePositionTaxes as well, so VAT is recomputed on the
            // unrounded row total. For example, 1999.5 at 16% gives 275.79, while the
            // RoundByPosition value from MapPosition was based on 2000 and gave 275.86.
            var roundType = EnumRoundType.NoRound;

            // После корректировки дробных cash/card расчет НДС выполняется по итоговой суммовой логике позиции.
            RecalculatePositionTaxes(positions, roundType);

            var request = new CheckRequest
            {
                OperationType = operationType,
                RoundType = roundType,
                ExternalCheckNumber = externalCheckNumber,
                Positions = positions,
                Payments = payments,
                CustomerEmail = chequeTask.OfdEmail,
                CustomerPhone = chequeTask.OfdPhoneNumber,
                ReturnBasisDetails = returnBasisDetails,
                OrderId = orderId,
                ChequeId = chequeId,
                Refund = isRefund,
                PrepaymentId = prepaymentId,
                FlowType = flowType,
                ProcessState = processState,
                SuppressPrint = suppressPrint
            };

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildRequest :: запрос сформирован | " +
                    $"ChequeTaskId={chequeTask.Id} " +
                    $"ExternalCheckNumber={externalCheckNumber} " +
                    $"Positions={positions.Count} Payments={payments.Count}");
            }

            return request;
        }

        /// <summary>
        /// Определяет сценарий задачи по фискальному чеку.
        /// </summary>
        public static ChequeTaskScenario Classify(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException(nameof(chequeTask));
            }

            // The return check takes precedence, giving four cases: return with a prepayment id
            // gives PrepaymentRefund, return alone gives FinalRefund, a prepayment id alone gives
            // PrepaymentPayment, and neither gives FinalPayment.
            var isReturn = chequeTask.IsRefund || chequeTask.IsCancellation;
            // True only if PrepaymentIds exists, is enumerable and holds at least one non-null
            // element.
            var hasPrepayments = HasPrepaymentIds(chequeTask);

            if (isReturn && hasPrepayments)
            {
                return ChequeTaskScenario.PrepaymentRefund;
            }

            if (isReturn)
            {
                return ChequeTaskScenario.FinalRefund;
            }

            if (hasPrepayments)
            {
                return ChequeTaskScenario.PrepaymentPayment;
            }

            return ChequeTaskScenario.FinalPayment;
        }

        /// <summary>
        /// Формирует основание для cash bridge возврата.
        /// </summary>
        private static CheckRequestReturnBasisDetails BuildReturnBasisDetails(
            ChequeTask chequeTask,
            IPluginLogger logger,
            DbContext dbContext)
        {
            // A return needs the number, date, total and cash box of the original sale, and those
            // come only from the local fiscal result cache.
            if (dbContext == null)
            {
                throw new InvalidOperationException(
                    "Для возврата требуется локальная БД с данными исходной продажи.");
            }

            // A missing OrderId and an empty Guid are treated alike, since either would match the
            // wrong rows or none.
            var orderId = GetOrderId(chequeTask);
            if (orderId == null || orderId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    "Для возврата не найден OrderId в ChequeTask.");
            }

            var prepaymentId = GetPrepaymentId(chequeTask);
            // First pass: final, non-refund results of the same order, narrowed by the first
            // prepayment id when one is present, or to rows without a prepayment id otherwise; the
            // most recently updated row wins.
            var originalQuery = dbContext.FiscalResultCacheTable
                .Where(x => x.IsFinal && !x.Refund && x.OrderId == orderId.Value);

            FiscalResultCache cachedOriginal;
            if (prepaymentId != null && prepaymentId != Guid.Empty)
            {
                cachedOriginal = originalQuery
                    .Where(x => x.PrepaymentId == prepaymentId.Value)
                    .OrderByDescending(x => x.UpdatedDateTime)
                    .FirstOrDefault();
            }
            else
            {
                cachedOriginal = originalQuery
                    .Where(x => x.PrepaymentId == null)
                    .OrderByDescending(x => x.UpdatedDateTime)
                    .FirstOrDefault();
            }

            // Fallback when the exact match is empty: any final result of the order, with no
            // refund or prepayment filter, again taking the most recently updated row.
            if (cachedOriginal == null)
            {
                cachedOriginal = dbContext.FiscalResultCacheTable
                    .Where(x => x.IsFinal && x.OrderId == orderId.Value)
                    .OrderByDescending(x => x.UpdatedDateTime)
                    .FirstOrDefault();
            }

            if (cachedOriginal == null)
            {
                throw new InvalidOperationException(
                    $"Для возврата не найдена исходная продажа в БД. OrderId={orderId}");
            }

            var dateTime = cachedOriginal.DateTime;
            var checkNumber = cachedOriginal.CheckNumber;
            var isOffline = cachedOriginal.OfflineMode;
            // Total and RegistrationNumber are read from the stored WebKassa response; the path is
            // tried with and without the leading "Data" wrapper, see ResolveJsonPath.
            var total = TryReadDecimalFromResponseJson(
                cachedOriginal.ResponseJson,
                "Data",
                "Total");
            var registrationNumber = TryReadStringFromResponseJson(
                cachedOriginal.ResponseJson,
                "Data",
                "Cashbox",
                "RegistrationNumber");

            // All four fields are required. A blank value, an unparsable total or broken JSON all
            // end in this exception, not in a partial basis.
            if (string.IsNullOrWhiteSpace(dateTime) ||
                string.IsNullOrWhiteSpace(checkNumber) ||
                !total.HasValue ||
                string.IsNullOrWhiteSpace(registrationNumber))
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
                DateTime = dateTime,
                Total = total.Value,
                CheckNumber = checkNumber,
                RegistrationNumber = registrationNumber,
                IsOffline = isOffline
            };
        }

        /// <summary>
        /// Read through reflection, so a task type without OrderId, or with a value that isn't a
        /// Guid and can't be parsed as one, yields null.
        /// </summary>
        internal static Guid? GetOrderId(ChequeTask chequeTask)
        {
            return ReadGuidProperty(chequeTask, "OrderId");
        }

        /// <summary>
        /// The task's own Id parsed as a Guid, used as ChequeId in the request.
        /// </summary>
        internal static Guid? GetChequeId(ChequeTask chequeTask)
        {
            return ReadGuidProperty(chequeTask, "Id");
        }

        /// <summary>
        /// Only the first usable element of PrepaymentIds is returned; any further ids are ignored.
        /// </summary>
        internal static Guid? GetPrepaymentId(ChequeTask chequeTask)
        {
            return ReadPrepaymentId(chequeTask);
        }

        /// <summary>
        /// A null task or null CardPayments gives 0; otherwise it is the sum of the card payment
        /// Sum values.
        /// </summary>
        internal static decimal GetCardPaymentSum(ChequeTask chequeTask)
        {
            return chequeTask?.CardPayments?.Sum(p => p.Sum) ?? 0m;
        }

        /// <summary>
        /// Prefers a readable ResultSum property. A missing property, a null value or an unparsable
        /// value falls back to CashPayment plus the card sum, and a null task gives 0.
        /// </summary>
        internal static decimal GetResultSum(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return 0m;
            }

            var taskType = chequeTask.GetType();
            var property = taskType.GetProperty("ResultSum");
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

            // Non-decimal values are converted via their text in the invariant culture, e.g. a
            // double 150.5 becomes "150.5" and parses to 150.5m.
            return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : chequeTask.CashPayment + GetCardPaymentSum(chequeTask);
        }

        /// <summary>
        /// Same reflection pattern as GetResultSum, but every failure case yields 0, so no rounding
        /// adjustment is applied.
        /// </summary>
        internal static decimal GetRoundSum(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return 0m;
            }

            var taskType = chequeTask.GetType();
            var property = taskType.GetProperty("RoundSum");
            if (property == null || !property.CanRead)
            {
                return 0m;
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return 0m;
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0m;
        }

        /// <summary>
        /// Reflection lets task types without PrepaymentIds be classified too; a non-enumerable
        /// value counts as having no prepayments.
        /// </summary>
        private static bool HasPrepaymentIds(ChequeTask chequeTask)
        {
            var type = chequeTask.GetType();
            var property = type.GetProperty("PrepaymentIds");
            if (property == null || !property.CanRead)
            {
                return false;
            }

            if (!(property.GetValue(chequeTask) is System.Collections.IEnumerable items))
            {
                return false;
            }

            // Stops at the first non-null element; an empty collection or one holding only nulls
            // returns false.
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
        /// Returns a Guid value as it is, otherwise tries Guid.Parse on its ToString text; a
        /// missing property, a null value or unparsable text gives null.
        /// </summary>
        private static Guid? ReadGuidProperty(ChequeTask chequeTask, string propertyName)
        {
            var type = chequeTask.GetType();
            var property = type.GetProperty(propertyName);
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

            return Guid.TryParse(value.ToString(), out var guid)
                ? guid
                : (Guid?)null;
        }

        /// <summary>
        /// Walks PrepaymentIds in order, skips nulls and unparsable items, and returns the first
        /// Guid found, e.g. [null, "abc", g1, g2] gives g1.
        /// </summary>
        private static Guid? ReadPrepaymentId(ChequeTask chequeTask)
        {
            var type = chequeTask.GetType();
            var property = type.GetProperty("PrepaymentIds");
            if (property == null || !property.CanRead)
            {
                return null;
            }

            var value = property.GetValue(chequeTask);
            if (value == null)
            {
                return null;
            }

            if (value is System.Collections.IEnumerable ids)
            {
                foreach (var item in ids)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    if (item is Guid guidItem)
                    {
                        return guidItem;
                    }

                    if (Guid.TryParse(item.ToString(), out var parsed))
                    {
                        return parsed;
                    }
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Returns null for empty input, a missing path, an unparsable value or malformed JSON. The
        /// catch-all means callers never see JSON exceptions.
        /// </summary>
        private static decimal? TryReadDecimalFromResponseJson(
            string responseJson,
            params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var value = ResolveJsonPath(root, path);
                if (value == null)
                {
                    return null;
                }

                // Numeric tokens convert directly. Other tokens, such as a string "1500.00", are
                // parsed as invariant-culture text.
                switch (value.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return value.Value<decimal>();
                    default:
                        return decimal.TryParse(
                            value.ToString(),
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out var parsed)
                            ? parsed
                            : (decimal?)null;
                }
            }
            catch
            {
                // Parse and conversion errors are turned into null so that the caller reports
                // incomplete data instead.
                return null;
            }
        }

        /// <summary>
        /// Blank or whitespace values are returned as null, so callers only need to check for null
        /// or whitespace.
        /// </summary>
        private static string TryReadStringFromResponseJson(
            string responseJson,
            params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var value = ResolveJsonPath(root, path);
                // A null token gives null through the conditional access.
                var result = value?.Value<string>();
                return string.IsNullOrWhiteSpace(result)
                    ? null
                    : result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the full path first. If that misses and it starts with "Data", it retries without
        /// that segment, so both {"Data":{"Total":5}} and {"Total":5} resolve Data/Total to 5.
        /// </summary>
        private static JToken ResolveJsonPath(JObject root, IReadOnlyList<string> path)
        {
            var current = ResolveJsonPathCore(root, path);
            if (current != null)
            {
                return current;
            }

            // Only a leading "Data", compared case-insensitively, is dropped; other missing
            // segments are not retried.
            if (path.Count > 0 &&
                string.Equals(path[0], "Data", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveJsonPathCore(root, path.Skip(1).ToArray());
            }

            return null;
        }

        /// <summary>
        /// Descends one property name per segment and stops with null at the first missing segment;
        /// an empty path returns the root itself.
        /// </summary>
        private static JToken ResolveJsonPathCore(
            JToken root,
            IReadOnlyList<string> path)
        {
            var current = root;
            foreach (var segment in path)
            {
                // Indexing a non-object token by a string key can throw; the callers' try/catch
                // turns that into null.
                current = current?[segment];
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// The order number uses the invariant culture so the text doesn't depend on the machine
        /// locale.
        /// </summary>
        private static string BuildExternalCheckNumber(ChequeTask chequeTask)
        {
            var orderNumber = chequeTask.OrderNumber.ToString(CultureInfo.InvariantCulture);
            object taskId = chequeTask.Id;
            if (taskId == null)
            {
                return orderNumber;
            }

            // The "N" format specifier is applied to the task Id and joined to the order number
            // with a hyphen.
            var taskIdText = string.Format(CultureInfo.InvariantCulture, "{0:N}", taskId);
            return $"{orderNumber}-{taskIdText}";
        }

        /// <summary>
        /// Преобразует позиции локального чека в DTO позиции запроса WebKassa.KZ.
        /// </summary>
        public static List<CheckRequestPosition> BuildPositions(
            IReadOnlyList<ChequeSale> sales,
            IPluginLogger logger)
        {
            // A null list is an argument error, while an empty list returns an empty result that
            // BuildRequest then rejects.
            if (sales == null)
            {
                throw new ArgumentNullException(nameof(sales));
            }

            // Positions keep the order of the sales, one position per sale.
            var result = new List<CheckRequestPosition>(sales.Count);

            foreach (var sale in sales)
            {
                var mapped = MapPosition(sale);
                result.Add(mapped);
            }

            // Counts positions that got a rate; positions without a rate have a null TaxPercent
            // and are not counted.
            var taxPositionsCount = result.Count(p => p.TaxPercent.HasValue);

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildPositions :: позиции смаплены | " +
                    $"Count={result.Count} TaxPositions={taxPositionsCount}");
            }

            return result;
        }

        /// <summary>
        /// Маппинг одной позиции ChequeSale → CheckRequestPosition.
        /// </summary>
        private static CheckRequestPosition MapPosition(ChequeSale sale)
        {
            // A null element fails the whole mapping instead of being skipped.
            if (sale == null)
            {
                throw new ArgumentNullException(nameof(sale));
            }

            // A null or negative discount becomes 0, so only positive discounts are sent.
            var positionDiscount = sale.DiscountSum.GetValueOrDefault();
            var discount = positionDiscount > 0m
                ? positionDiscount
                : 0m;

            // Markup is clamped like the discount: null or negative becomes 0.
            var positionIncrease = sale.IncreaseSum.GetValueOrDefault();
            var markup = positionIncrease > 0m
                ? positionIncrease
                : 0m;

            var vatRate = sale.Vat;
            var isCalculated = sale.IsCalculated;

            long taxType;
            int? taxPercent;
            decimal taxPosition;
            string asu;
            string nomenclatureCode;

            // Явного налога на уровне позиции нет — fallback на глобальную ставку.
            if (string.IsNullOrEmpty(sale.TaxId))
            {
                if (vatRate.HasValue)
                {
                    if (isCalculated)
                    {
                        // Нулевая ставка НДС.
                        if (vatRate.Value == 0M)
                        {
                            taxType = TaxTypeVat;
                            taxPercent = 0;
                            taxPosition = 0m;
                        }
                        else
                        {
                            // The rate is rounded to a whole percent away from zero, e.g. 12.5
                            // becomes 13 and 11.4 becomes 11, and the tax is then computed with
                            // RoundByPosition.
                            taxPercent = (int)Math.Round(vatRate.Value, 0, MidpointRounding.AwayFromZero);
                            taxType = TaxTypeVat;
                            taxPosition = CalculateTax(
                                sale.Amount.GetValueOrDefault(),
                                sale.Price.GetValueOrDefault(),
                                discount,
                                markup,
                                taxPercent.Value);
                        }
                    }
                    else
                    {
                        // Ставка задана, но НДС не рассчитывается — без НДС.
                        taxType = TaxTypeNoVat;
                        taxPercent = null;
                        taxPosition = 0m;
                    }
                }
                else
                {
                    if (isCalculated)
                    {
                        // НДС включён, но ставка не задана — без НДС.
                        taxType = TaxTypeNoVat;
                        taxPercent = null;
                        taxPosition = 0m;
                    }
                    else
                    {
                        // НДС выключен на уровне задачи — без НДС.
                        taxType = TaxTypeNoVat;
                        taxPercent = null;
                        taxPosition = 0m;
                    }
                }
            }
            else
            {
                int? rate;
                // With an explicit TaxId, "1" gives a 16% VAT position and "2" gives a 0% VAT
                // position, whose tax CalculateTax returns as 0.
                if (sale.TaxId == "1" || sale.TaxId == "2")
                {
                    var rateValue = decimal.Zero;
                    if (sale.TaxId == "1")
                    {
                        rateValue = 16;
                    }

                    rate = (int)Math.Round(rateValue, 0, MidpointRounding.AwayFromZero);
                    taxType = TaxTypeVat;
                    taxPosition = CalculateTax(sale.Amount.GetValueOrDefault(), sale.Price.GetValueOrDefault(), discount, markup, rate.Value);
                }
                else
                {
                    // Any other TaxId value is sent without a rate, with the same TaxType value as
                    // TaxTypeNoVat.
                    taxType = 0L;
                    rate = null;
                    taxPosition = 0m;
                }

                taxPercent = rate;
            }

            asu = null;
            nomenclatureCode = null;
            // Fiscal tag 398006 goes to Ntin and tag 398007 to Gtin; if a code appears more than
            // once, its first occurrence is used, and a missing tag leaves the field null.
            if (sale.FiscalTags != null && sale.FiscalTags.Any())
            {
                asu = sale.FiscalTags.FirstOrDefault(x => x.Code == 398006)?.Value;
                nomenclatureCode = sale.FiscalTags.FirstOrDefault(x => x.Code == 398007)?.Value;
            }

            // Null Amount and Price become 0, and an empty CommodityMark is sent as null instead
            // of an empty string.
            return new CheckRequestPosition
            {
                PositionName = sale.Name,
                PositionCode = sale.ProductId.ToString(),
                Count = sale.Amount.GetValueOrDefault(),
                Price = sale.Price.GetValueOrDefault(),
                TaxType = taxType,
                TaxPercent = taxPercent,
                Tax = taxPosition,
                Discount = discount,
                Markup = markup,
                UnitCode = DefaultUnitCode,
                WarehouseType = EnumWarehouseType.Type0,
                Mark = string.IsNullOrEmpty(sale.CommodityMark)
                    ? null
                    : sale.CommodityMark,
                Gtin = nomenclatureCode,
                Ntin = asu
            };
        }

        /// <summary>
        /// Расчет НДС, включённого в сумму позиции.
        /// </summary>
        public static decimal CalculateTax(
            decimal count,
            decimal price,
            decimal? discount,
            decimal? markup,
            decimal taxPercent,
            EnumRoundType roundType = EnumRoundType.RoundByPosition)
        {
            // VAT is treated as included in the row total: count × price − discount + markup. For
            // example, 2 × 1000.5 − 1 + 0 = 2000.
            var rawTotal = count * price - discount.GetValueOrDefault()
                           + markup.GetValueOrDefault();

            // With RoundByPosition the row total is first rounded to whole units, away from zero,
            // so 1999.5 becomes 2000; any other round type keeps the raw total.
            var rowTotal = roundType == EnumRoundType.RoundByPosition
                ? Math.Round(rawTotal, 0, MidpointRounding.AwayFromZero)
                : rawTotal;

            var factor = taxPercent / 100M;
            // Extracts the included tax: total × r / (1 + r). At 16%, 2000 × 0.16 / 1.16 =
            // 275.862…
            var tax = rowTotal * factor / (1 + factor);

            // The result is rounded to two decimals away from zero, so 275.862… becomes 275.86.
            return Math.Round(tax, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same raw total as in CalculateTax, taken from an already mapped position whose Discount
        /// and Markup are not nullable here.
        /// </summary>
        private static decimal CalculatePositionRawTotal(CheckRequestPosition position)
        {
            return position.Count * position.Price - position.Discount + position.Markup;
        }

        private static void RecalculatePositionTaxes(
            IEnumerable<CheckRequestPosition> positions,
            EnumRoundType roundType)
        {
            // Only positions with a positive rate are recomputed; 0% and rate-less positions keep
            // the Tax of 0 set in MapPosition. The positions are changed in place.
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
        /// Маппинг оплат cash + card(s) → список CheckRequestPayment.
        /// </summary>
        public static HashSet<CheckRequestPayment> BuildPayments(
            ChequeTask chequeTask,
            IPluginLogger logger,
            ChequePaymentAdjustments paymentAdjustments = null)
        {
            // At most two entries are added, one for cash and one for card, each only when its sum
            // is positive.
            var result = new HashSet<CheckRequestPayment>();
            // Adjustments are added on top of the task's own cash and card totals; without them
            // both additions are 0.
            var additionalCashSum = paymentAdjustments?.AdditionalCashSum ?? 0m;
            var additionalCardSum = paymentAdjustments?.AdditionalCardSum ?? 0m;

            var cashSum = chequeTask.CashPayment + additionalCashSum;
            var cardSum = GetCardPaymentSum(chequeTask) + additionalCardSum;

            // Округление переносим в cash/card, чтобы суммы совпадали с Σ(position).
            var roundsum = GetRoundSum(chequeTask);
            logger?.Trace($"ChequeMapper.BuildPayments :: RoundSum detected | RoundSum={roundsum}");
            if (roundsum != 0m)
            {
                // RoundSum goes to cash when there is any cash and to card otherwise. For example,
                // cash 1000 with RoundSum −0.5 gives cash 999.5, and cash 0 with card 500 and
                // RoundSum 0.3 gives card 500.3.
                if (cashSum > 0m)
                {
                    cashSum += roundsum;
                    logger?.Trace($"ChequeMapper.BuildPayments :: RoundSum applied to PaymentType=0 | Applied={roundsum}");
                }
                else
                {
                    cardSum += roundsum;
                    logger?.Trace($"ChequeMapper.BuildPayments :: RoundSum applied to PaymentType=1 | Applied={roundsum}");
                }
            }

            // Sums that are zero or negative after adjustments and rounding are omitted, not sent
            // as zero payments.
            if (cashSum > 0m)
            {
                result.Add(
                    new CheckRequestPayment
                    {
                        Sum = cashSum,
                        PaymentType = ((int)EnumPaymentType.Cash).ToString()
                    });
            }

            if (cardSum > 0m)
            {
                result.Add(
                    new CheckRequestPayment
                    {
                        Sum = cardSum,
                        PaymentType = ((int)EnumPaymentType.Card).ToString()
                    });
            }

            if (logger != null)
            {
                logger.Debug(
                    "ChequeMapper.BuildPayments :: оплаты смаплены | " +
                    $"Cash={cashSum} Card={cardSum} PaymentTypes={result.Count}");
            }

            if (logger != null)
            {
                logger.Trace($"ChequeMapper.BuildPayments :: payment adjustments | AdditionalCash={additionalCashSum} AdditionalCard={additionalCardSum}");
            }

            if (logger != null)
            {
                // Logs the total that will be sent, i.e. only the positive cash and card sums
                // after adjustments and rounding.
                logger.Trace($"ChequeMapper.BuildPayments :: Payments total after round | Total={result.Sum(x => x.Sum)}");
            }

            return result;
        }

    }
}
