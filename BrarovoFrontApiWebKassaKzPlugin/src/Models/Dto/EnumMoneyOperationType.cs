/*
 * Both values are given explicitly, so reordering the members keeps their numbers 0 and 1.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// 0 - внесение, 1 - выплата.
    /// </summary>
    internal enum EnumMoneyOperationType
    {
        PositiveRemittance = 0,
        PayingOut = 1
    }
}
