namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Режим округления чека.
    /// </summary>
    internal enum EnumRoundType
    {
        NoRound = 0,
        RoundByPosition = 2
    }
}
