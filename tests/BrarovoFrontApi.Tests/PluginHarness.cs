/*
 * Builds a separate plug-in environment for each test. The constructor resets the plug-in context
 * and makes a unique temp folder holding a data directory. It then starts a WebKassaStubServer on
 * a free port, points the plug-in's global settings at it, and builds the service provider and
 * factory from EntryPoint.ConfigureServices. Tests take settings, registers, the cash box database
 * and ready-made cheque tasks from the harness. Dispose tears everything down, restores the global
 * settings and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin;
using PluginSettings = Brarovo.Front.Api.WebKassaKzPlugin.Properties.Settings;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using Microsoft.Extensions.DependencyInjection;
using WebKassaStub;

namespace BrarovoFrontApi.Tests
{
    /// <summary>
    /// Plays the host's part behind the licence: a fresh plain host, the WebKassa stand-in on a free
    /// port, the plug-in's services from EntryPoint.ConfigureServices and its factory.
    /// </summary>
    internal sealed class PluginHarness : IDisposable
    {
        /// <summary>
        /// Every register made through Register is kept here so Dispose can dispose it before the
        /// provider it was built from.
        /// </summary>
        private readonly List<WebKassaCashRegister> _registers = new List<WebKassaCashRegister>();

        public PluginHarness(string logLevel = "Info")
        {
            Host = PluginContext.Reset();
            Folder = Path.Combine(Path.GetTempPath(), "brarovo-tests", Guid.NewGuid().ToString("N"));
            // The data directory is named like the plug-in's 2.0.0 folder, matching the
            // prefix-plus-version folders the database resolver works with. It sits in a folder
            // unique to this harness, so tests never share database files.
            Host.DataStorageDirectory = Directory.CreateDirectory(Path.Combine(Folder, "Brarovo.Front.Api.WebKassaKzPlugin.2.0.0")).FullName;
            WebKassa = new WebKassaStubServer(WebKassaStubServer.FreePort(), Path.Combine(Folder, "webkassa.json")) { Log = null };
            WebKassa.Start();
            // PluginSettings.Default is process-wide, so these values are set before
            // ConfigureServices builds the services and are put back to their defaults in Dispose.
            PluginSettings.Default.WebKassaBaseUrl = WebKassa.BaseUrl + "/api/v4/";
            PluginSettings.Default.LogLevel = logLevel;
            var services = new ServiceCollection();
            EntryPoint.ConfigureServices(services);
            Provider = services.BuildServiceProvider();
            Factory = new WebKassaCashRegisterFactory(Provider);
        }

        public PlainHost Host { get; }
        public string Folder { get; }
        public WebKassaStubServer WebKassa { get; }
        public ServiceProvider Provider { get; }
        public WebKassaCashRegisterFactory Factory { get; }

        /// <summary>Default settings with the stand-in's login, password and cash box; values override by name.</summary>
        public CashRegisterSettings CashBoxSettings(params (string Name, object Value)[] values)
        {
            // The defaults use the stub server's first login and first cash box. Database resolves
            // its file from the same first cash box.
            var login = WebKassa.Config.Logins[0];
            var all = new Dictionary<string, object>
            {
                ["Login"] = login.Login, ["Password"] = login.Password,
                ["CashBoxUnitNo"] = WebKassa.Config.Cashboxes[0].UniqueNumber, ["TelemetryCollectorUrl"] = ""
            };
            // Overrides are matched by setting name. A name with no default setting of that name
            // is ignored, and a later duplicate wins.
            foreach (var (name, value) in values) all[name] = value;
            // A new factory builds a new settings object; the setting objects themselves are shared defaults.
            var settings = (CashRegisterSettings)new WebKassaCashRegisterFactory(Provider).DefaultDeviceSettings;
            // Each overridden setting is replaced by a new object of the same kind rather than
            // changed in place. v must fit the kind: a bool for a boolean, anything
            // Convert.ToDecimal accepts for a number, otherwise a string. For a custom enum, the
            // value whose Name equals v becomes the default, and numbers keep their MinValue,
            // MaxValue and SettingKind.
            settings.Settings = settings.Settings.Select(s => !all.TryGetValue(s.Name, out var v) ? s : s switch
            {
                DeviceBooleanSetting _ => new DeviceBooleanSetting { Name = s.Name, Value = (bool)v },
                DeviceNumberSetting n => new DeviceNumberSetting { Name = s.Name, Value = Convert.ToDecimal(v), MinValue = n.MinValue, MaxValue = n.MaxValue, SettingKind = n.SettingKind },
                DeviceCustomEnumSetting e => new DeviceCustomEnumSetting { Name = s.Name, Values = e.Values.Select(x => new DeviceCustomEnumSettingValue(x.Name, x.Label) { IsDefault = x.Name == (string)v }).ToList() },
                _ => (DeviceSetting)new DeviceStringSetting { Name = s.Name, Value = (string)v }
            }).ToList();
            return settings;
        }

        public WebKassaCashRegister Register(CashRegisterSettings settings = null)
        {
            // Each register gets a new Guid and, when no settings are passed, the default cash box
            // settings.
            var register = (WebKassaCashRegister)Factory.Create(Guid.NewGuid(), settings ?? CashBoxSettings());
            _registers.Add(register);
            return register;
        }

        public WebKassaCashRegister Started(CashRegisterSettings settings = null)
        {
            var register = Register(settings);
            // Start runs right after creation; a test that needs an unstarted register uses
            // Register instead.
            register.Start();
            return register;
        }

        /// <summary>
        /// Opens the SQLite file the plug-in resolves for the first cash box in the host's data
        /// directory, so tests can seed or inspect what a register writes. The caller disposes the
        /// returned context.
        /// </summary>
        public DbContext Database() => DbContext.OpenFile(
            Provider.GetRequiredService<IPluginLogger>(),
            SqliteDatabasePathResolver.Resolve(Host.DataStorageDirectory, WebKassa.Config.Cashboxes[0].UniqueNumber));

        public static ChequeTask Cheque(Guid orderId, decimal cash, decimal card = 0m, bool refund = false, params Guid[] prepaymentIds)
        {
            // OrderNumber is fixed at 7. The single sale is priced at cash + card so the payments
            // cover it exactly; for example, cash 500 and card 200 give one sale at 700.
            var task = new ChequeTask { OrderId = orderId, OrderNumber = 7, IsRefund = refund, CashPayment = cash, PrepaymentIds = prepaymentIds.ToList() };
            // A card payment entry is added only for a positive card sum.
            if (card > 0) task.CardPayments.Add(new ChequePayment { Sum = card });
            task.Sales.Add(new ChequeSale { ProductId = Guid.NewGuid(), Name = "Плов", Amount = 1, Price = cash + card, TransferType = ChequeTransferType.Add });
            return task;
        }

        public void Dispose()
        {
            // Registers go first, before the provider whose services they use, and then the stub
            // server. Settings return to their defaults, and the folder with the databases and the
            // stub's file is deleted last.
            foreach (var register in _registers) register.Dispose();
            Provider.Dispose();
            WebKassa.Dispose();
            PluginSettings.Default.WebKassaBaseUrl = "";
            PluginSettings.Default.LogLevel = "Info";
            Directory.Delete(Folder, recursive: true);
        }
    }
}
