/*
 * Builds a short fiscal receipt as an XElement "doc" tree of f0, qrcode and separator elements,
 * mostly through ReceiptMarkupHelper. It is configured with the fluent With... setters and then
 * produced by Build. Build merges cached receipt context with context taken from the check
 * response. It then emits, in a fixed order, the header requisites, positions, totals, VAT groups,
 * payments, operator data, fiscal sign and QR code. A queued response replaces the fiscal sign and
 * QR code with placeholders and adds the external check number. The out flag reports missing
 * requisites and also triggers a warning line at the very top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Settings live in instance fields, so a reused builder keeps whatever the setters last
    /// assigned across later Build calls.
    /// </summary>
    internal sealed class ShortReceiptBuilder
    {
        /// <summary>
        /// Only these two payment types get their own lines in AddPayments. Payments of any other
        /// type still count toward change but are never listed, and change is printed only beneath
        /// the cash line.
        /// </summary>
        private static readonly EnumPaymentType[] PrintedPaymentTypes =
        {
            EnumPaymentType.Cash,
            EnumPaymentType.Card
        };

        /// <summary>
        /// Passed to ReceiptLabels, which supplies the texts and the number culture; its IsKazakh
        /// flag also decides whether Kazakh or Russian variants of the address and OFD name are
        /// preferred.
        /// </summary>
        private string _language = "kk-KZ";
        /// <summary>
        /// Used twice: as the fallback for the unique-number line and as the argument to
        /// IsReceiptContextIncomplete.
        /// </summary>
        private string _cashBoxFallback;
        private string _cashierFallback;
        /// <summary>
        /// Zero, the default, means the order line is not printed; only positive values appear.
        /// </summary>
        private int _orderNumber;
        /// <summary>
        /// Same rule as the order number: the table line is printed only when the value is above
        /// zero.
        /// </summary>
        private int _tableNumber;
        /// <summary>
        /// Defaults to true and controls only the GTIN and NTIN lines; marking codes are printed
        /// regardless.
        /// </summary>
        private bool _printNtinGtin = true;

        public ShortReceiptBuilder WithLanguage(string language)
        {
            _language = language;
            return this;
        }

        public ShortReceiptBuilder WithCashBoxFallback(string cashBoxFallback)
        {
            _cashBoxFallback = cashBoxFallback;
            return this;
        }

        public ShortReceiptBuilder WithCashierFallback(string cashierFallback)
        {
            _cashierFallback = cashierFallback;
            return this;
        }

        public ShortReceiptBuilder WithOrderNumber(int orderNumber)
        {
            _orderNumber = orderNumber;
            return this;
        }

        public ShortReceiptBuilder WithTableNumber(int tableNumber)
        {
            _tableNumber = tableNumber;
            return this;
        }

        public ShortReceiptBuilder WithPrintNtinGtin(bool printNtinGtin)
        {
            _printNtinGtin = printNtinGtin;
            return this;
        }

        /// <summary>
        /// Either context source may be null. A null request prints no positions, payments or
        /// modifiers, and a null response falls back to local time and a computed total.
        /// </summary>
        public XElement Build(
            ReceiptContextData cache,
            Models.Dto.CheckRequest request,
            Models.Dto.CheckResponse response,
            out bool cacheIncomplete)
        {
            // The cache is merged first and the response-derived data second; a null cache or a
            // null result from FromCheckResponse is simply skipped.
            var context = new ReceiptContextData();
            if (cache != null)
            {
                context.MergeFrom(cache);
            }

            var fromResponse = ReceiptContextData.FromCheckResponse(response);
            if (fromResponse != null)
            {
                context.MergeFrom(fromResponse);
            }

            cacheIncomplete = context.IsReceiptContextIncomplete(_cashBoxFallback);

            var label = new ReceiptLabels(_language);
            // Queued only when IsQueued is exactly true; a null response or a null flag counts as
            // not queued.
            var queued = response?.IsQueued == true;
            var doc = new XElement("doc");

            if (cacheIncomplete)
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.IncompleteRequisites)));
            }

            doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.FiscalReceipt)));

            if (!string.IsNullOrWhiteSpace(context.TaxPayerName))
            {
                doc.Add(ReceiptMarkupHelper.Center(context.TaxPayerName.Trim()));
            }

            // In Kazakh the Kazakh address is preferred with the Russian one as fallback,
            // otherwise the reverse; the line is omitted when both are blank.
            var address = label.IsKazakh
                ? ReceiptMarkupHelper.FirstNonEmpty(context.AddressKz, context.Address)
                : ReceiptMarkupHelper.FirstNonEmpty(context.Address, context.AddressKz);
            if (!string.IsNullOrWhiteSpace(address))
            {
                doc.Add(new XElement("f0", address));
            }

            ReceiptMarkupHelper.AddPair(doc, label.IinBin, context.TaxPayerIn);

            // Requires IsVatPayer to be true, not merely non-null, plus both parts. With series
            // "12345" and number "0001234" the value reads "<Series> 12345 №0001234".
            if (context.IsVatPayer == true &&
                !string.IsNullOrWhiteSpace(context.VatSeria) &&
                !string.IsNullOrWhiteSpace(context.VatNumber))
            {
                ReceiptMarkupHelper.AddPair(doc, label.VatSeries, label.Series + " " +
                                                            context.VatSeria.Trim() + " №" +
                                                            context.VatNumber.Trim());
            }

            ReceiptMarkupHelper.AddPair(doc,
                label.Msn,
                ReceiptMarkupHelper.FirstNonEmpty(context.UniqueNumber, _cashBoxFallback));
            ReceiptMarkupHelper.AddPair(doc, label.Crn, context.RegistrationNumber);

            // The response string is printed verbatim; only when it is blank is local time used,
            // in dd.MM.yyyy HH:mm:ss with invariant culture.
            var time = !string.IsNullOrWhiteSpace(response?.DateTime)
                ? response.DateTime
                : DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            ReceiptMarkupHelper.AddPair(doc, label.Time, time);

            ReceiptMarkupHelper.AddPair(doc, label.ChequeNo, response?.CheckOrderNumber?.ToString(CultureInfo.InvariantCulture));
            if (_orderNumber > 0)
            {
                ReceiptMarkupHelper.AddPair(doc, label.OrderNo, _orderNumber.ToString(CultureInfo.InvariantCulture));
            }

            if (_tableNumber > 0)
            {
                ReceiptMarkupHelper.AddPair(doc, label.Table, _tableNumber.ToString(CultureInfo.InvariantCulture));
            }

            ReceiptMarkupHelper.AddPair(doc,
                label.Cashier,
                ReceiptMarkupHelper.FirstNonEmpty(context.LastEmployeeName, _cashierFallback));

            doc.Add(ReceiptMarkupHelper.Center(OperationTitle(label, request)));
            doc.Add(ReceiptMarkupHelper.Line());

            if (request?.Positions != null)
            {
                foreach (var position in request.Positions)
                {
                    // Count is formatted without a format string, while price and amount use N2 in
                    // the label culture. Count 2 and price 150.5 give "2 <unit> x 150.50 =
                    // 301.00", with group and decimal separators set by that culture.
                    var line = position.Count.ToString(label.Culture) + " " +
                               UnitLabel(label, position.UnitCode) +
                               " x " +
                               position.Price.ToString("N2", label.Culture) +
                               " = " +
                               (position.Count * position.Price).ToString("N2", label.Culture);
                    ReceiptMarkupHelper.AddPair(doc, position.PositionName, line);

                    if (_printNtinGtin && !string.IsNullOrWhiteSpace(position.Gtin))
                    {
                        doc.Add(new XElement("f0", label.Gtin + " " + position.Gtin));
                    }

                    if (_printNtinGtin && !string.IsNullOrWhiteSpace(position.Ntin))
                    {
                        doc.Add(new XElement("f0", label.Ntin + " " + position.Ntin));
                    }

                    if (!string.IsNullOrWhiteSpace(position.Mark))
                    {
                        doc.Add(new XElement("f0", label.Mark + " " + position.Mark));
                    }
                }
            }

            doc.Add(ReceiptMarkupHelper.Line());

            // Position discounts and markups are summed over all positions, and each sum is
            // printed only when non-zero; a null request or null positions yield 0.
            var discount = request?.Positions?.Sum(x => x.Discount) ?? 0m;
            var markup = request?.Positions?.Sum(x => x.Markup) ?? 0m;
            if (discount != 0)
            {
                ReceiptMarkupHelper.AddPair(doc, label.Discount, discount.ToString("N2", label.Culture));
            }

            if (markup != 0)
            {
                ReceiptMarkupHelper.AddPair(doc, label.Markup, markup.ToString("N2", label.Culture));
            }

            AddTicketModifiers(doc, label, request);

            // The response total wins when present, otherwise the total is recomputed from the
            // request. The same value drives the change calculation in AddPayments.
            var total = response?.Total ?? ChequeMapper.CalculateRequestTotal(request);
            ReceiptMarkupHelper.AddPair(doc, label.Total, total.ToString("N2", label.Culture));

            if (ShouldPrintVat(context.IsVatPayer, request))
            {
                foreach (var group in VatGroups(request))
                {
                    ReceiptMarkupHelper.AddPair(doc, label.VatIncl(group.Percent), group.Amount.ToString("N2", label.Culture));
                }
            }

            AddPayments(doc, label, request, total);
            doc.Add(ReceiptMarkupHelper.Line());

            var ofdName = label.IsKazakh
                ? ReceiptMarkupHelper.FirstNonEmpty(context.OfdNameKz, context.OfdNameRu)
                : ReceiptMarkupHelper.FirstNonEmpty(context.OfdNameRu, context.OfdNameKz);
            ReceiptMarkupHelper.AddPair(doc, label.Fdo, ofdName);
            ReceiptMarkupHelper.AddPair(doc, label.CheckSite, context.OfdHost);

            AddFiscalSign(doc, label, response, queued);

            if (queued)
            {
                AddExternalNumber(doc, label, request);
            }

            // Either offline flag being true adds the offline notice.
            if (response?.CashboxOfflineMode == true || response?.OfflineMode == true)
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.Offline)));
            }

            AddQrCode(doc, label, response, queued);
            return doc;
        }

        private static void AddQrCode(XElement doc, ReceiptLabels label, Models.Dto.CheckResponse response, bool queued)
        {
            // A queued check has no ticket URL yet, so a note is printed instead and no QR code is
            // added.
            if (queued)
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.CheckAfterOfd)));
                return;
            }

            // When not queued, a blank ticket URL means no QR element at all.
            var url = response?.TicketUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            doc.Add(ReceiptMarkupHelper.Center(new XElement(
                "qrcode",
                new XAttribute("size", "tiny"),
                new XAttribute("correction", "medium"),
                url)));
        }

        private static void AddFiscalSign(XElement doc, ReceiptLabels label, Models.Dto.CheckResponse response, bool queued)
        {
            // A queued check prints the fiscal-sign label followed by a dash, since there is no
            // check number to show.
            if (queued)
            {
                doc.Add(new XElement("f0", label.Fs + " —"));
                return;
            }

            ReceiptMarkupHelper.AddPair(doc, label.Fs, response?.CheckNumber);
        }

        private static void AddExternalNumber(XElement doc, ReceiptLabels label, Models.Dto.CheckRequest request)
        {
            // The label and the trimmed number go on two separate lines, and nothing is printed
            // when the number is blank.
            if (string.IsNullOrWhiteSpace(request?.ExternalCheckNumber))
            {
                return;
            }

            doc.Add(new XElement("f0", label.ExternalNo));
            doc.Add(new XElement("f0", request.ExternalCheckNumber.Trim()));
        }

        private static bool ShouldPrintVat(bool? isVatPayer, Models.Dto.CheckRequest request)
        {
            // Only an explicit false suppresses VAT; an unknown (null) payer status still prints
            // VAT lines when some position is VAT-taxed at a positive percent.
            if (isVatPayer == false)
            {
                return false;
            }

            return request?.Positions?.Any(p => p.TaxType == ChequeMapper.TaxTypeVat && p.TaxPercent != null && p.TaxPercent > 0) == true;
        }

        private static IEnumerable<(int Percent, decimal Amount)> VatGroups(Models.Dto.CheckRequest request)
        {
            if (request?.Positions == null)
            {
                yield break;
            }

            // Uses the same filter as ShouldPrintVat, grouped by percent in ascending order,
            // summing Tax. Two 12% positions with tax 10.71 and 5.36 give one group (12, 16.07).
            foreach (var group in request.Positions
                         .Where(p => p.TaxType == ChequeMapper.TaxTypeVat && p.TaxPercent != null && p.TaxPercent > 0)
                         .GroupBy(p => p.TaxPercent.Value)
                         .OrderBy(x => x.Key))
            {
                yield return (group.Key, group.Sum(x => x.Tax));
            }
        }

        private static void AddPayments(
            XElement doc,
            ReceiptLabels label,
            Models.Dto.CheckRequest request,
            decimal total)
        {
            if (request?.Payments == null)
            {
                return;
            }

            // Change is the sum of all payments minus the total, clamped at zero. Paying 5000
            // against a total of 4320 gives change 680; underpayment gives 0.
            var change = Math.Max(0m, request.Payments.Sum(p => p.Sum) - total);

            foreach (var paymentType in PrintedPaymentTypes)
            {
                // Payment types are matched as the enum's integer written as invariant text, so
                // the payment DTO must carry the numeric code as a string.
                var code = ((int)paymentType).ToString(CultureInfo.InvariantCulture);
                var sum = request.Payments
                    .Where(p => p.PaymentType == code)
                    .Sum(p => p.Sum);
                // A type with a zero or negative sum gets no line, and in that case change is not
                // printed either, even for cash.
                if (sum <= 0m)
                {
                    continue;
                }

                ReceiptMarkupHelper.AddPair(doc,
                    ReceiptMarkupHelper.PaymentLabel(label, (int)paymentType),
                    sum.ToString("N2", label.Culture));

                if (paymentType == EnumPaymentType.Cash && change > 0m)
                {
                    ReceiptMarkupHelper.AddPair(doc, label.Change, change.ToString("N2", label.Culture));
                }
            }
        }

        private static void AddTicketModifiers(XElement doc, ReceiptLabels label, Models.Dto.CheckRequest request)
        {
            if (request?.TicketModifiers == null)
            {
                return;
            }

            // Modifiers with a zero sum are skipped. A blank Text falls back to the discount or
            // markup label, otherwise the trimmed text plus a colon is used.
            foreach (var modifier in request.TicketModifiers.Where(m => m.Sum != 0m))
            {
                var title = string.IsNullOrWhiteSpace(modifier.Text)
                    ? (modifier.Type == EnumDiscountType.Discount ? label.Discount : label.Markup)
                    : modifier.Text.Trim() + ":";
                ReceiptMarkupHelper.AddPair(doc, title, modifier.Sum.ToString("N2", label.Culture));
            }
        }

        private static string UnitLabel(ReceiptLabels label, int unitCode)
        {
            // The default unit code shows the plain unit label; any other code prints the
            // unit-code label followed by the number.
            return unitCode == ChequeMapper.DefaultUnitCode
                ? label.Unit
                : $"{label.UnitCode} {unitCode}";
        }

        private static string OperationTitle(ReceiptLabels label, Models.Dto.CheckRequest request)
        {
            // Refund detection comes before OperationType, so a refund flag or refund flow always
            // prints the refund title. A null request or an unlisted operation type falls through
            // to the generic operation label.
            if (request?.Refund == true ||
                request?.FlowType == FiscalOperationFlowType.PrepaymentRefund ||
                request?.FlowType == FiscalOperationFlowType.FinalRefund)
            {
                return label.Refund;
            }

            return request?.OperationType switch
            {
                EnumCheckOperationType.Sale => label.Sale,
                EnumCheckOperationType.Purchase => label.Purchase,
                EnumCheckOperationType.SaleReturn => label.SaleReturn,
                EnumCheckOperationType.PurchaseReturn => label.PurchaseReturn,
                _ => label.Operation
            };
        }
    }
}
