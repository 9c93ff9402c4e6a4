/*
 * Resolves printed receipt captions for Kazakh, Russian or English from the assembly's resource
 * tables, and can also produce a caption in two languages at once. The constructor turns a
 * language code into a primary language and an optional second one. Every caption property goes
 * through Get, which looks up the key in the primary culture and, in bilingual mode, joins the
 * result with the second culture's text. A missing or empty resource falls back to the key name,
 * so a caption is never null. Culture exposes the CultureInfo of the primary language.
 */
using System.Globalization;
using System.Resources;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Localized fiscal receipt labels for WebKassa print markup.
    /// </summary>
    internal sealed class ReceiptLabels
    {
        /// <summary>
        /// All instances share this manager; GetString falls back through parent and neutral
        /// cultures before giving null.
        /// </summary>
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("Brarovo.Front.Api.WebKassaKzPlugin.Resources.Receipts.ReceiptLabels", typeof(ReceiptLabels).Assembly);

        /// <summary>
        /// After construction this is always "kz", "ru" or "en", and it picks the culture for every
        /// lookup.
        /// </summary>
        private readonly string _language;
        /// <summary>
        /// Set only for the two combined codes; when it is set, every caption is printed in two
        /// languages.
        /// </summary>
        private readonly string _second;

        public ReceiptLabels(string language)
        {
            // The combined codes are matched here first, because Normalize would turn them into
            // Kazakh alone.
            switch (language)
            {
                case "kk-ru":
                    _language = "kz";
                    _second = "ru";
                    break;
                case "kk-en":
                    _language = "kz";
                    _second = "en";
                    break;
                // Any other value goes through Normalize, including null.
                default:
                    _language = Normalize(language);
                    _second = null;
                    break;
            }
        }

        /// <summary>
        /// Also true in both bilingual modes, since Kazakh is the primary language there.
        /// </summary>
        public bool IsKazakh => _language == "kz";

        /// <summary>
        /// Reflects only the primary language; the second language of a bilingual instance has no
        /// effect here. The default branch serves "ru".
        /// </summary>
        public CultureInfo Culture
        {
            get
            {
                switch (_language)
                {
                    case "kz": return CultureInfo.GetCultureInfo("kk-KZ");
                    case "en": return CultureInfo.GetCultureInfo("en-US");
                    default: return CultureInfo.GetCultureInfo("ru-RU");
                }
            }
        }

        public string IinBin => Get("IinBin");
        public string Msn => Get("Msn");
        public string Crn => Get("Crn");
        public string Time => Get("Time");
        public string ChequeNo => Get("ChequeNo");
        public string OrderNo => Get("OrderNo");
        public string Table => Get("Table");
        public string Total => Get("Total");
        public string Fdo => Get("Fdo");
        public string CheckSite => Get("CheckSite");
        public string Fs => Get("Fs");
        public string FiscalReceipt => Get("FiscalReceipt");
        public string Offline => Get("Offline");

        public string Sale => Get("Sale");
        public string Purchase => Get("Purchase");
        public string SaleReturn => Get("SaleReturn");
        public string PurchaseReturn => Get("PurchaseReturn");
        public string Refund => Get("Refund");

        public string Operation => Get("Operation");

        public string Gtin => Get("Gtin");
        public string Ntin => Get("Ntin");
        public string Discount => Get("Discount");
        public string Markup => Get("Markup");
        public string Prepayment => Get("Prepayment");
        public string Mark => Get("Mark");
        public string Unit => Get("Unit");
        public string UnitCode => Get("UnitCode");

        public string CheckAfterOfd => Get("CheckAfterOfd");
        public string ExternalNo => Get("ExternalNo");
        public string IncompleteRequisites => Get("IncompleteRequisites");

        public string ReportZ => Get("ReportZ");
        public string ReportX => Get("ReportX");
        public string WithReset => Get("WithReset");
        public string WithoutReset => Get("WithoutReset");
        public string ShiftPeriod => Get("ShiftPeriod");
        public string ShiftNo => Get("ShiftNo");
        public string NonNullableStart => Get("NonNullableStart");
        public string NonNullableEnd => Get("NonNullableEnd");
        public string ChequesSale => Get("ChequesSale");
        public string ChequesReturnSale => Get("ChequesReturnSale");
        public string ChequesBuy => Get("ChequesBuy");
        public string ChequesReturnBuy => Get("ChequesReturnBuy");
        public string NoOperations => Get("NoOperations");
        public string ChequeCount => Get("ChequeCount");
        public string Sum => Get("Sum");
        public string Cash => Get("Cash");
        public string Card => Get("Card");
        public string CardsTotal => Get("CardsTotal");
        public string Change => Get("Change");
        public string Mobile => Get("Mobile");
        /// <summary>
        /// The format runs after Get has joined the two languages, so a "{0}" in each half gets the
        /// same number. If the key is missing, Get returns the bare key, which has no placeholder,
        /// and the number is dropped.
        /// </summary>
        public string PaymentType(int type) => string.Format(Get("PaymentTypeN"), type);
        public string Sales => Get("Sales");
        public string Purchases => Get("Purchases");
        public string SalesReturns => Get("SalesReturns");
        public string PurchasesReturns => Get("PurchasesReturns");
        public string PutMoney => Get("PutMoney");
        public string TakeMoney => Get("TakeMoney");
        public string CashInBox => Get("CashInBox");
        public string Revenue => Get("Revenue");
        public string ControlSum => Get("ControlSum");

        public string Cashier => Get("Cashier");
        public string VatSeries => Get("VatSeries");
        public string Series => Get("Series");
        /// <summary>
        /// Same pattern as PaymentType: a rate of 12 fills every "{0}" in the resolved, possibly
        /// bilingual, text.
        /// </summary>
        public string VatIncl(int rate) => string.Format(Get("VatIncl"), rate);

        private string Get(string key)
        {
            if (_second == null)
            {
                return GetSingle(_language, key);
            }

            var primary = GetSingle(_language, key);
            var secondary = GetSingle(_second, key);
            // Trailing colons are trimmed from the primary text only, so a primary "A:" and a
            // secondary "B:" give "A/B:", with a single colon at the end.
            return primary.TrimEnd(':') + "/" + secondary;
        }

        // The key itself is returned if no value is found.
        private static string GetSingle(string lang, string key)
        {
            var value = ResourceManager.GetString(key, CultureOf(lang));
            // An empty resource also counts as missing, so a gap prints the key, for example
            // "Total", rather than a blank caption.
            return string.IsNullOrEmpty(value) ? key : value;
        }

        /// <summary>
        /// Uses the same mapping as Culture, but for any given language code, such as the second
        /// language.
        /// </summary>
        private static CultureInfo CultureOf(string lang)
        {
            switch (lang)
            {
                case "kz": return CultureInfo.GetCultureInfo("kk-KZ");
                case "en": return CultureInfo.GetCultureInfo("en-US");
                default: return CultureInfo.GetCultureInfo("ru-RU");
            }
        }

        /// <summary>
        /// Only these four full codes are recognised, and the match is case-sensitive.
        /// </summary>
        private static string Normalize(string language)
        {
            switch (language)
            {
                case "kk-KZ":
                    return "kz";
                case "kz-KZ":
                    return "kz";
                case "ru-RU":
                    return "ru";
                case "en-US":
                    return "en";
                // The fallback here is Kazakh, whereas the default branch of Culture and CultureOf
                // is Russian.
                default:
                    return "kz";
            }
        }
    }
}
