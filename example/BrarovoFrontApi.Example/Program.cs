using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.WebKassaKzPlugin;
using Brarovo.Front.Api.WebKassaKzPlugin.Properties;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Microsoft.Extensions.DependencyInjection;
using WebKassaStub;

// The host's part, played here: the plain host from stubs/ and the WebKassa stand-in on this machine.
var host = PluginContext.Reset();
host.DataStorageDirectory = Path.Combine(Path.GetTempPath(), "brarovo-example-" + Guid.NewGuid().ToString("N"));
using var webKassa = new WebKassaStubServer(WebKassaStubServer.FreePort(), Path.Combine(host.DataStorageDirectory, "webkassa-state.json"));
webKassa.Start();

Console.WriteLine("== The host loads the plug-in ==");
using (new EntryPoint())
{
    Console.WriteLine($"Shutdown: {host.ShutdownMessage}");
}

Console.WriteLine("== Behind the licence: the plug-in's own services and factory ==");
Settings.Default.WebKassaBaseUrl = webKassa.BaseUrl + "/api/v4/";
var services = new ServiceCollection();
EntryPoint.ConfigureServices(services);
var provider = services.BuildServiceProvider();
var factory = new WebKassaCashRegisterFactory(provider);

var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
var login = webKassa.Config.Logins[0];
settings.Settings = settings.Settings.Select(s => s.Name switch
{
    "Login" => new DeviceStringSetting { Name = s.Name, Value = login.Login },
    "Password" => new DeviceStringSetting { Name = s.Name, Value = login.Password },
    "CashBoxUnitNo" => new DeviceStringSetting { Name = s.Name, Value = webKassa.Config.Cashboxes[0].UniqueNumber },
    "TelemetryCollectorUrl" => new DeviceStringSetting { Name = s.Name, Value = webKassa.BaseUrl },
    _ => s
}).ToList();

var cashier = new User { Name = login.Name };
var orderId = Guid.NewGuid();
using (var register = factory.Create(Guid.NewGuid(), settings))
{
    register.Start();
    Console.WriteLine("== Open shift ==");
    register.DoOpenSession(new OpenSessionTask { CashierName = cashier.Name }, cashier, host);

    Console.WriteLine("== Sale: 2 x 1500 + 1 x 2000, paid 3000 in cash and 2000 by card ==");
    register.DoCheque(Sale(orderId, isRefund: false), host, host, host);

    Console.WriteLine("== X report ==");
    register.DoXReport(new XReportTask(), cashier, host);

    Console.WriteLine("== Pay in 10000, pay out 4000 ==");
    register.DoPayIn(new PayInTask { Sum = 10000m }, cashier, host);
    register.DoPayOut(new PayOutTask { Sum = 4000m }, cashier, host);

    Console.WriteLine("== Refund of the sale (the host's storno order points at the sale) ==");
    // The refund order links to the sale through StornedOrderId and is added to host.Orders, so
    // TryGetOrderById can find it.
    var refundOrder = new Order { StornedOrderId = orderId };
    host.Orders.Add(refundOrder);
    register.DoCheque(Sale(refundOrder.Id, isRefund: true), host, host, host);

    Console.WriteLine("== Z report ==");
    // host.CafeSession is never set in this program, so the Z report receives null.
    register.DoZReport(host.CafeSession, new ZReportTask(), cashier, host);
    register.Stop();
}

provider.Dispose(); // the last telemetry export
Console.WriteLine($"Printed documents: {host.PrintedDocuments.Count}; telemetry posts received: {webKassa.Telemetry.Count}");

// The lines total 2 x 1500 + 1 x 2000 = 5000, paid as 3000 in cash plus 2000 by card. The refund
// reuses the same lines and payments.
static ChequeTask Sale(Guid orderId, bool isRefund) => new ChequeTask
{
    OrderId = orderId,
    OrderNumber = 101,
    TableNumber = 5,
    IsRefund = isRefund,
    CashPayment = 3000m,
    CardPayments = { new ChequePayment { Sum = 2000m } },
    Sales =
    {
        new ChequeSale { ProductId = Guid.NewGuid(), Name = "Лагман", Amount = 2, Price = 1500m, TransferType = ChequeTransferType.Add },
        new ChequeSale { ProductId = Guid.NewGuid(), Name = "Чай", Amount = 1, Price = 2000m, TransferType = ChequeTransferType.Add }
    }
};
