namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Тип модификатора чека; любой другой тип - наценка.
    /// </summary>
    internal enum EnumDiscountType
    {
        Discount = 1
    }
}
