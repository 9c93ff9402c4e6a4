/*
 * Describes a trade-operations summary as nested JSON records: revenue, a first-operation date
 * kept as a string, per-kind operation summaries, and deposit and withdrawal money movements, each
 * holding a count and an amount.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record TradeOperationsSummary
    {
        [JsonProperty("Revenue")]
        public decimal Revenue { get; set; }

        [JsonProperty("FirstOperationDate")]
        public string? FirstOperationDate { get; set; }

        /// <summary>
        /// Each nested summary stays null when its key is absent from the JSON.
        /// </summary>
        [JsonProperty("SellSummary")]
        public OperationTypeSummaryApiModel? SellSummary { get; set; }

        [JsonProperty("BuySummary")]
        public OperationTypeSummaryApiModel? BuySummary { get; set; }

        [JsonProperty("ReturnSellSummary")]
        public OperationTypeSummaryApiModel? ReturnSellSummary { get; set; }

        [JsonProperty("ReturnBuySummary")]
        public OperationTypeSummaryApiModel? ReturnBuySummary { get; set; }

        [JsonProperty("MoneyOperationSummary")]
        public MoneyOperation? MoneyOperationSummary { get; set; }
    }

    internal record MoneyOperation
    {
        [JsonProperty("Deposit")]
        public MoneyOperationSummary? Deposit { get; set; }

        /// <summary>
        /// The JSON key is spelled "WithDrawal" while the property is Withdrawal; JsonProperty
        /// carries the mapping.
        /// </summary>
        [JsonProperty("WithDrawal")]
        public MoneyOperationSummary? Withdrawal { get; set; }
    }

    internal record MoneyOperationSummary
    {
        [JsonProperty("Count")]
        public int Count { get; set; }

        [JsonProperty("Amount")]
        public decimal Amount { get; set; }
    }
}
