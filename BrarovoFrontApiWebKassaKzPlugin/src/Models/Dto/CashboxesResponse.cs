using System.Collections.Generic;
using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Ответ получения информации о подключенной кассе
/// </summary>
internal record CashboxesResponse
{
    /// <summary>
    /// Информация о подключенных кассах
    /// </summary>
    [JsonProperty("List")]
    public List<CashboxData> List { get; set; }
}
