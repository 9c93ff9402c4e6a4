/*
 * Registers the WebKassa (KZ) cash register type with the host by describing the device, building
 * its default settings once in the constructor and creating register instances on demand. The
 * default settings gather every public static setting declared on
 * WebKassaKzPluginCashRegisterSettings. They then add a character-width setting, a one-value
 * protocol version list, payment type codes and VAT groups. Create checks the settings and gives
 * each new register its own dependency-injection scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal sealed class WebKassaCashRegisterFactory : ICashRegisterFactory
    {
        private const string CashRegisterName = "WebKassa (KZ)";
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// CodeName and Description both return the same constant, so the code name and the shown
        /// description stay equal.
        /// </summary>
        public string CodeName => CashRegisterName;

        public string FactoryCode => "ac06f933-3cd6-497b-8d14-f95b250a4300";

        public string Description => CashRegisterName;

        public DeviceSettings DefaultDeviceSettings { get; }

        public WebKassaCashRegisterFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Built once per factory instance, and every read of DefaultDeviceSettings returns
            // this same object.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            // 48 characters per line is the starting value and lies inside the allowed 42..64
            // range below.
            var font0Width = 48;
            var paperWidthMaxValue = 64;
            var paperWidthMinValue = 42;

            // Settings takes every public static field of WebKassaKzPluginCashRegisterSettings by
            // reflection and casts it to DeviceSetting, so adding a public static field of another
            // type there makes this cast throw. The list holds the static instances themselves,
            // not copies.
            return new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = typeof(WebKassaKzPluginCashRegisterSettings).GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Select(info => (DeviceSetting)info.GetValue(null)).ToList(),
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = font0Width,
                    Label = "Символов в строке",
                    MaxValue = paperWidthMaxValue,
                    MinValue = paperWidthMinValue,
                    SettingKind = DeviceNumberSettingKind.Integer
                },
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = "Версия ФФД",
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue
                        {
                            Name = string.Empty,
                            IsDefault = true,
                            Label = "Без ФФД"
                        }
                    }
                },
                // WebKassa payment type codes: 0 = cash, 1 = card, 4 = mobile
                FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>
                {
                    new FiscalRegisterPaymentType { Id = "0", Name = "Наличные" },
                    new FiscalRegisterPaymentType { Id = "1", Name = "Банковская карта" },
                    new FiscalRegisterPaymentType { Id = "4", Name = "Мобильный" }
                },
                // WebKassa VAT groups
                FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>
                {
                    new FiscalRegisterTaxItem("1", false, true, 16, "16%"),
                    new FiscalRegisterTaxItem("2", false, true, 0, "0%"),
                    new FiscalRegisterTaxItem("3", false, false, 0, "БЕЗ НДС")
                }
            };
        }

        /// <summary>
        /// Null settings are rejected before a scope is created, so a failed call leaves no scope
        /// behind. The factory neither keeps nor disposes the new scope; it goes to the register
        /// together with the device id.
        /// </summary>
        public ICashRegister Create(System.Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var scope = _serviceProvider.CreateScope();
            return new WebKassaCashRegister(deviceId, settings, scope);
        }
    }
}
