namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Запрос получения информации о подключенной кассе
/// </summary>
internal record CashboxesRequest : BaseRequest;
