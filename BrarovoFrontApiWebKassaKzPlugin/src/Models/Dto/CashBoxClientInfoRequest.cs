namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Запрос информации о клиентской кассе
/// </summary>
internal record CashBoxClientInfoRequest : ZXReportRequest;
