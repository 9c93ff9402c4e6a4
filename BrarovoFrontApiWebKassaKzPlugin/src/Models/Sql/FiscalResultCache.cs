/*
 * Maps a LinqToDB row caching a check-status result, identified by external check number and
 * cashbox unique number. It holds the fiscal check number, ticket links, shift, date text,
 * offline-mode flag and raw JSON response, plus the order, cheque and prepayment it relates to. No
 * uniqueness is declared on the identifying columns, so a lookup by them can match more than one
 * row.
 */
using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Кэш результатов CheckStatus по ExternalCheckNumber.
    /// </summary>
    [Table(Name = "FiscalResultCache")]
    internal class FiscalResultCache
    {
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [Column(Name = "ExternalCheckNumber")]
        public string ExternalCheckNumber { get; set; }

        [Column(Name = "CashboxUniqueNumber")]
        public string CashboxUniqueNumber { get; set; }

        /// <summary>
        /// Финальное состояние чека в WebKassa.
        /// </summary>
        [Column(Name = "IsFinal")]
        public bool IsFinal { get; set; }

        [Column(Name = "CheckNumber")]
        public string CheckNumber { get; set; }

        [Column(Name = "TicketUrl")]
        public string TicketUrl { get; set; }

        [Column(Name = "TicketPrintUrl")]
        public string TicketPrintUrl { get; set; }

        [Column(Name = "ShiftNumber")]
        public int? ShiftNumber { get; set; }

        /// <summary>
        /// Held as text exactly as stored, unlike CreatedDateTime and UpdatedDateTime, which are
        /// typed timestamps.
        /// </summary>
        [Column(Name = "DateTime")]
        public string DateTime { get; set; }

        [Column(Name = "OfflineMode")]
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Сырой ответ (JSON).
        /// </summary>
        [Column(Name = "ResponseJson")]
        public string ResponseJson { get; set; }

        [Column(Name = "OrderId")]
        public Guid? OrderId { get; set; }

        [Column(Name = "ChequeId")]
        public Guid? ChequeId { get; set; }

        [Column(Name = "Refund")]
        public bool Refund { get; set; }

        [Column(Name = "PrepaymentId")]
        public Guid? PrepaymentId { get; set; }

        /// <summary>
        /// CreatedDateTime and UpdatedDateTime are not nullable, so an insert that never sets them
        /// writes DateTime's default value.
        /// </summary>
        [Column(Name = "CreatedDateTime")]
        public DateTime CreatedDateTime { get; set; }

        [Column(Name = "UpdatedDateTime")]
        public DateTime UpdatedDateTime { get; set; }
    }
}
