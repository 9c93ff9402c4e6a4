using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKassaKzPlugin;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Resources;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using LinqToDB;
using Xunit;

namespace BrarovoFrontApi.Tests
{
    /// <summary>
    /// One test a job (see PROJECT.md), through the plug-in's own code against the stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A shared cashier, passed to the operations and compared with the OpenedCashier stored
        /// for the shift.
        /// </summary>
        private static readonly User Cashier = new User { Name = "Иванова А." };

        [Fact]
        public void Load_TakesTheTerminalCulture_IsRefusedByTheLicence_AndFollowsCultureChangesUntilDisposed()
        {
            var host = PluginContext.Reset();
            host.Culture = host.UICulture = CultureInfo.GetCultureInfo("kk-KZ");

            // Constructing EntryPoint must apply kk-KZ to the current thread and be refused by the
            // licence: both the shutdown message and a WARN log line carry the same identifier.
            var plugin = new EntryPoint();

            Assert.Equal("kk-KZ", CultureInfo.CurrentCulture.Name);
            Assert.Contains("21109701", host.ShutdownMessage);
            Assert.Contains(host.LogLines, l => l.StartsWith("WARN") && l.Contains("21109701"));
            // The plug-in follows the host's culture change while loaded. After Dispose, a ru-RU
            // change leaves en-US in place, which shows the handler was detached.
            host.ChangeCulture(CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("en-US"));
            Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
            plugin.Dispose();
            host.ChangeCulture(CultureInfo.GetCultureInfo("ru-RU"), CultureInfo.GetCultureInfo("ru-RU"));
            Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
        }

        [Fact]
        public void Factory_OffersEverySettingPaymentTypesAndVatItems_AndCreatesACashRegister()
        {
            using var h = new PluginHarness();
            var defaults = (CashRegisterSettings)h.Factory.DefaultDeviceSettings;

            // Every public static field of the settings class is cast to DeviceSetting and its
            // Name taken. The names are compared in order with the defaults, so the defaults must
            // list every setting in the order GetFields returns them; a static field of another
            // type would throw at the cast.
            var fields = typeof(WebKassaKzPluginCashRegisterSettings).GetFields().Where(f => f.IsStatic).Select(f => ((DeviceSetting)f.GetValue(null)).Name);
            Assert.Equal(fields, defaults.Settings.Select(s => s.Name));
            // Exactly the payment type ids "0", "1" and "4" and three VAT items are offered.
            Assert.Equal(new[] { "0", "1", "4" }, defaults.FiscalRegisterPaymentTypes.Select(p => p.Id));
            Assert.Equal(3, defaults.FiscalRegisterTaxItems.Count);
            // The default Font0Width must lie within its own min and max.
            Assert.InRange(defaults.Font0Width.Value.Value, defaults.Font0Width.MinValue.Value, defaults.Font0Width.MaxValue.Value);
            Assert.NotNull(h.Register(defaults));
        }

        [Fact]
        public void Start_MakesTheCashBoxReady_OrRefusesWithoutCredentials()
        {
            using var h = new PluginHarness();

            // A successful Start must post a notification naming the cash box's unique number, add
            // one payment screen button and create a .db file somewhere under the host's data
            // directory.
            h.Started();

            Assert.Contains(h.Host.NotificationMessages, n => n.Message.Contains(h.WebKassa.Config.Cashboxes[0].UniqueNumber));
            Assert.Single(h.Host.PaymentScreenButtons);
            Assert.NotEmpty(Directory.GetFiles(h.Host.DataStorageDirectory, "*.db", SearchOption.AllDirectories));
            // The same settings with an empty Login must make Start throw and report an error to
            // the host.
            var withoutLogin = h.Register(h.CashBoxSettings(("Login", "")));
            Assert.Throws<DeviceNotStartedException>(() => withoutLogin.Start());
            Assert.NotEmpty(h.Host.ErrorMessages);
        }

        [Fact]
        public void SetupDuringAnOpenCafeSessionAsksToCloseTheShift_StopAndRemoveReleaseTheCashBox()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            // The cafe session is opened after Start, so Setup runs with a session open and must
            // ask for the shift to be closed instead of applying the new timeout silently.
            h.Host.CafeSession = new CafeSession();

            register.Setup(h.CashBoxSettings(("RequestTimeoutSeconds", "30")));
            Assert.Contains(h.Host.NotificationMessages, n => n.Message == PluginResources.CloseShiftToChangeConnectionSettings);

