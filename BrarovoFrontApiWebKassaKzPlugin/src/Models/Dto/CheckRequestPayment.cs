using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Оплата чека; PaymentType - код типа оплаты строкой. Равенство по значению: оплаты лежат в HashSet.
    /// </summary>
    internal record CheckRequestPayment
    {
        [JsonProperty("Sum")]
        public decimal Sum { get; set; }

        [JsonProperty("PaymentType")]
        public string PaymentType { get; set; }
    }
}
