/*
 * Adds the cashbox unique number to the properties inherited from BaseRequest.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record ZXReportRequest : BaseRequest
    {
        [JsonProperty("CashboxUniqueNumber")]
        public string CashboxUniqueNumber { get; set; }
    }
}
