/*
 * Pairs a payment sum with an integer type code read from JSON; absent fields default to 0.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record PaymentsByTypesApiModel
    {
        [JsonProperty("Sum")]
        public decimal Sum { get; set; }

        [JsonProperty("Type")]
        public int Type { get; set; }
    }
}
