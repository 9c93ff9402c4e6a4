/*
 * Maps one cashbox entry from the JSON returned by the cashbox service, with each Newtonsoft
 * property name matching its C# name; fields absent from the JSON keep their defaults.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record CashboxData
    {
        [JsonProperty("UniqueNumber")]
        public string UniqueNumber { get; set; }

        [JsonProperty("RegistrationNumber")]
        public string RegistrationNumber { get; set; }

        [JsonProperty("IdentificationNumber")]
        public string IdentificationNumber { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("IsOffline")]
        public bool IsOffline { get; set; }

        /// <summary>
        /// The status arrives as an enum, so Newtonsoft accepts either its number or its member
        /// name; a name matching no member fails deserialization.
        /// </summary>
        [JsonProperty("CurrentStatus")]
        public EnumCashboxCurrentStatus CurrentStatus { get; set; }

        /// <summary>
        /// Shift is an integer, so a missing value reads as 0.
        /// </summary>
        [JsonProperty("Shift")]
        public int Shift { get; set; }

        [JsonProperty("Description")]
        public string Description { get; set; }
    }
}