            // Stop must remove the payment screen button and make the register refuse cheques;
            // RemoveDevice runs only after that.
            register.Stop();
            Assert.Empty(h.Host.PaymentScreenButtons);
            Assert.Throws<DeviceException>(() => register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host));
            register.RemoveDevice();
        }

        [Fact]
        public void OpenSession_RecordsAnOpenShift()
        {
            using var h = new PluginHarness();
            var register = h.Started();

            register.DoOpenSession(new OpenSessionTask { CashierName = Cashier.Name }, Cashier, h.Host);

            using var db = h.Database();
            // An open shift is a Shift row with Closed still null, stamped with the cashier's
            // name.
            Assert.Contains(db.GetTable<Shift>().ToList(), s => s.Closed == null && s.OpenedCashier == Cashier.Name);
        }

        [Fact]
        public void Sale_IsFiscalized_PrintedAsCompactReceipt_AndItsResultKept()
        {
            using var h = new PluginHarness();
            var register = h.Started();

            var result = register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 3000m, 2000m), h.Host, h.Host, h.Host);

            // Exactly one document is printed. "000,00" checks the comma decimal format, and the
            // same check number must appear in the printout, in DocumentNumber and in the final
            // cached result.
            var receipt = h.Host.PrintedDocuments.Single();
            Assert.Contains("ФИСКАЛЬНЫЙ ЧЕК", receipt);
            Assert.Contains("000,00", receipt);
            Assert.Contains("1000000001", receipt);
            Assert.Equal(1000000001, result.DocumentNumber);
            using var db = h.Database();
            Assert.Contains(db.FiscalResultCacheTable.ToList(), r => r.IsFinal && r.CheckNumber == "1000000001");
        }

        [Fact]
        public void Refund_CarriesTheReturnBasisOfTheStornedSale()
        {
            // The harness argument is the log level, as in Logging_FollowsTheLevelInTheSettings.
            // Debug, the most verbose level used here, keeps the log line checked below from being
            // filtered out.
            using var h = new PluginHarness("Debug");
            var register = h.Started();
            var saleOrder = Guid.NewGuid();
            register.DoCheque(PluginHarness.Cheque(saleOrder, 1500m), h.Host, h.Host, h.Host);
            // StornedOrderId links the refund order to the sale. Adding it to the host's orders
            // lets the plug-in look up the sale it reverses.
            var refundOrder = new Order { StornedOrderId = saleOrder };
            h.Host.Orders.Add(refundOrder);

            register.DoCheque(PluginHarness.Cheque(refundOrder.Id, 1500m, refund: true), h.Host, h.Host, h.Host);

            Assert.Contains("ВОЗВРАТ", h.Host.PrintedDocuments.Last());
            Assert.Contains(h.Host.LogLines, l => l.Contains("основание возврата сформировано"));
            register.DoXReport(new XReportTask(), Cashier, h.Host);
            // "\r" is removed so the check holds for either line ending; the refund section is
            // expected to be followed by "0001".
            Assert.Contains("Чеки возврата продаж\n0001", h.Host.PrintedDocuments.Last().Replace("\r", ""));
        }

        [Fact]
        public void Prepayment_IsRefundedOrOffsetByTheFinalCheque()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            var cash = new PaymentType { Kind = PaymentTypeKind.Cash };
            var first = new OrderPayment { Sum = 1000m, Type = cash, IsPrepay = true, Status = PaymentStatus.Processed };
            var second = new OrderPayment { Sum = 500m, Type = cash, IsPrepay = true, Status = PaymentStatus.Processed };
            var order = new Order { Payments = { first, second } };
            h.Host.Orders.Add(order);

            // Two prepayments (1000 and 500) are fiscalised, then the 500 is refunded and marked
            // Storned. The final cheque, price 3000 with the remaining 1000 offset, comes to 2000
            // and must print a Предоплата line.
            register.DoCheque(PluginHarness.Cheque(order.Id, 1000m, prepaymentIds: first.Id), h.Host, h.Host, h.Host);
            register.DoCheque(PluginHarness.Cheque(order.Id, 500m, prepaymentIds: second.Id), h.Host, h.Host, h.Host);
            register.DoCheque(PluginHarness.Cheque(order.Id, 500m, refund: true, prepaymentIds: second.Id), h.Host, h.Host, h.Host);
            second.Status = PaymentStatus.Storned;
            var final = PluginHarness.Cheque(order.Id, 2000m);
            final.Sales[0].Price = 3000m;
            final.PrepaymentSum = 1000m;
            register.DoCheque(final, h.Host, h.Host, h.Host);

            Assert.Contains("Предоплата", h.Host.PrintedDocuments.Last());
            using var db = h.Database();
            var operations = db.GetTable<PrepaymentFiscalOperation>().ToList();
            // Three prepayment operations must be recorded: two sales and the refund of the
            // second.
            Assert.Equal(3, operations.Count);
            Assert.Contains(operations, o => o.PrepaymentId == second.Id && o.IsRefund);
        }

        [Fact]
        public void Offline_SaleIsQueuedAndPrintedAsOffline_ThenDeliveredWhenWebKassaIsBack()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            h.WebKassa.Stop();

            var result = register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 700m), h.Host, h.Host, h.Host);

            var receipt = h.Host.PrintedDocuments.Last();
            // The offline receipt carries the kk-ru Offline label and no "[QR:" marker, and the
            // status reports OfflineMode.
            Assert.Contains(new ReceiptLabels("kk-ru").Offline, receipt);
            Assert.DoesNotContain("[QR:", receipt);
            Assert.True(register.GetCashRegisterStatus(new GetCashRegisterStatusTask()).OfflineMode);
            // Once WebKassa is back, one flush must send every queued row, store a final result
            // and clear OfflineMode.
            h.WebKassa.Start();
            register.TrySendPendingRequestsOnly();
            using var db = h.Database();
            Assert.All(db.RequestCacheTable.ToList(), r => Assert.True(r.IsSent));
            Assert.Contains(db.FiscalResultCacheTable.ToList(), r => r.IsFinal && r.CheckNumber == "1000000001");
            Assert.False(register.GetCashRegisterStatus(new GetCashRegisterStatusTask()).OfflineMode);
        }

        [Fact]
        public async Task XReport_IsPrintedFromWebKassaTotals_OrFromTheHostMarkupWhenWebKassaFails()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 1200m), h.Host, h.Host, h.Host);

            // With WebKassa up, the X report is built from its totals and must show this shift's
            // 1200,00.
            register.DoXReport(new XReportTask(), Cashier, h.Host);
            Assert.Contains("X-ОТЧЁТ", h.Host.PrintedDocuments.Last());
            Assert.Contains("1200,00", h.Host.PrintedDocuments.Last());

            // The host's stored X_REPORT markup must be printed when WebKassa is stopped.
            h.Host.ReportMarkups["X_REPORT"] = new Document { Markup = System.Xml.Linq.XElement.Parse("<doc><f0>STORED X</f0></doc>") };
            h.WebKassa.Stop();
            register.DoXReport(new XReportTask(), Cashier, h.Host);
            Assert.Contains("STORED X", h.Host.PrintedDocuments.Last());

            // a failed print leaves the cash box free for the next operation
            h.Host.PrinterOffline = true;
            // A print failure surfaces as InvalidOperationException. The next X report must then
            // finish within 20 seconds, which shows the failure did not leave the cash box busy.
            Assert.Throws<InvalidOperationException>(() => register.DoXReport(new XReportTask(), Cashier, h.Host));
            h.Host.PrinterOffline = false;
            await Task.Run(() => register.DoXReport(new XReportTask(), Cashier, h.Host)).WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task ZReport_ClosesTheShiftWithItsTotals()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 800m, 400m), h.Host, h.Host, h.Host);

            // The Z report must print this shift's total of 1200,00. A cheque after it must open
            // shift number 2.
            register.DoZReport(h.Host.CafeSession, new ZReportTask(), Cashier, h.Host);

            var report = h.Host.PrintedDocuments.Last();
            Assert.Contains("Z-ОТЧЁТ", report);
            Assert.Contains("1200,00", report);
            register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);
            Assert.Equal(2, register.GetCashRegisterStatus(new GetCashRegisterStatusTask()).SessionNumber);

            // a failed print leaves the cash box free for the next operation
            h.Host.PrinterOffline = true;
            // As with the X report, a failed Z report print must not leave the cash box busy; the
            // next cheque has 20 seconds to finish.
            Assert.Throws<InvalidOperationException>(() => register.DoZReport(h.Host.CafeSession, new ZReportTask(), Cashier, h.Host));
            h.Host.PrinterOffline = false;
            await Task.Run(() => register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host)).WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public void PayInAndPayOut_MoveCashInTheDrawer()
        {
            using var h = new PluginHarness();
            var register = h.Started();

            // 5000 paid in and 1500 paid out must both appear in the X report, together with the
            // 3500 (5000 − 1500) left in the drawer.
            register.DoPayIn(new PayInTask { Sum = 5000m }, Cashier, h.Host);
            register.DoPayOut(new PayOutTask { Sum = 1500m }, Cashier, h.Host);
            register.DoXReport(new XReportTask(), Cashier, h.Host);

            var report = h.Host.PrintedDocuments.Last();
            Assert.Contains("5000,00", report);
            Assert.Contains("1500,00", report);
            Assert.Contains("3500,00", report);
        }

        [Fact]
        public void StatusDataParametersAndDeviceInfo_DescribeTheCashBox()
        {
            using var h = new PluginHarness();
            var register = h.Started();
            register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);

            // After one cheque the shift is reported with status 1 and number 1, online. The
            // driver parameters report Font1Width 24.
            var status = register.GetCashRegisterStatus(new GetCashRegisterStatusTask());
            Assert.Equal(1, status.SessionStatus);
            Assert.Equal(1, status.SessionNumber);
            Assert.False(status.OfflineMode);
            Assert.NotNull(register.GetCashRegisterData());
            Assert.Equal(24, register.GetCashRegisterDriverParameters().Font1Width);
            Assert.NotNull(register.GetDeviceInfo());
        }

        [Fact]
        public void PaymentScreenButton_SetsTheEReceiptContactForTheNextCheque_AndRejectsAnInvalidOne()
        {
            using var h = new PluginHarness();
            // The full receipt template in ru-RU is used; the phone number must then appear on the
            // printed receipt.
            var register = h.Started(h.CashBoxSettings(("UseShortReceiptTemplate", false), ("Language", "ru-RU")));

            // First press: choice 0 is answered with keyboard text that is not a valid email,
            // which must raise exactly one error popup. Second press: choice 1 is answered with a
            // phone dialog result. DoCheque must copy that phone into OfdPhoneNumber.
            h.Host.ChooserAnswers.Enqueue(0);
            h.Host.KeyboardAnswers.Enqueue("not an email");
            h.Host.PressButton();
            Assert.Single(h.Host.ErrorPopups);
            h.Host.ChooserAnswers.Enqueue(1);
            h.Host.InputDialogAnswers.Enqueue(new PhoneInputDialogResult { PhoneNumber = "+77011234567" });
            h.Host.PressButton();
            var task = PluginHarness.Cheque(Guid.NewGuid(), 900m);
            register.DoCheque(task, h.Host, h.Host, h.Host);

            Assert.Equal("+77011234567", task.OfdPhoneNumber);
            Assert.Contains("+77011234567", h.Host.PrintedDocuments.Last());
        }

        [Fact]
        public void OpenDrawer_OpensItThroughTheHostPrinter()
        {
            using var h = new PluginHarness();
            var register = h.Started();

            register.OpenDrawer(Cashier, h.Host);

            Assert.Equal(1, h.Host.CashDrawerOpenings);
        }

        [Fact]
        public void Telemetry_IsExportedToTheCollector_OnlyWhenAUrlIsSet()
        {
            // With no collector URL, disposing the provider, which would send any pending export,
            // must leave the stub without telemetry.
            using (var quiet = new PluginHarness())
            {
                quiet.Started().DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), quiet.Host, quiet.Host, quiet.Host);
                quiet.Provider.Dispose();
                Assert.Empty(quiet.WebKassa.Telemetry);
            }

            using var h = new PluginHarness();
            // The collector URL points at the stub's own port, because the stub accepts
            // /v1/metrics and /v1/traces on the same listener. The token must arrive as a Bearer
            // Authorization header.
            var register = h.Started(h.CashBoxSettings(("TelemetryCollectorUrl", "http://127.0.0.1:" + h.WebKassa.Port), ("TelemetryAuthToken", "t0ken")));
            register.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);
            h.Provider.Dispose();

            // Exactly one metrics export is expected. Contains searches its raw body for the
            // metric names.
            var metrics = Assert.Single(h.WebKassa.Telemetry, t => t.IsMetrics);
            Assert.Equal("Bearer t0ken", metrics.Header("Authorization"));
            Assert.True(metrics.Contains("webkassa.fiscalization.success"));
            Assert.True(metrics.Contains("webkassa.plugin.started"));
        }

        [Fact]
        public void Logging_FollowsTheLevelInTheSettings()
        {
            using (var h = new PluginHarness("Warn"))
            {
                h.Started();
                // At Warn level the INFO line for Start must not be written; at Debug, [DEBUG]
                // lines must appear.
                Assert.DoesNotContain(h.Host.LogLines, l => l.StartsWith("INFO") && l.Contains("WebKassaCashRegister.Start"));
            }

            using (var h = new PluginHarness("Debug"))
            {
                h.Started();
                Assert.Contains(h.Host.LogLines, l => l.Contains("[DEBUG]"));
            }
        }
    }
}
