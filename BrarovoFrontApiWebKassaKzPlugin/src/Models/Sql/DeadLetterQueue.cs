/*
 * Maps one row of the DeadLetterQueue table through LinqToDB attributes. A row holds a queued web
 * request that ran out of attempts, with its method, URL, JSON request and response, last error
 * code and text, attempt count and time, and the order, cheque, prepayment and external check
 * number it belonged to. SourceRequestId, ErrorCode, LastAttemptDateTime and the identifiers are
 * nullable columns, so a row may lack them.
 */
using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Dead-letter: запросы очереди, исчерпавшие лимит попыток.
    /// </summary>
    [Table(Name = "DeadLetterQueue")]
    internal class DeadLetterQueue
    {
        /// <summary>
        /// Identity marks the key as generated by the database, so it is left unset on insert.
        /// </summary>
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [Column(Name = "CreatedDateTime")]
        public DateTime CreatedDateTime { get; set; }

        [Column(Name = "SourceRequestId")]
        public int? SourceRequestId { get; set; }

        [Column(Name = "MethodName")]
        public string MethodName { get; set; }

        [Column(Name = "Url")]
        public string Url { get; set; }

        [Column(Name = "RequestBodyJson")]
        public string RequestBodyJson { get; set; }

        [Column(Name = "ResponseJson")]
        public string ResponseJson { get; set; }

        [Column(Name = "ErrorCode")]
        public int? ErrorCode { get; set; }

        [Column(Name = "ErrorText")]
        public string ErrorText { get; set; }

        [Column(Name = "RetryCount")]
        public int RetryCount { get; set; }

        [Column(Name = "LastAttemptDateTime")]
        public DateTime? LastAttemptDateTime { get; set; }

        [Column(Name = "OrderId")]
        public Guid? OrderId { get; set; }

        [Column(Name = "ChequeId")]
        public Guid? ChequeId { get; set; }

        [Column(Name = "Refund")]
        public bool Refund { get; set; }

        [Column(Name = "PrepaymentId")]
        public Guid? PrepaymentId { get; set; }

        [Column(Name = "ExternalCheckNumber")]
        public string ExternalCheckNumber { get; set; }
    }
}
