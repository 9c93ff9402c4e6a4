namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Тип операции чека.
    /// </summary>
    internal enum EnumCheckOperationType
    {
        Purchase = 0,
        PurchaseReturn = 1,
        Sale = 2,
        SaleReturn = 3
    }
}
