using System.Configuration;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Properties
{
    /// <summary>
    /// Настройки плагина из конфигурации хоста (секция userSettings, см. app.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Минимальный уровень журнала: Trace, Debug, Info, Warn, Error или Fatal.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Info")]
        public string LogLevel
        {
            get => (string)this[nameof(LogLevel)];
            set => this[nameof(LogLevel)] = value;
        }

        /// <summary>
        /// Адрес WebKassa на этой машине (например, http://127.0.0.1:5080/api/v4/). Пустой - адреса
        /// WebKassa из WebKassaConnection.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WebKassaBaseUrl
        {
            get => (string)this[nameof(WebKassaBaseUrl)];
            set => this[nameof(WebKassaBaseUrl)] = value;
        }
    }
}
