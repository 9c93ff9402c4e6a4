/*
 * Request body holding one ExternalLinkId, written to JSON under that exact name.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record TicketGroupUrlRequest
    {
        [JsonProperty("ExternalLinkId")]
        public string ExternalLinkId { get; set; }
    }
}
