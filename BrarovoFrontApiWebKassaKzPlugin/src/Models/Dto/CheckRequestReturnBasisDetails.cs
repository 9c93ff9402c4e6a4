/*
 * Names the original check that a return refers to, written under ReturnBasisDetails; DateTime is
 * a plain string, so its format depends entirely on the caller.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record CheckRequestReturnBasisDetails
    {
        [JsonProperty("DateTime")]
        public string DateTime { get; set; }

        [JsonProperty("Total")]
        public decimal Total { get; set; }

        [JsonProperty("CheckNumber")]
        public string CheckNumber { get; set; }

        [JsonProperty("RegistrationNumber")]
        public string RegistrationNumber { get; set; }

        [JsonProperty("IsOffline")]
        public bool IsOffline { get; set; }
    }
}
