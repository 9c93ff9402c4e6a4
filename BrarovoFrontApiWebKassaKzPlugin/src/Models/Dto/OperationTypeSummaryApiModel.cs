/*
 * Holds one operation type's report totals under fixed JSON names. PaymentsByTypes has no
 * initializer, so it stays null unless it is set or deserialized.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Итоги отчёта по одному типу операций.
    /// </summary>
    internal record OperationTypeSummaryApiModel
    {
        [JsonProperty("Count")]
        public int Count { get; set; }

        [JsonProperty("Taken")]
        public decimal Taken { get; set; }

        [JsonProperty("Change")]
        public decimal Change { get; set; }

        [JsonProperty("PaymentsByTypes")]
        public System.Collections.Generic.List<PaymentsByTypesApiModel> PaymentsByTypes { get; set; }
    }
}
