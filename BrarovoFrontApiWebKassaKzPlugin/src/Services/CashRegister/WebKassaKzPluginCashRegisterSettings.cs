/*
 * Declares the WebKassa-specific device settings in two forms. Public static default objects are
 * collected by the factory through reflection into a device's setting list. Instance properties
 * look those same settings up by name in a given CashRegisterSettings. Each default's Name is the
 * nameof of its matching property, and that match is what lets the property find it again. The
 * settings cover backend login and password, print and report languages, receipt template and
 * NTIN/GTIN printing, the ЗНК field, request timeout, a test-mode switch and telemetry export
 * options.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    public class WebKassaKzPluginCashRegisterSettings
    {
        /// <summary>
        /// Source of every lookup. The constructor stores it without a null check, so a null here
        /// fails only on the first property read.
        /// </summary>
        private readonly CashRegisterSettings deviceSettings;

        public WebKassaKzPluginCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        // Backend credentials.
        public static readonly DeviceStringSetting DefaultLogin = new DeviceStringSetting
        {
            Name = nameof(Login),
            Label = "Login",
            Value = string.Empty,
            MaxLength = 40
        };

        /// <summary>
        /// Same shape as DefaultLogin: empty by default and capped at 40 characters.
        /// </summary>
        public static readonly DeviceStringSetting DefaultPassword = new DeviceStringSetting
        {
            Name = nameof(Password),
            Label = "Password",
            Value = string.Empty,
            MaxLength = 40
        };

        /// <summary>
        /// These properties return the entry stored in the device list, not the static default, so
        /// a device's own values show here; a name with no entry gives null.
        /// </summary>
        public DeviceStringSetting Login => GetSetting<DeviceStringSetting>(nameof(Login));
        public DeviceStringSetting Password => GetSetting<DeviceStringSetting>(nameof(Password));

        // Print language.
        public static readonly DeviceCustomEnumSetting DefaultLanguage = new DeviceCustomEnumSetting
        {
            Name = nameof(Language),
            Label = "Язык печати",
            IsList = true,
            Values = new System.Collections.Generic.List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue("kk-ru", "Казахский/Русский") { IsDefault = true },
                new DeviceCustomEnumSettingValue("kk-en", "Казахский/Английский"),
                new DeviceCustomEnumSettingValue("kk-KZ", "Казахский"),
                new DeviceCustomEnumSettingValue("ru-RU", "Русский"),
                new DeviceCustomEnumSettingValue("en-US", "Английский")
            }
        };

        /// <summary>
        /// Language offers five print languages with kk-ru marked default, while ReportLanguage
        /// below offers three with ru-RU marked default.
        /// </summary>
        public DeviceCustomEnumSetting Language => GetSetting<DeviceCustomEnumSetting>(nameof(Language));

        // Print language of reports.
        public static readonly DeviceCustomEnumSetting DefaultReportLanguage = new DeviceCustomEnumSetting
        {
            Name = nameof(ReportLanguage),
            Label = "Язык печати отчётов",
            IsList = true,
            Values = new System.Collections.Generic.List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue("kk-KZ", "Казахский"),
                new DeviceCustomEnumSettingValue("ru-RU", "Русский") { IsDefault = true },
                new DeviceCustomEnumSettingValue("en-US", "Английский")
            }
        };

        public DeviceCustomEnumSetting ReportLanguage => GetSetting<DeviceCustomEnumSetting>(nameof(ReportLanguage));

        // Use the compact receipt template.
        public static readonly DeviceBooleanSetting DefaultUseShortReceiptTemplate = new DeviceBooleanSetting
        {
            Name = nameof(UseShortReceiptTemplate),
            Label = "Компактный шаблон чека",
            Value = true
        };

        public DeviceBooleanSetting UseShortReceiptTemplate => GetSetting<DeviceBooleanSetting>(nameof(UseShortReceiptTemplate));

        // Print NTIN/GTIN codes.
        public static readonly DeviceBooleanSetting DefaultUsePrintNtinGtin = new DeviceBooleanSetting
        {
            Name = nameof(UsePrintNtinGtin),
            Label = "Печатать NTIN/GTIN",
            Value = true
        };

        public DeviceBooleanSetting UsePrintNtinGtin => GetSetting<DeviceBooleanSetting>(nameof(UsePrintNtinGtin));

        /// <summary>
        ///     Кассовый знак (unit number).
        /// </summary>
        public static readonly DeviceStringSetting DefaultCashBoxUnitNo = new DeviceStringSetting
        {
            Name = nameof(CashBoxUnitNo),
            Label = "ЗНК",
            Value = string.Empty,
            MaxLength = 11
        };

        /// <summary>
        /// ЗНК starts empty and is capped at 11 characters.
        /// </summary>
        public DeviceStringSetting CashBoxUnitNo => GetSetting<DeviceStringSetting>(nameof(CashBoxUnitNo));

        /// <summary>
        ///     Per-request HTTP timeout in seconds (5..120). Default 15 s.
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

        public DeviceNumberSetting RequestTimeoutSeconds => GetSetting<DeviceNumberSetting>(nameof(RequestTimeoutSeconds));

        /// <summary>
        /// Boolean, off by default; its label marks it as the test-mode switch.
        /// </summary>
        public static readonly DeviceBooleanSetting DefaultHost = new DeviceBooleanSetting
        {
            Name = nameof(Host),
            Label = "Режим теста",
            Value = false
        };

        public DeviceBooleanSetting Host => GetSetting<DeviceBooleanSetting>(nameof(Host));

        public static readonly DeviceStringSetting DefaultTelemetryCollectorUrl = new DeviceStringSetting
        {
            Name = nameof(TelemetryCollectorUrl),
            Label = "URL коллектора телеметрии",
            Value = "https://telemetry.collector.example",
            MaxLength = 2000
        };

        public DeviceStringSetting TelemetryCollectorUrl => GetSetting<DeviceStringSetting>(nameof(TelemetryCollectorUrl));

        /// <summary>
        /// Unlike the other string defaults, this one starts as null rather than an empty string,
        /// so readers of its Value must handle null.
        /// </summary>
        public static readonly DeviceStringSetting DefaultTelemetryAuthToken = new DeviceStringSetting
        {
            Name = nameof(TelemetryAuthToken),
            Label = "Токен коллектора телеметрии",
            Value = null,
            MaxLength = 2000
        };

        public DeviceStringSetting TelemetryAuthToken => GetSetting<DeviceStringSetting>(nameof(TelemetryAuthToken));

        /// <summary>
        /// Metrics collection is on by default, while trace collection below is off.
        /// </summary>
        public static readonly DeviceBooleanSetting DefaultTelemetryCollectMetrics = new DeviceBooleanSetting
        {
            Name = nameof(TelemetryCollectMetrics),
            Label = "Собирать метрики телеметрии",
            Value = true
        };

        public DeviceBooleanSetting TelemetryCollectMetrics => GetSetting<DeviceBooleanSetting>(nameof(TelemetryCollectMetrics));

        public static readonly DeviceBooleanSetting DefaultTelemetryCollectTraces = new DeviceBooleanSetting
        {
            Name = nameof(TelemetryCollectTraces),
            Label = "Собирать трассировки телеметрии",
            Value = false
        };

        public DeviceBooleanSetting TelemetryCollectTraces => GetSetting<DeviceBooleanSetting>(nameof(TelemetryCollectTraces));

        /// <summary>
        /// Export interval in minutes: default 60, allowed from 1 to 1440, which is one day.
        /// </summary>
        public static readonly DeviceNumberSetting DefaultTelemetryExportInterval = new DeviceNumberSetting
        {
            Name = nameof(TelemetryExportInterval),
            Label = "Интервал отправки метрик (мин)",
            Value = 60,
            MinValue = 1,
            MaxValue = 1440,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        public DeviceNumberSetting TelemetryExportInterval => GetSetting<DeviceNumberSetting>(nameof(TelemetryExportInterval));

        /// <summary>
        /// Linear search by Name in the device list. FirstOrDefault takes the first match if a name
        /// repeats and returns null when none matches. The cast throws InvalidCastException if the
        /// setting stored under that name has another type, and a null Settings list makes
        /// FirstOrDefault throw ArgumentNullException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
            => (T)deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
    }
}
