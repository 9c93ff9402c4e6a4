using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Таблица PrepaymentFiscalOperation.
    /// Фискальные операции с типом Предоплата (отдельно от фискального чека).
    /// </summary>
    [Table(Name = "PrepaymentFiscalOperation")]
    internal class PrepaymentFiscalOperation
    {
        /// <summary>
        /// Id.
        /// </summary>
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        /// <summary>
        /// ExternalCheckNumber.
        /// </summary>
        [Column(Name = "ExternalCheckNumber")]
        public string ExternalCheckNumber { get; set; }
        
        /// <summary>
        /// Id заказа.
        /// </summary>
        [Column(Name = "OrderId")]
        public Guid? OrderId { get; set; }

        /// <summary>
        /// ChequeId.
        /// </summary>
        [Column(Name = "ChequeId")]
        public Guid? ChequeId { get; set; }
        
        /// <summary>
        /// PrepaymentId.
        /// </summary>
        [Column(Name = "PrepaymentId")]
        public Guid? PrepaymentId { get; set; }

        /// <summary>
        /// Нал оплата
        /// </summary>
        [Column(Name = "CashSum")]
        public decimal CashSum { get; set; } = 0;

        /// <summary>
        /// Безнал оплата
        /// </summary>
        [Column(Name = "CardSum")]
        public decimal CardSum { get; set; } = 0;
        
        /// <summary>
        /// ResultSum.
        /// </summary>
        [Column(Name = "ResultSum")]
        public decimal ResultSum { get; set; }

        /// <summary>
        /// Тип из <see cref="FiscalOperationFlowType"/>.
        /// </summary>
        [Column(Name = "FlowType")]
        public FiscalOperationFlowType FlowType { get; set; }

        /// <summary>
        /// Тип из <see cref="FiscalOperationProcessState"/>.
        /// </summary>
        [Column(Name = "ProcessState")]
        public FiscalOperationProcessState ProcessState { get; set; }
        
        /// <summary>
        /// Refund.
        /// </summary>
        [Column(Name = "IsRefund")]
        public bool IsRefund { get; set; }

        /// <summary>
        /// The prepayment cheque carried the order's items.
        /// </summary>
        [Column(Name = "ContainsOrderItems")]
        public bool ContainsOrderItems { get; set; }

        /// <summary>
        /// RequestBodyJson.
        /// </summary>
        [Column(Name = "RequestBodyJson", DataType = DataType.Text)]
        public string RequestBodyJson { get; set; }

        /// <summary>
        /// ResponseJson.
        /// </summary>
        [Column(Name = "ResponseJson", DataType = DataType.Text)]
        public string ResponseJson { get; set; }
        
        /// <summary>
        /// CreatedDateTime.
        /// </summary>
        [Column(Name = "CreatedDateTime")]
        public DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// UpdatedDateTime.
        /// </summary>
        [Column(Name = "UpdatedDateTime")]
        public DateTime UpdatedDateTime { get; set; }
    }
}
