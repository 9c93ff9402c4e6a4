using System.Collections.Generic;
using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Базовый ответ
/// </summary>
internal record BaseResponse<T>
{
    /// <summary>
    /// Бизнес-объект
    /// </summary>
    [JsonProperty("Data")]
    public T Data { get; set; }
    
    /// <summary>
    /// Список ошибок, возникших при выполнении запроса
    /// </summary>
    [JsonProperty("Errors")]
    public HashSet<DataError> Errors { get; set; }
}
