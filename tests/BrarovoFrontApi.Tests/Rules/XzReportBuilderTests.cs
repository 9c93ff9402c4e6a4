/*
 * Checks the print markup that the X/Z report builder makes from a report response, read back as a
 * flat list of printed lines. The fixture has a sale section with unsorted and repeated payment
 * types, a return-of-sale section, an empty return-of-purchase section and no purchase section, so
 * both the filled and the no-operations paths are covered. Language and report kind are set
 * fluently before Build.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class XzReportBuilderTests
    {
        /// <summary>
        /// In the sale section, taken is 1000 and change 50. Type 0 appears twice (500 + 50 = 550),
        /// and type 9 is listed even with a sum of 0.
        /// </summary>
        private static ZXReportResponse Report() => new ZXReportResponse
        {
            TaxPayerIN = "123456789012", CashboxSN = "SWK1", CashboxRN = "RN1", ShiftNumber = 5, CashierName = "Айгуль",
            StartOn = "01.02.2025 09:00", ReportOn = "01.02.2025 18:00", CloseOn = "01.02.2025 20:00", ControlSum = "CS-77",
            Sell = new OperationTypeSummaryApiModel
            {
                Count = 7, Taken = 1000m, Change = 50m,
                PaymentsByTypes = new List<PaymentsByTypesApiModel>
                {
                    new PaymentsByTypesApiModel { Type = 4, Sum = 100m }, new PaymentsByTypesApiModel { Type = 0, Sum = 500m },
                    new PaymentsByTypesApiModel { Type = 1, Sum = 300m }, new PaymentsByTypesApiModel { Type = 0, Sum = 50m },
                    new PaymentsByTypesApiModel { Type = 9, Sum = 0m },
                }
            },
            ReturnSell = new OperationTypeSummaryApiModel { Count = 1, Taken = 100m },
            ReturnBuy = new OperationTypeSummaryApiModel(),
        };

        /// <summary>The markup as printed lines: a pair as "left right", a centred text as its text.</summary>
        private static List<string> Lines(XElement doc) => doc.Elements().Select(e => e.Name == "pair"
            ? e.Attribute("left").Value + " " + e.Attribute("right").Value
            : e.Name == "line" ? "---" : e.Value).ToList();

        [Fact]
        public void OperationSectionsShowCountNetAndPaymentGroupsOrANoOperationsLine()
        {
            var lines = Lines(new XzReportBuilder().WithLanguage("ru-RU").WithKind(ReportKind.X).Build(Report()));

            // The five lines after the heading are: the count padded to four digits with the net
            // of 950, then one line per payment type in ascending order. Types 0, 1 and 4 have
            // names, and 9 falls back to a numbered label.
            var sell = lines.IndexOf("Чеки продаж");
            // Net = Taken - Change; payments summed per type and ordered by type code.
            Assert.Equal(new[] { "0007 950,00", "Наличные: 550,00", "Банковские карты: 300,00", "Мобильный платёж: 100,00", "Тип оплаты 9: 0,00" },
                lines.Skip(sell + 1).Take(5));
            Assert.Contains("Чеки покупок: нет операций", lines);
            Assert.Contains("Чеки возврата покупок: нет операций", lines);
            // The return section has only a count and taken, so its net is 100.
            Assert.Equal("0001 100,00", lines[lines.IndexOf("Чеки возврата продаж") + 1]);
            // Revenue of 850 is the sale net of 950 less the sale returns of 100.
            Assert.Contains("Выручка: 850,00", lines);
            // A report number of 0 is not printed.
            Assert.DoesNotContain(lines, l => l.StartsWith("ФП:"));
        }

        [Fact]
        public void ZReportIsWithResetUpToTheCloseTimeAndCarriesTheControlSumWhereXDoesNot()
        {
            // No language is set here, yet the Russian headings are expected, so the builder's
            // default text is Russian.
            var z = Lines(new XzReportBuilder().WithKind(ReportKind.Z).Build(Report()));
            var x = Lines(new XzReportBuilder().WithKind(ReportKind.X).Build(Report()));

            Assert.Equal(new[] { "Z-ОТЧЁТ", "С ГАШЕНИЕМ" }, z.Skip(z.IndexOf("Z-ОТЧЁТ")).Take(2));
            // The Z period ends at CloseOn, while the X period below ends at ReportOn.
            Assert.Contains("01.02.2025 09:00 – 01.02.2025 20:00", z);
            Assert.Contains("Контрольная сумма: CS-77", z);

            Assert.Equal(new[] { "X-ОТЧЁТ", "БЕЗ ГАШЕНИЯ" }, x.Skip(x.IndexOf("X-ОТЧЁТ")).Take(2));
            Assert.Contains("01.02.2025 09:00 – 01.02.2025 18:00", x);
            Assert.DoesNotContain(x, l => l.StartsWith("Контрольная сумма"));
        }
    }
}
