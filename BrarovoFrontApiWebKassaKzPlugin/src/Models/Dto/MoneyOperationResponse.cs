/*
 * Maps the JSON result of a money operation through Newtonsoft.Json attributes; CheckResponse
 * builds on it with cheque fields.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

#nullable enable

/// <summary>
/// Является ответом метода https://virtualcash-doc.web-kassa.kz/api-jakarta/Operations/Z-report/OperationsController_Z-report
/// </summary>
record MoneyOperationResponse
{
    /// <summary>
    /// CheckResponse.ForQueuedCheck sets this and CashboxOfflineMode to true for a queued cheque.
    /// </summary>
    [JsonProperty(nameof(OfflineMode))]
    public bool OfflineMode { get; set; }

    [JsonProperty(nameof(CashboxOfflineMode))]
    public bool CashboxOfflineMode { get; set; }

    [JsonProperty(nameof(ShiftNumber))]
    public int ShiftNumber { get; set; }

    /// <summary>
    /// Kept as text; ForQueuedCheck writes it as dd.MM.yyyy HH:mm:ss in invariant culture.
    /// </summary>
    [JsonProperty(nameof(DateTime))]
    public string? DateTime { get; set; }

    [JsonProperty("DateTimeUTC")]
    public string? DateTimeUtc { get; set; }

    [JsonProperty(nameof(Sum), NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Sum { get; set; }

    [JsonProperty(nameof(Cashbox))]
    public MoneyOperationResponseCashbox? Cashbox { get; set; }
}
