namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Сценарий задания на чек, определяемый ChequeMapper.Classify.
    /// </summary>
    internal enum ChequeTaskScenario
    {
        FinalPayment,
        FinalRefund,
        PrepaymentPayment,
        PrepaymentRefund
    }
}
