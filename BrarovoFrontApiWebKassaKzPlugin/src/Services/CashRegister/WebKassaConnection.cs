namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    ///     Resolved WebKassa endpoint and key for a given mode.
    /// </summary>
    internal sealed class WebKassaConnection
    {
        /// <summary>
        /// The trailing slash keeps relative request paths under api/v4/ when combined with the
        /// base address.
        /// </summary>
        internal const string TestBaseUrl = "https://devkkm.webkassa.kz/api/v4/";
        internal const string ProductionBaseUrl = "https://api.webkassa.kz/api/v4/";

        private WebKassaConnection(string baseUrl, string apiKey)
        {
            BaseUrl = baseUrl;
            ApiKey = apiKey;
        }

        public string BaseUrl { get; }

        public string ApiKey { get; }

        /// <summary>
        /// The same flag picks both the URL and the key, so they always belong to the same mode.
        /// The WebKassaBaseUrl setting, when set, replaces the URL of either mode.
        /// </summary>
        public static WebKassaConnection Resolve(bool isTestMode)
            => new WebKassaConnection(
                string.IsNullOrWhiteSpace(Properties.Settings.Default.WebKassaBaseUrl)
                    ? (isTestMode ? TestBaseUrl : ProductionBaseUrl)
                    : Properties.Settings.Default.WebKassaBaseUrl,
                EmbeddedApiKeys.Get(isTestMode));
    }
}
