namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Состояние кассы в WebKassa (поле CurrentStatus / CashboxStatus).
    /// </summary>
    internal enum EnumCashboxCurrentStatus
    {
        Created = 0,
        ReadyToWork = 1,
        BlockedByOfd = 2,
        DataIntegrityCompromised = 3,
        BlockedByTaxAuthority = 4,
        Deregistered = 5
    }
}
