using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Ответ авторизации
/// </summary>
internal record AuthorizationResponse
{
    /// <summary>
    /// Токен авторизации
    /// </summary>
    [JsonProperty("Token")]
    public string Token { get; set; }
}
