namespace Brarovo.Front.Api.WebKassaKzPlugin.Models
{
    /// <summary>
    /// Этап фискальной операции по заказу; хранится числом в базе.
    /// </summary>
    internal enum FiscalOperationFlowType
    {
        FinalPayment = 0,
        FinalRefund = 1,
        PrepaymentPayment = 2,
        PrepaymentRefund = 3
    }
}
