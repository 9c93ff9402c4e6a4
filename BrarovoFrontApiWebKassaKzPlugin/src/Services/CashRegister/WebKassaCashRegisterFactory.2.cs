/*
 * Supplies WebKassa cash registers to the front. The factory publishes a fixed code and name plus
 * default device settings, and Create builds a WebKassaCashRegister for a device in its own
 * dependency-injection scope. The default settings combine every public static field of
 * WebKassaKzPluginCashRegisterSettings, found by reflection, with a fixed line width, protocol
 * version, payment types and tax items. WebKassaKzPluginCashRegisterSettings also reads a saved
 * settings object by the same names the defaults were created with.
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
    /// <summary>
    /// Фабрика для создания экземпляров <see cref="WebKassaCashRegister"/>.
    /// </summary>
    internal sealed class WebKassaCashRegisterFactory : ICashRegisterFactory
    {
        private const string CashRegisterName = "WebKassa (KZ)";

        public string CodeName => CashRegisterName;
        public string FactoryCode => "ac06f933-3cd6-497b-8d14-f95b250a4300";
        public string Description => CashRegisterName;

        public DeviceSettings DefaultDeviceSettings { get; }

        private readonly IServiceProvider _serviceProvider;

        public WebKassaCashRegisterFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Built once, in the constructor, so the reflection scan runs only when the factory is
            // created.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            const int minSymbols = 42;
            const int maxSymbols = 64;
            const int defaultSymbols = 48;

            // GetFields with Public and Static returns the six Default fields of the settings
            // class. Each value is cast to DeviceSetting, so adding a public static field of
            // another type there would make this cast throw InvalidCastException and fail the
            // factory's constructor.
            var v2Settings = new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = typeof(WebKassaKzPluginCashRegisterSettings)
                    .GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Select(info => (DeviceSetting)info.GetValue(null))
                    .ToList()
            };
            // Line width defaults to 48 characters and is limited to 42 to 64 as an integer.
            v2Settings.Font0Width = new DeviceNumberSetting
            {
                Name = nameof(CashRegisterSettings.Font0Width),
                Value = defaultSymbols,
                Label = "Символов в строке",
                MaxValue = maxSymbols,
                MinValue = minSymbols,
                SettingKind = DeviceNumberSettingKind.Integer
            };
            v2Settings.OfdProtocolVersion = new DeviceCustomEnumSetting
            {
                Name = "OfdProtocolVersion",
                Label = "Версия ФФД",
                Values = new System.Collections.Generic.List<DeviceCustomEnumSettingValue>
                {
                    new DeviceCustomEnumSettingValue
                    {
                        // The only protocol version choice has an empty name and is marked as the
                        // default.
                        Name = string.Empty,
                        IsDefault = true,
                        Label = "Без ФФД"
                    }
                }
            };
            v2Settings.FiscalRegisterPaymentTypes = new System.Collections.Generic.List<FiscalRegisterPaymentType>
            {
                new FiscalRegisterPaymentType { Id = "0", Name = "Наличные" },
                new FiscalRegisterPaymentType { Id = "1", Name = "Банковская карта" },
                new FiscalRegisterPaymentType { Id = "4", Name = "Мобильный" }
            };
            v2Settings.FiscalRegisterTaxItems = new System.Collections.Generic.List<FiscalRegisterTaxItem>
            {
                new FiscalRegisterTaxItem("1", false, true, 16m, "16%"),
                new FiscalRegisterTaxItem("2", false, true, 0m, "0%"),
                new FiscalRegisterTaxItem("3", false, false, 0m, "БЕЗ НДС")
            };

            return v2Settings;
        }

        /// <summary>
        /// Each register gets a fresh scope, so scoped services are not shared between devices; the
        /// scope is handed to the register and is not disposed here.
        /// </summary>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var scope = _serviceProvider.CreateScope();
            var v2Plugin = new WebKassaCashRegister(deviceId, settings, scope);
            return v2Plugin;
        }
    }

    /// <summary>
    /// параметры драйвера в менеджерке ресторана
    /// </summary>
    public class WebKassaKzPluginCashRegisterSettings
    {
        private readonly CashRegisterSettings deviceSettings;

        public WebKassaKzPluginCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        /// <summary>
        /// Returns the first setting whose Name matches exactly, or null when none does. The cast
        /// throws InvalidCastException if a setting with that name has a different type. Lookup
        /// names come from nameof on the properties below, matching the Name given to each default
        /// field.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }
        
        /// <summary>
        /// Each property searches the list again on every access and returns the setting object
        /// rather than its value, so callers read Value themselves and must allow for null.
        /// </summary>
        public DeviceStringSetting Login => GetSetting<DeviceStringSetting>(nameof(Login));
        public DeviceStringSetting Password => GetSetting<DeviceStringSetting>(nameof(Password));
        public DeviceCustomEnumSetting Language => GetSetting<DeviceCustomEnumSetting>(nameof(Language));
        public DeviceStringSetting CashBoxUnitNo => GetSetting<DeviceStringSetting>(nameof(CashBoxUnitNo));
        public DeviceNumberSetting RequestTimeoutSeconds => GetSetting<DeviceNumberSetting>(nameof(RequestTimeoutSeconds));
        public DeviceBooleanSetting Host => GetSetting<DeviceBooleanSetting>(nameof(Host));

        public static readonly DeviceStringSetting DefaultLogin = new DeviceStringSetting
        {
            Name = nameof(Login),
            Label = nameof(Login),
            Value = string.Empty,
            MaxLength = 40
        };
        
        public static readonly DeviceStringSetting DefaultPassword = new DeviceStringSetting
        {
            Name = nameof(Password),
            Label = nameof(Password),
            Value = string.Empty,
            MaxLength = 40
        };
        
        /// <summary>
        /// Three print languages are keyed by culture names, with kz-KZ marked as the default.
        /// </summary>
        public static readonly DeviceCustomEnumSetting DefaultLanguage = new DeviceCustomEnumSetting
        {
            Name = nameof(Language),
            Label = "Язык печати",
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue("kz-KZ", "Казахский") { IsDefault = true },
                new DeviceCustomEnumSettingValue("ru-RU", "Русский"),
                new DeviceCustomEnumSettingValue("en-US", "Английский")
            }
        };
        
        /// <summary>
        /// Empty by default and limited to 11 characters.
        /// </summary>
        public static readonly DeviceStringSetting DefaultCashBoxUnitNo = new DeviceStringSetting
        {
            Name = nameof(CashBoxUnitNo),
            Label = "ЗНК",
            Value = string.Empty,
            MaxLength = 11
        };

        /// <summary>
        /// Timeout defaults to 15 seconds and is limited to 5 to 120 as an integer.
        /// </summary>
        public static readonly DeviceNumberSetting DefaultRequestTimeoutSeconds = new DeviceNumberSetting
        {
            Name = nameof(RequestTimeoutSeconds),
            Label = "Таймаут запроса (сек)",
            Value = 15,
            MinValue = 5,
            MaxValue = 120,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public static readonly DeviceBooleanSetting DefaultHost = new DeviceBooleanSetting
        {
            Name = nameof(Host),
            Label = "Режим теста",
            Value = false
        };
    }
}
