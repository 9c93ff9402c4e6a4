/*
 * Four decimal totals for sell, buy and their returns, bound to same-named JSON keys; missing keys
 * stay 0.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

internal record NonNullableApiModel
{
    [JsonProperty("Sell")]
    public decimal Sell { get; set; }

    [JsonProperty("Buy")]
    public decimal Buy { get; set; }

    [JsonProperty("ReturnSell")]
    public decimal ReturnSell { get; set; }

    [JsonProperty("ReturnBuy")]
    public decimal ReturnBuy { get; set; }
}
