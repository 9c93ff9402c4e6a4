namespace Brarovo.Front.Api.WebKassaKzPlugin.Models
{
    /// <summary>
    /// Состояние отправки фискальной операции; хранится числом в базе.
    /// </summary>
    internal enum FiscalOperationProcessState
    {
        Queued = 1,
        Sent = 2
    }
}
