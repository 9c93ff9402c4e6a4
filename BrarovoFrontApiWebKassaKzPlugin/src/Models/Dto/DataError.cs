using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Ошибка при выполнении запроса
/// </summary>
internal record DataError
{
    /// <summary>
    /// Код ошибки
    /// </summary>
    [JsonProperty("Code")]
    public int Code { get; set; }
    
    /// <summary>
    /// Описание ошибки
    /// </summary>
    [JsonProperty("Text")]
    public string Text { get; set; }
}
