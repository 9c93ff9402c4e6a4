namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Тип оплаты: 0 - наличные, 1 - банковская карта.
    /// </summary>
    internal enum EnumPaymentType
    {
        Cash = 0,
        Card = 1
    }
}
