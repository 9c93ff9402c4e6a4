using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Базовый запрос
/// </summary>
internal record BaseRequest
{
    /// <summary>
    /// Токен доступа
    /// </summary>
    [JsonProperty("Token")]
    public string Token { get; set; }
}
