namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    /// <summary>
    /// Тип склада позиции.
    /// </summary>
    internal enum EnumWarehouseType
    {
        Type0 = 0
    }
}
