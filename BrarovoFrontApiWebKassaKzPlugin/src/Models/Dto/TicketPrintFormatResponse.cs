/*
 * Response body parsed from JSON into a list of lines, each with order, type, value and style.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record TicketPrintFormatResponse
    {
        /// <summary>
        /// Null if the JSON has no Lines, and list order follows the JSON array rather than Order.
        /// </summary>
        [JsonProperty("Lines")]
        public List<TicketPrintFormatLine> Lines { get; set; }
    }

    internal record TicketPrintFormatLine
    {
        [JsonProperty("Order")]
        public int Order { get; set; }
        [JsonProperty("Type")]
        public int Type { get; set; }
        [JsonProperty("Value")]
        public string Value { get; set; }
        [JsonProperty("Style")]
        public int Style { get; set; }
    }
}
