/*
 * Maps rows of the RequestCache table through LinqToDB attributes. Each row holds a stored request
 * (method name, URL, JSON body) with its sent flag, attempt count and last attempt time. It can
 * also hold optional links to an order, a cheque or a prepayment.
 */
using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
	[Table(Name = "RequestCache")]
	class RequestCache
	{
		/// <summary>
		/// Identity means the database generates Id on insert, so callers do not set it for new
		/// rows.
		/// </summary>
		[Column(Name = "Id")]
		[PrimaryKey, Identity]
		public int Id { get; set; }

		[Column(Name = "CreatedDateTime")] 
		public DateTime CreatedDateTime { get; set; }

		[Column(Name = "IsSent")] 
		public bool IsSent { get; set; }

		[Column(Name = "CorrelationId")] 
		public string CorrelationId { get; set; }

		[Column(Name = "MethodName")] 
		public string MethodName { get; set; }

		[Column(Name = "Url")] 
		public string Url { get; set; }

		[Column(Name = "RequestBodyJson")] 
		public string RequestBodyJson { get; set; }

		/// <summary>
		/// These three Guid columns are nullable, so a row may carry any or none of these
		/// references.
		/// </summary>
		[Column(Name = "OrderId")] 
		public Guid? OrderId { get; set; }

		[Column(Name = "ChequeId")] 
		public Guid? ChequeId { get; set; }

		[Column(Name = "Refund")] 
		public bool Refund { get; set; }

		[Column(Name = "PrepaymentId")] 
		public Guid? PrepaymentId { get; set; }

		[Column(Name = "FlowType")] 
		public FiscalOperationFlowType? FlowType { get; set; }

		[Column(Name = "RetryCount")] 
		public int RetryCount { get; set; }

		[Column(Name = "LastAttemptDateTime")] 
		public DateTime? LastAttemptDateTime { get; set; }
	}
}
