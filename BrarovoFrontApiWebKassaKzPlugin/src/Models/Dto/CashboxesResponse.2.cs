/*
 * Wraps the cashbox list; if the List key is missing, List stays null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record CashboxesResponse
    {
        [JsonProperty("List")]
        public List<CashboxData> List { get; set; }
    }
}
