/*
 * Carries one whole-cheque modifier under fixed JSON names. Unlike a position's percent,
 * TaxPercent here is a non-nullable int, so it cannot be null and is 0 when never set.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Скидка или наценка на весь чек.
    /// </summary>
    internal record CheckRequestTicketModifier
    {
        [JsonProperty("Sum")]
        public decimal Sum { get; set; }

        [JsonProperty("Text")]
        public string Text { get; set; }

        [JsonProperty("Type")]
        public EnumDiscountType Type { get; set; }

        [JsonProperty("TaxType")]
        public long TaxType { get; set; }

        [JsonProperty("TaxPercent")]
        public int TaxPercent { get; set; }

        [JsonProperty("Tax")]
        public decimal Tax { get; set; }
    }
}
