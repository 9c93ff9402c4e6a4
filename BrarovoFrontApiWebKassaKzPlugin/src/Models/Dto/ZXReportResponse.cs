/*
 * Newtonsoft.Json copies each JSON key named in a JsonProperty attribute onto the matching
 * property when a report body is deserialized into these records. ZXReportResponse holds the
 * top-level fields, with nested objects under keys such as "Sell", "Buy" and "Ofd", the last of
 * these read into OfdInformation.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// As a record, two instances compare equal when every property matches, with nested objects
/// compared through their own Equals.
/// </summary>
internal record ZXReportResponse
{
    /// <summary>
    /// Value-type properties like this one keep 0 or false when the key is absent from the JSON,
    /// while the nullable strings and objects stay null.
    /// </summary>
    [JsonProperty("ReportNumber")]
    public int ReportNumber { get; set; }
    
    [JsonProperty("TaxPayerName")]
    public string? TaxPayerName { get; set; }
    
    [JsonProperty("TaxPayerIN")]
    public string? TaxPayerIN { get; set; }
    
    [JsonProperty("TaxPayerVAT")]
    public bool TaxPayerVAT { get; set; }
    
    [JsonProperty("TaxPayerVATSeria")]
    public string? TaxPayerVATSeria { get; set; }
    
    [JsonProperty("TaxPayerVATNumber")]
    public string? TaxPayerVATNumber { get; set; }
    
    [JsonProperty("CashboxSN")]
    public string? CashboxSN { get; set; }
    
    [JsonProperty("CashboxIN")]
    public string? CashboxIN { get; set; }
    
    [JsonProperty("CashboxRN")]
    public string? CashboxRN { get; set; }
    
    /// <summary>
    /// Timestamps are kept as the raw strings received, and nothing here parses them, so any date
    /// handling happens where the record is used.
    /// </summary>
    [JsonProperty("StartOn")]
    public string? StartOn { get; set; }
    
    [JsonProperty("ReportOn")]
    public string? ReportOn { get; set; }
    
    [JsonProperty("CloseOn")]
    public string? CloseOn { get; set; }
    
    [JsonProperty("CashierCode")]
    public int CashierCode { get; set; }
    
    [JsonProperty("CashierName")]
    public string? CashierName { get; set; }
    
    [JsonProperty("ShiftNumber")]
    public int ShiftNumber { get; set; }
    
    [JsonProperty("DocumentCount")]
    public int DocumentCount { get; set; }
    
    /// <summary>
    /// Money amounts use decimal, so a JSON number such as 1500.75 loads exactly instead of picking
    /// up binary floating-point rounding.
    /// </summary>
    [JsonProperty("PutMoneySum")]
    public decimal PutMoneySum { get; set; }
    
    [JsonProperty("TakeMoneySum")]
    public decimal TakeMoneySum { get; set; }
    
    [JsonProperty("ControlSum")]
    public string? ControlSum { get; set; }
    
    [JsonProperty("OfflineMode")]
    public bool OfflineMode { get; set; }
    
    [JsonProperty("CashboxOfflineMode")]
    public bool CashboxOfflineMode { get; set; }
    
    [JsonProperty("StartOfflineMode")]
    public string? StartOfflineMode { get; set; }
    
    [JsonProperty("SumInCashbox")]
    public decimal SumInCashbox { get; set; }
    
    [JsonProperty("Sell")]
    public OperationTypeSummaryApiModel? Sell { get; set; }
    
    [JsonProperty("Buy")]
    public OperationTypeSummaryApiModel? Buy { get; set; }
    
    [JsonProperty("ReturnSell")]
    public OperationTypeSummaryApiModel? ReturnSell { get; set; }
    
    [JsonProperty("ReturnBuy")]
    public OperationTypeSummaryApiModel? ReturnBuy { get; set; }
    
    [JsonProperty("StartNonNullable")]
    public NonNullableApiModel? StartNonNullable { get; set; }
    
    [JsonProperty("EndNonNullable")]
    public NonNullableApiModel? EndNonNullable { get; set; }
    
    /// <summary>
    /// Stays null when the response has no "Ofd" key or sends it as null, so readers should check
    /// before reaching into it.
    /// </summary>
    [JsonProperty("Ofd")]
    public OfdInformation? Ofd { get; set; }
    
    [JsonProperty("ExternalReportId")]
    public string? ExternalReportId { get; set; }
    
    [JsonProperty("TradeOperationsSummary")]
    public TradeOperationsSummary? TradeOperationsSummary { get; set; }
}

/// <summary>
/// Holds the nested "Ofd" object; Code, being an int, reads 0 when that key is missing.
/// </summary>
internal record OfdInformation
{
    [JsonProperty("Name")]
    public string? Name { get; set; }
    
    [JsonProperty("NameKz")]
    public string? NameKz { get; set; }
    
    [JsonProperty("NameEn")]
    public string? NameEn { get; set; }
    
    [JsonProperty("Host")]
    public string? Host { get; set; }
    
    [JsonProperty("Code")]
    public int Code { get; set; }
}
