using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Ofd is a class, not a record, so record equality compares it by reference.
    /// </summary>
    internal record MoneyOperationResponseCashbox
    {
        [JsonProperty("UniqueNumber")]
        public string UniqueNumber { get; set; }
        [JsonProperty("RegistrationNumber")]
        public string RegistrationNumber { get; set; }
        [JsonProperty("IdentityNumber")]
        public string IdentityNumber { get; set; }
        [JsonProperty("Address")]
        public string Address { get; set; }
        [JsonProperty("AddressKz")]
        public string AddressKz { get; set; }
        /// <summary>
        /// Stays null when the response omits Ofd, so check it before use.
        /// </summary>
        [JsonProperty("Ofd")]
        public MoneyOperationResponseOfd Ofd { get; set; }
    }

    /// <summary>
    /// Code is a non-nullable long: if absent it stays 0, and a JSON null fails deserialization.
    /// </summary>
    public class MoneyOperationResponseOfd
    {
        /// <summary>
        /// Наименование ОФД
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; set; }
        /// <summary>
        /// Наименование ОФД на кахахском языке
        /// </summary>
        [JsonProperty("NameKz")]
        public string NameKz { get; set; }
        /// <summary>
        /// Наименование ОФД на английском языке
        /// </summary>
        [JsonProperty("NameEn")]
        public string NameEn { get; set; }
        /// <summary>
        /// Интернет-адрес для HTML - представления чека
        /// </summary>
        [JsonProperty("Host")]
        public string Host { get; set; }
        /// <summary>
        /// Код ОФД
        /// </summary>
        [JsonProperty("Code")]
        public long Code { get; set; }
    }
}
