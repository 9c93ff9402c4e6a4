using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

#nullable enable

/// <summary>
/// https://virtualcash-doc.web-kassa.kz/api-jakarta/Operations/MoneyOperation/MoneyOperationController_MoneyOperation
/// </summary>
record MoneyOperationRequest : ZXReportRequest
{
    /// <summary>
    /// Тип операции 0 - внесение, 1 - выплата 
    /// </summary>
    [JsonProperty("OperationType")]
    public EnumMoneyOperationType OperationType { get; set; }

    /// <summary>
    /// This has no null handling and is not nullable, so it is always written, as 0 when never set.
    /// </summary>
    [JsonProperty(nameof(Sum))]
    public decimal Sum { get; set; }

    /// <summary>
    /// Внешний идентификатор, можно присвоить самостоятельно, максимум 20 символов
    /// </summary>
    [JsonProperty(nameof(ExternalCheckNumber))]
    public string? ExternalCheckNumber { get; set; }
}
