/*
 * Derives from ZXReportRequest, so its JSON also carries CashboxUniqueNumber and BaseRequest's
 * properties.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record TicketPrintFormatRequest : ZXReportRequest
    {
        [JsonProperty("ExternalCheckNumber")]
        public string ExternalCheckNumber { get; set; }
        /// <summary>
        /// Sent as a plain integer, and no range is checked here.
        /// </summary>
        [JsonProperty("PaperKind")]
        public int PaperKind { get; set; }
    }
}
