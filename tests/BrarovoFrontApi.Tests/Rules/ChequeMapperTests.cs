/*
 * Pins down ChequeMapper's rules for turning a ChequeTask into a WebKassa cheque request. These
 * cover scenario choice, positions with their tax and discounts, cash and card payments with
 * rounding, the external cheque number, prepayment offsets, refusal of empty or unpaid cheques,
 * and the return basis a refund reads from the local database. Most tests call the mapper's static
 * helpers directly. BuildRequest gets null for its second argument and, except in the refund test,
 * null for the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using LinqToDB;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class ChequeMapperTests
    {
        /// <summary>
        /// A sale counts as taxable exactly when a VAT rate is given, so vat: 0m gives a taxable
        /// position at 0%.
        /// </summary>
        private static ChequeSale Sale(decimal amount, decimal price, decimal? vat = null, string taxId = null, decimal? discount = null) =>
            new ChequeSale { ProductId = Guid.NewGuid(), Name = "Item", Amount = amount, Price = price, Vat = vat, IsTaxable = vat.HasValue, TaxId = taxId, DiscountSum = discount };

        /// <summary>
        /// Order number 42 and a fresh order id; only cash is paid here, and tests add card
        /// payments themselves.
        /// </summary>
        private static ChequeTask Task(decimal cash, params ChequeSale[] sales) =>
            new ChequeTask { OrderNumber = 42, OrderId = Guid.NewGuid(), CashPayment = cash, Sales = sales.ToList() };

        [Fact]
        public void ClassifyChecksRefundFirstThenPrepaymentIds()
        {
            var prepaymentIds = new List<Guid> { Guid.NewGuid() };

            // A task that is neither a refund nor has prepayment ids is a final payment.
            Assert.Equal(ChequeTaskScenario.FinalPayment, ChequeMapper.Classify(new ChequeTask()));
            Assert.Equal(ChequeTaskScenario.FinalRefund, ChequeMapper.Classify(new ChequeTask { IsRefund = true }));
            Assert.Equal(ChequeTaskScenario.PrepaymentPayment, ChequeMapper.Classify(new ChequeTask { PrepaymentIds = prepaymentIds }));
            Assert.Equal(ChequeTaskScenario.PrepaymentRefund, ChequeMapper.Classify(new ChequeTask { IsRefund = true, PrepaymentIds = prepaymentIds }));
            // A cancellation with prepayment ids is classified as a prepayment refund, the same as
            // an explicit refund.
            Assert.Equal(ChequeTaskScenario.PrepaymentRefund, ChequeMapper.Classify(new ChequeTask { IsCancellation = true, PrepaymentIds = prepaymentIds }));
        }

        [Fact]
        public void SaleRequestCarriesPositionsCashAndCardAndLeavesChangeToWebKassa()
        {
            // Totals: 2 x 500.30 = 1000.60 taxed at 12%, plus 300 untaxed, is 1300.60. The card
            // payments below make 300, leaving 1000.60 for cash.
            var task = Task(2000m, Sale(2, 500.3m, vat: 12m), Sale(1, 300m));
            task.CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 200m }, new ChequePayment { Sum = 100m } };
            task.OfdEmail = "a@b.kz";

            var request = ChequeMapper.BuildRequest(task, null, null);

            Assert.Equal(EnumCheckOperationType.Sale, request.OperationType);
            Assert.False(request.Refund);
            Assert.Null(request.ReturnBasisDetails);
            Assert.Null(request.TicketModifiers);
            // The external number is the order number, a dash, and the cheque task's id as 32 hex
            // digits.
            Assert.Equal("42-" + task.Id.ToString("N"), request.ExternalCheckNumber);
            Assert.Equal(task.OrderId, request.OrderId);
            Assert.Equal("a@b.kz", request.CustomerEmail);
            // Cash is sent as given (999.40 over the total); WebKassa works out the change itself.
            Assert.Null(request.Change);
            // Payment type "0" carries the cash and "1" the card; the two card payments are merged
            // into one entry of 300.
            Assert.Equal(new[] { ("0", 2000m), ("1", 300m) }, request.Payments.Select(p => (p.PaymentType, p.Sum)).OrderBy(p => p.PaymentType));

            Assert.Equal(2, request.Positions.Count);
            var taxed = request.Positions[0];
            Assert.Equal(task.Sales[0].ProductId.ToString(), taxed.PositionCode);
            // A taxed position is sent with tax type 100 and a whole-number percent. The untaxed
            // one gets type 0, no percent and no tax.
            Assert.Equal((100L, 12), (taxed.TaxType, taxed.TaxPercent));
            // VAT is taken out of the unrounded 1000.60 (NoRound): 107.21, not 107.25 of a rounded 1001.
            Assert.Equal(EnumRoundType.NoRound, request.RoundType);
            Assert.Equal(107.21m, taxed.Tax);
            Assert.Equal((0L, (int?)null, 0m), (request.Positions[1].TaxType, request.Positions[1].TaxPercent, request.Positions[1].Tax));
            Assert.Equal(796, request.Positions[1].UnitCode);
        }

        [Fact]
        public void PositionTaxFollowsTaxIdOrTheSalesVat()
        {
            var sales = new[]
            {
                Sale(1, 1125m, vat: 12.5m), Sale(1, 100m, vat: 0m), new ChequeSale { Amount = 1, Price = 100m, Vat = 12m, IsTaxable = false },
                Sale(1, 116m, taxId: "1"), Sale(1, 100m, taxId: "2"), Sale(1, 100m, vat: 12m, taxId: "7"),
            };
            // These two fiscal tags fill the first position's Ntin and Gtin.
            sales[0].FiscalTags = new List<FiscalTag> { new FiscalTag { Code = 398006, Value = "N1" }, new FiscalTag { Code = 398007, Value = "G1" } };

            var positions = ChequeMapper.BuildPositions(sales);

            // 12.5% is carried as the whole percent 13, and the tax follows it: 1125 x 13 / 113 =
            // 129.42, not the 125 that 12.5% would give.
            Assert.Equal((100L, 13, 129.42m), (positions[0].TaxType, positions[0].TaxPercent, positions[0].Tax));
            Assert.Equal(("N1", "G1"), (positions[0].Ntin, positions[0].Gtin));
            Assert.Equal((100L, 0, 0m), (positions[1].TaxType, positions[1].TaxPercent, positions[1].Tax));
            // A VAT rate on a sale marked not taxable is ignored.
            Assert.Equal((0L, (int?)null), (positions[2].TaxType, positions[2].TaxPercent));
            // A tax id takes precedence over the sale's VAT. "1" gives 16%, so 116 holds 16; "2"
            // gives 0%; "7" leaves the position untaxed despite its 12% VAT.
            Assert.Equal((100L, 16, 16m), (positions[3].TaxType, positions[3].TaxPercent, positions[3].Tax));
            Assert.Equal((100L, 0), (positions[4].TaxType, positions[4].TaxPercent));
            Assert.Equal((0L, (int?)null), (positions[5].TaxType, positions[5].TaxPercent));
            // VAT inside a VAT-inclusive total: 3 x 1000 - 200 = 2800 at 12% holds 300.00.
            Assert.Equal(300m, ChequeMapper.CalculateTax(3, 1000m, 200m, 0m, 12m));
        }

        [Fact]
        public void DiscountAbovePositionIsMovedBackwardsOntoOtherPositionsKeepingTheTotal()
        {
            // The second sale is 1000 with a 1300 discount, 300 more than the position itself.
            var positions = ChequeMapper.BuildPositions(new[] { Sale(1, 2000m), Sale(1, 1000m, discount: 1300m) });

            // The second position's discount is capped at its own 1000, and the 300 excess moves
            // back onto the position before it.
            Assert.Equal(new[] { 300m, 1000m }, positions.Select(p => p.Discount));
            // 3000 of prices less 1300 of discount leaves 1700, the same total as before the move.
            Assert.Equal(1700m, positions.Sum(ChequeMapper.CalculatePositionRawTotal));
        }

        [Fact]
        public void RoundingGoesToCashWhenThereIsCashOtherwiseToCard()
        {
            // Mixed payment: 2000 cash and 3000 card with a rounding of -3.
            var mixed = new ChequeTask { CashPayment = 2000m, RoundSum = -3m, CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 3000m } } };
            var cardOnly = new ChequeTask { RoundSum = -3m, CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 3000m } } };
            var roundedAway = new ChequeTask { RoundSum = -3m, CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 3m } } };

            // The -3 rounding comes off the cash: 2000 - 3 = 1997, with the card unchanged.
            Assert.Equal(new[] { ("0", 1997m), ("1", 3000m) }, ChequeMapper.BuildPayments(mixed).Select(p => (p.PaymentType, p.Sum)).OrderBy(p => p.PaymentType));
            // With no cash, the rounding comes off the card: 3000 - 3 = 2997, and no zero cash
            // entry appears.
            Assert.Equal(new[] { ("1", 2997m) }, ChequeMapper.BuildPayments(cardOnly).Select(p => (p.PaymentType, p.Sum)));
            // A card of 3 rounded by -3 leaves 0, and BuildPayments returns no entries at all.
            Assert.Empty(ChequeMapper.BuildPayments(roundedAway));
        }

        [Fact]
        public void ExternalNumberIsOrderAndChequeIdPlusSuffixAndMayNotExceed50Characters()
        {
            var task = Task(100m, Sale(1, 100m));
            // int.MaxValue gives the longest possible order number.
            task.OrderNumber = int.MaxValue;

            // 10 digits + "-" + 32 hex digits + "-PREPAY" is exactly 50.
            var longest = ChequeMapper.BuildRequest(task, null, null, externalCheckNumberSuffix: "-PREPAY");
            Assert.Equal(int.MaxValue + "-" + task.Id.ToString("N") + "-PREPAY", longest.ExternalCheckNumber);
            Assert.Equal(50, longest.ExternalCheckNumber.Length);

            // An override replaces the order-number-and-id part; the suffix is still appended.
            var overridden = ChequeMapper.BuildRequest(task, null, null, externalCheckNumberSuffix: "-FINAL", externalCheckNumberOverride: "7-abc");
            Assert.Equal("7-abc-FINAL", overridden.ExternalCheckNumber);

            // 44 nines plus "-PREPAY" make 51 characters, one over the limit, so BuildRequest
            // throws with a message naming 50.
            var tooLong = Assert.Throws<InvalidOperationException>(() =>
                ChequeMapper.BuildRequest(task, null, null, externalCheckNumberSuffix: "-PREPAY", externalCheckNumberOverride: new string('9', 44)));
            Assert.Contains("50", tooLong.Message);
        }

        [Fact]
        public void PrepaymentOffsetBecomesAWholeChequeDiscountThatMayNotExceedTheOrder()
        {
            var task = Task(2000m, Sale(1, 5000m));

            // The 5000 order is paid 2000 in cash and 3000 by an earlier prepayment.
            var request = ChequeMapper.BuildRequest(task, null, null, new ChequePaymentAdjustments { PrepaymentOffsetSum = 3000m });

            var modifier = Assert.Single(request.TicketModifiers);
            // The offset becomes a single discount modifier of 3000 with tax type 0 and no tax.
            Assert.Equal((3000m, EnumDiscountType.Discount, 0L, 0m), (modifier.Sum, modifier.Type, modifier.TaxType, modifier.Tax));
            Assert.Equal("Предоплата", modifier.Text);
            // 5000 less the 3000 discount is 2000, exactly the cash payment.
            Assert.Equal(2000m, ChequeMapper.CalculateRequestTotal(request));
            // This passes while the payments equal the total; cutting the payment to 1900 leaves
            // it 100 short, and the check throws.
            ChequeMapper.EnsurePaymentsCoverPositions(request);
            request.Payments.Single().Sum = 1900m;
            Assert.Throws<InvalidOperationException>(() => ChequeMapper.EnsurePaymentsCoverPositions(request));

            // Fully prepaid: nothing left to pay, so a zero cash payment keeps the request valid.
            var covered = ChequeMapper.BuildRequest(Task(0m, Sale(1, 5000m)), null, null,
                new ChequePaymentAdjustments { PrepaymentOffsetSum = 5000m, PrepaymentText = " Алдын ала төлем " });
            // The modifier text is the given PrepaymentText with its surrounding spaces trimmed.
            Assert.Equal("Алдын ала төлем", covered.TicketModifiers.Single().Text);
            Assert.Equal(("0", 0m), covered.Payments.Select(p => (p.PaymentType, p.Sum)).Single());

            // An offset of 5001 exceeds the 5000 order and is refused.
            Assert.Throws<InvalidOperationException>(() =>
                ChequeMapper.BuildRequest(Task(0m, Sale(1, 5000m)), null, null, new ChequePaymentAdjustments { PrepaymentOffsetSum = 5001m }));
        }

        [Fact]
        public void ChequeWithoutPositionsOrPaymentsIsRefusedUnlessItIsAZeroChequeWithAPaymentEntry()
        {
            // A 100 sale with no payment at all is refused with a message about payment.
            var unpaid = Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(Task(0m, Sale(1, 100m)), null, null));
            Assert.Contains("оплат", unpaid.Message);
            // A cash payment with no positions is refused with a message about positions.
            var empty = Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(Task(100m), null, null));
            Assert.Contains("позиций", empty.Message);
            // A zero-priced sale is still refused when there is no payment entry.
            Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(Task(0m, Sale(1, 0m)), null, null));

            var zeroCard = Task(0m, Sale(1, 0m));
            zeroCard.CardPayments.Add(new ChequePayment { Sum = 0m });
            // With an explicit zero card payment the zero cheque is accepted, and that entry is
            // kept as a single card payment of 0.
            var request = ChequeMapper.BuildRequest(zeroCard, null, null);
            Assert.Equal(("1", 0m), request.Payments.Select(p => (p.PaymentType, p.Sum)).Single());
        }

        [Fact]
        public void RefundTakesItsReturnBasisFromTheRecordedSaleAndExplainsWhenThereIsNone()
        {
            using var scratch = new ScratchDatabase();
            var db = scratch.Db;
            ChequeTask Refund() { var t = Task(2300m, Sale(1, 2300m)); t.IsRefund = true; return t; }
            var recorded = Refund();
            var incomplete = Refund();
            var queued = Refund();
            // Builds a final fiscal result row for the order: check number, date and offline flag,
            // plus the stored response JSON the return basis is read from.
            FiscalResultCache Row(ChequeTask t, string json) => new FiscalResultCache
            {
                OrderId = t.OrderId, IsFinal = true, CheckNumber = "CN1", DateTime = "01.02.2025 10:00:00", OfflineMode = true,
                ResponseJson = json, CreatedDateTime = DateTime.Now, UpdatedDateTime = DateTime.Now
            };
            // This response carries both the total and the cash box registration number.
            db.Insert(Row(recorded, "{\"Data\":{\"Total\":2300.0,\"Cashbox\":{\"RegistrationNumber\":\"RN1\"}}}"));
            // This response has the total but no registration number.
            db.Insert(Row(incomplete, "{\"Data\":{\"Total\":2300.0}}"));
            // This order has only an unsent queued request and no fiscal result.
            db.Insert(new RequestCache { OrderId = queued.OrderId, IsSent = false, CreatedDateTime = DateTime.Now });

            var request = ChequeMapper.BuildRequest(recorded, null, db);

            Assert.Equal(EnumCheckOperationType.SaleReturn, request.OperationType);
            Assert.True(request.Refund);
            var basis = request.ReturnBasisDetails;
            // Date, check number and offline flag come from the row; total and registration number
            // come from the stored response.
            Assert.Equal(("01.02.2025 10:00:00", "CN1", 2300m, "RN1", true), (basis.DateTime, basis.CheckNumber, basis.Total, basis.RegistrationNumber, basis.IsOffline));

            // Each refusal names its cause: here no database, then incomplete stored data, a sale
            // still in the offline queue, and no sale found at all.
            Assert.Contains("локальная БД", Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(recorded, null, null)).Message);
            Assert.Contains("неполные", Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(incomplete, null, db)).Message);
            Assert.Contains("оффлайн-очереди", Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(queued, null, db)).Message);
            Assert.Contains("не найдена", Assert.Throws<InvalidOperationException>(() => ChequeMapper.BuildRequest(Refund(), null, db)).Message);
        }
    }
}
