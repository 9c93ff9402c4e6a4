using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Информация о клиентской кассе
/// </summary>
internal record CashBoxClientInfoResponse
{
    /// <summary>
    /// Текущий статус кассы
    /// </summary>
    [JsonProperty("CashboxStatus")]
    public EnumCashboxCurrentStatus CashboxStatus { get; set; }
    
    /// <summary>
    /// Информация о лицензии на используемую ОФД
    /// </summary>
    [JsonProperty("License")]
    public CashBoxClientInfoLicense License { get; set; }
    
    /// <summary>
    /// ОФД
    /// </summary>
    [JsonProperty("Ofd")]
    public CashBoxClientInfoOfd Ofd { get; set; }
}

/// <summary>
/// OFD block of the client info. A missing Ofd reads as 0 because the field is a non-nullable int.
/// LicenseStatus and LicenseExpirationDate are left out when null, and the date is kept as a raw
/// string with no parsing.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal record CashBoxClientInfoOfd
{
    /// <summary>
    /// Номер оператора фискальных данных
    /// </summary>
    [JsonProperty("Ofd")]
    public int Ofd { get; set; }
    
    /// <summary>
    /// Статус лицензии
    /// </summary>
    [JsonProperty("LicenseStatus", NullValueHandling = NullValueHandling.Ignore)]
    public EnumLicenseStatus? LicenseStatus { get; set; }
    
    /// <summary>
    /// Дата окончания лицензии на ОФД
    /// </summary>
    [JsonProperty("LicenseExpirationDate", NullValueHandling = NullValueHandling.Ignore)]
    public string LicenseExpirationDate { get; set; }
}

/// <summary>
/// Licence block. The operator number here is nullable and left out when null, while the expiration
/// date is written even when null under default serializer settings.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal record CashBoxClientInfoLicense
{
    /// <summary>
    /// Дата окончания лицензии
    /// </summary>
    [JsonProperty("LicenseExpirationDate")]
    public string LicenseExpirationDate { get; set; }
    
    /// <summary>
    /// Номер оператора фискальных данных
    /// </summary>
    [JsonProperty("Ofd", NullValueHandling = NullValueHandling.Ignore)]
    public int? Ofd { get; set; }
}
