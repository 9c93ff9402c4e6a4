using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

#nullable enable

/// <summary>
/// https://virtualcash-doc.web-kassa.kz/api-jakarta/Operations/Check/CheckController_Check
/// </summary>
internal record CheckResponse : MoneyOperationResponse
{
    /// <summary>
    /// UTC-дата регистрации кассы в ОФД при автономном режиме ККМ.
    /// Это время можно использовать как начало "интервала возможных дат чека".
    /// Если регистрация была в рамках текущего дня то в значении будет дата регистрации.
    /// Если регистрации в ОФД не было в автономном режиме то это значение отсутствует
    /// </summary>
    [JsonProperty(nameof(StartOfflineMode), NullValueHandling = NullValueHandling.Ignore)]
    public string? StartOfflineMode { get; set; }

    /// <summary>
    /// Seller details. Like every nullable member of this record, it is left out of the JSON when
    /// null rather than written as null.
    /// </summary>
    [JsonProperty(nameof(Organization), NullValueHandling = NullValueHandling.Ignore)]
    public CheckResponseOrganization? Organization { get; set; }

    /// <summary>
    /// Номер операции в смене
    /// </summary>
    [JsonProperty(nameof(CheckOrderNumber), NullValueHandling = NullValueHandling.Ignore)]
    public long? CheckOrderNumber { get; set; }

    /// <summary>
    /// Имя сотрудника, который создал операцию
    /// </summary>
    [JsonProperty(nameof(EmployeeName), NullValueHandling = NullValueHandling.Ignore)]
    public string? EmployeeName { get; set; }

    /// <summary>
    /// Свойство содержащее Уникальный номер платежной операции
    /// </summary>
    [JsonProperty(nameof(TradeOperationNumber), NullValueHandling = NullValueHandling.Ignore)]
    public long? TradeOperationNumber { get; set; }

    /// <summary>
    /// Ссылка на подтверждение платежной операции
    /// </summary>
    [JsonProperty(nameof(TradeOperationUrl), NullValueHandling = NullValueHandling.Ignore)]
    public string? TradeOperationUrl { get; set; }

    /// <summary>
    /// Свойство содержит переданный внешний идентификатор чека
    /// </summary>
    [JsonProperty(nameof(ExternalCheckNumber), NullValueHandling = NullValueHandling.Ignore)]
    public Guid? ExternalCheckNumber { get; set; }

    /// <summary>
    /// Номер чека присвоенный ОФД
    /// </summary>
    [JsonProperty(nameof(CheckNumber), NullValueHandling = NullValueHandling.Ignore)]
    public string? CheckNumber { get; set; }

    /// <summary>
    /// Ссылка на просмотр чека
    /// </summary>
    [JsonProperty(nameof(TicketUrl), NullValueHandling = NullValueHandling.Ignore)]
    public string? TicketUrl { get; set; }

    /// <summary>
    /// Ссылка на файл чека для печати (в формате html)
    /// </summary>
    [JsonProperty(nameof(TicketPrintUrl), NullValueHandling = NullValueHandling.Ignore)]
    public string? TicketPrintUrl { get; set; }

    /// <summary>
    /// Итого
    /// </summary>
    [JsonProperty(nameof(Total), NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Total { get; set; }

    /// <summary>
    /// Printable lines of the receipt. Each item carries its own Order value, which gives the
    /// sequence of the lines.
    /// </summary>
    [JsonProperty(nameof(TicketPrintFormat), NullValueHandling = NullValueHandling.Ignore)]
    public List<CheckResponseTicketPrintFormatItem>? TicketPrintFormat { get; set; }

    /// <summary>
    /// Local state: the cheque sits in the offline queue and has no fiscal data yet.
    /// </summary>
    [JsonIgnore]
    public bool IsQueued { get; set; }

    /// <summary>
    /// The placeholder result of a queued cheque, dated by when it was queued.
    /// </summary>
    public static CheckResponse ForQueuedCheck(System.DateTime queuedAt) => new CheckResponse
    {
        IsQueued = true,
        OfflineMode = true,
        CashboxOfflineMode = true,
        DateTime = queuedAt.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
    };
}

/// <summary>
/// Order, Type and Style are non-nullable ints, so a key missing from the JSON leaves 0. Only Value
/// can come back as null.
/// </summary>
internal record CheckResponseTicketPrintFormatItem
{
    /// <summary>
    /// Порядок формирования    
    /// </summary>
    [JsonProperty("Order")]
    public int Order { get; set; }

    /// <summary>
    /// Тип строки
    /// </summary>
    [JsonProperty("Type")]
    public int Type { get; set; }

    /// <summary>
    /// Значение строки
    /// </summary>
    [JsonProperty("Value")]
    public string? Value { get; set; }

    /// <summary>
    /// Стиль печати
    /// </summary>
    [JsonProperty("Style")]
    public int Style { get; set; }
}

/// <summary>
/// Both members are nullable, so either may be absent from a reply.
/// </summary>
internal record CheckResponseOrganization
{
    /// <summary>
    /// The explicit key names keep the service's spelling when serialised, for example "TaxPayerIN"
    /// for TaxPayerIn.
    /// </summary>
    [JsonProperty("TaxPayerName")]
    public string? TaxPayerName { get; set; }

    /// <summary>
    /// ИН/БИН владельца
    /// </summary>
    [JsonProperty("TaxPayerIN")]
    public string? TaxPayerIn { get; set; }
}
