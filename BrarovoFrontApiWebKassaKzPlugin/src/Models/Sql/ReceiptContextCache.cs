using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Кэш реквизитов кассы для секций чека (обновляется из Check и ZXReport).
    /// </summary>
    [Table(Name = "ReceiptContextCache")]
    internal sealed class ReceiptContextCache
    {
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        /// <summary>
        /// The mapping does not make this unique; Id is the only key, so one row per cashbox is not
        /// enforced here.
        /// </summary>
        [Column(Name = "CashboxUniqueNumber")]
        public string CashboxUniqueNumber { get; set; }

        [Column(Name = "PayloadJson")]
        public string PayloadJson { get; set; }

        [Column(Name = "UpdatedDateTime")]
        public DateTime UpdatedDateTime { get; set; }
    }
}
