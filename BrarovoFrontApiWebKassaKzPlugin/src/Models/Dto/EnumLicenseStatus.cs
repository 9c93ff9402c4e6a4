namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Состояние лицензии кассы в ответе client-info; значения приходят числом и не разбираются.
    /// </summary>
    internal enum EnumLicenseStatus
    {
    }
}
