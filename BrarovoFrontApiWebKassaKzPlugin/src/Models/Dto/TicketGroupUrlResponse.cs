/*
 * Response body whose single ExternalLink string is read from JSON by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record TicketGroupUrlResponse
    {
        [JsonProperty("ExternalLink")]
        public string ExternalLink { get; set; }
    }
}
