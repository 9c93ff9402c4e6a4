/*
 * Turns a WebKassa X or Z report response into an XML receipt layout made of the elements
 * ReceiptMarkupHelper produces. Callers set the language and report kind through the fluent With
 * methods and then call Build, which only reads both fields, so one builder can be set once and
 * reused. Build writes taxpayer and cash-box details, the report title and shift period, and the
 * opening non-nullable totals. It then writes one section per operation type, cash movements and
 * revenue, the Z-only control sum, closing totals, the cashier and an offline note.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class XzReportBuilder
    {
        private string _language = "ru-RU";
        /// <summary>
        /// Keeps the enum's default value until WithKind is called, so set the kind before Build
        /// whenever that default is not the wanted one.
        /// </summary>
        private ReportKind _kind;

        public XzReportBuilder WithLanguage(string language)
        {
            _language = language;
            return this;
        }

        public XzReportBuilder WithKind(ReportKind kind)
        {
            _kind = kind;
            return this;
        }

        public XElement Build(ZXReportResponse result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var kind = _kind;
            var label = new ReceiptLabels(_language);
            var doc = new XElement("doc");

            if (!string.IsNullOrWhiteSpace(result.TaxPayerName))
            {
                doc.Add(ReceiptMarkupHelper.Center(result.TaxPayerName.Trim()));
            }

            ReceiptMarkupHelper.AddPair(doc, label.IinBin, result.TaxPayerIN);
            if (result.TaxPayerVAT)
            {
                ReceiptMarkupHelper.AddPair(doc, label.VatSeries, $"{label.Series} {result.TaxPayerVATSeria} №{result.TaxPayerVATNumber}");
            }

            ReceiptMarkupHelper.AddPair(doc, label.Msn, result.CashboxSN);
            ReceiptMarkupHelper.AddPair(doc, label.Crn, result.CashboxRN);
            // The report number is printed only when positive; zero or a negative value leaves the
            // line out.
            if (result.ReportNumber > 0)
            {
                ReceiptMarkupHelper.AddPair(doc, label.Fs, result.ReportNumber.ToString(label.Culture));
            }

            doc.Add(ReceiptMarkupHelper.Center(new XElement("f1", kind == ReportKind.Z ? label.ReportZ : label.ReportX)));
            doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", kind == ReportKind.Z ? label.WithReset : label.WithoutReset)));
            // Z reports take their end time from CloseOn and ReportOn through FirstNonEmpty, while
            // X reports use ReportOn alone.
            var closedAt = kind == ReportKind.Z
                ? ReceiptMarkupHelper.FirstNonEmpty(result.CloseOn, result.ReportOn)
                : result.ReportOn;

            // Blank ends are dropped before joining. With both times set the line reads "start –
            // end", with one set only that time shows, and with neither the whole period block is
            // skipped.
            var period = string.Join(" – ", new[] { result.StartOn, closedAt }.Where(v => !string.IsNullOrWhiteSpace(v)));
            if (!string.IsNullOrWhiteSpace(period))
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.ShiftPeriod)));
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", period)));
            }

            ReceiptMarkupHelper.AddPair(doc, label.ShiftNo, result.ShiftNumber.ToString(label.Culture));
            doc.Add(ReceiptMarkupHelper.Line());

            doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.NonNullableStart)));
            AddNonNullable(doc, label, result.StartNonNullable);
            doc.Add(ReceiptMarkupHelper.Line());

            AddOperations(doc, label, result.Sell, label.ChequesSale);
            AddOperations(doc, label, result.Buy, label.ChequesBuy);
            AddOperations(doc, label, result.ReturnSell, label.ChequesReturnSale);
            AddOperations(doc, label, result.ReturnBuy, label.ChequesReturnBuy);
            doc.Add(ReceiptMarkupHelper.Line());

            ReceiptMarkupHelper.AddPair(doc, label.PutMoney, Money(result.PutMoneySum, label));
            ReceiptMarkupHelper.AddPair(doc, label.TakeMoney, Money(result.TakeMoneySum, label));
            ReceiptMarkupHelper.AddPair(doc, label.CashInBox, Money(result.SumInCashbox, label));
            // Revenue is net sales minus net sale returns; purchases and purchase returns do not
            // enter it.
            ReceiptMarkupHelper.AddPair(doc, label.Revenue, Money(Revenue(result), label));

            if (kind == ReportKind.Z)
            {
                ReceiptMarkupHelper.AddPair(doc, label.ControlSum, result.ControlSum);
            }

            doc.Add(ReceiptMarkupHelper.Line());
            doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.NonNullableEnd)));
            AddNonNullable(doc, label, result.EndNonNullable);
            doc.Add(ReceiptMarkupHelper.Line());

            ReceiptMarkupHelper.AddPair(doc, label.Cashier, result.CashierName);
            if (result.OfflineMode || result.CashboxOfflineMode)
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", label.Offline)));
            }

            return doc;
        }

        /// <summary>
        /// A null model passes null to every Money call, so all four pairs get no amount text.
        /// </summary>
        private static void AddNonNullable(XElement doc, ReceiptLabels label, NonNullableApiModel nonNullable)
        {
            ReceiptMarkupHelper.AddPair(doc, label.Sales, Money(nonNullable?.Sell, label));
            ReceiptMarkupHelper.AddPair(doc, label.Purchases, Money(nonNullable?.Buy, label));
            ReceiptMarkupHelper.AddPair(doc, label.SalesReturns, Money(nonNullable?.ReturnSell, label));
            ReceiptMarkupHelper.AddPair(doc, label.PurchasesReturns, Money(nonNullable?.ReturnBuy, label));
        }

        private static void AddOperations(XElement doc, ReceiptLabels label, OperationTypeSummaryApiModel op, string title)
        {
            if (IsEmpty(op))
            {
                doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", $"{title}: {label.NoOperations}")));
                return;
            }

            doc.Add(ReceiptMarkupHelper.Center(new XElement("f0", title)));
            // The count is padded to four digits, so 7 becomes 0007, and it is paired with the net
            // amount, which is taken minus change.
            ReceiptMarkupHelper.AddPair(doc, op.Count.ToString("D4"), Money(Net(op), label));

            // Payments are grouped by type, ordered by type code and summed, so two type-0 entries
            // of 100 and 50 print one line of 150 with two decimals. A null list prints no payment
            // lines.
            foreach (var group in (op.PaymentsByTypes ?? new System.Collections.Generic.List<PaymentsByTypesApiModel>()).GroupBy(p => p.Type).OrderBy(g => g.Key))
            {
                ReceiptMarkupHelper.AddPair(
                    doc,
                    TotalPaymentLabel(label, group.Key) + ":",
                    Money(group.Sum(p => p.Sum), label));
            }
        }

        /// <summary>
        /// Type 1, the card code in the factory's payment type list, gets the cards-total label;
        /// every other type uses the helper's per-type label.
        /// </summary>
        private static string TotalPaymentLabel(ReceiptLabels label, int type)
            => type == 1 ? label.CardsTotal : ReceiptMarkupHelper.PaymentLabel(label, type);

        /// <summary>
        /// Only a missing summary, or one with zero count and zero net, counts as empty. A section
        /// whose operations net to zero but whose count is above zero is still printed in full.
        /// </summary>
        private static bool IsEmpty(OperationTypeSummaryApiModel op)
            => op == null || (op.Count == 0 && Net(op) == 0);

        /// <summary>
        /// Missing summaries and missing amounts count as 0; for example, Taken 1000 and Change 150
        /// give 850.
        /// </summary>
        private static decimal Net(OperationTypeSummaryApiModel op)
            => (op?.Taken ?? 0) - (op?.Change ?? 0);

        private static decimal? Revenue(ZXReportResponse r)
            => Net(r.Sell) - Net(r.ReturnSell);

        /// <summary>
        /// Null stays null; otherwise the value is printed with two fixed decimals and the decimal
        /// separator of the label culture, so 750 prints as 750.00 or 750,00.
        /// </summary>
        private static string Money(decimal? value, ReceiptLabels label)
            => value.HasValue ? value.Value.ToString("0.00", label.Culture) : null;
    }
}
