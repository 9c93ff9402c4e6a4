/*
 * Describes one cheque position as Newtonsoft.Json writes and reads it. Each property is bound to
 * a fixed JSON name by JsonProperty, so renaming a C# property keeps the wire format unchanged,
 * while editing a JsonProperty string changes it.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Позиция чека.
    /// </summary>
    internal record CheckRequestPosition
    {
        [JsonProperty("PositionName")]
        public string PositionName { get; set; }

        [JsonProperty("PositionCode")]
        public string PositionCode { get; set; }

        [JsonProperty("Count")]
        public decimal Count { get; set; }

        [JsonProperty("Price")]
        public decimal Price { get; set; }

        [JsonProperty("TaxType")]
        public long TaxType { get; set; }

        /// <summary>
        /// Nullable, unlike the ticket modifier's TaxPercent, so a position can carry no percent at
        /// all. Whether a null is written out depends on the serializer settings in use.
        /// </summary>
        [JsonProperty("TaxPercent")]
        public int? TaxPercent { get; set; }

        [JsonProperty("Tax")]
        public decimal Tax { get; set; }

        [JsonProperty("Discount")]
        public decimal Discount { get; set; }

        [JsonProperty("Markup")]
        public decimal Markup { get; set; }

        [JsonProperty("UnitCode")]
        public int UnitCode { get; set; }

        [JsonProperty("WarehouseType")]
        public EnumWarehouseType WarehouseType { get; set; }

        [JsonProperty("Mark")]
        public string Mark { get; set; }

        /// <summary>
        /// The JSON names GTIN and NTIN differ from the C# names Gtin and Ntin in case, and the
        /// attributes keep the upper-case form on the wire.
        /// </summary>
        [JsonProperty("GTIN")]
        public string Gtin { get; set; }

        [JsonProperty("NTIN")]
        public string Ntin { get; set; }
    }
}
