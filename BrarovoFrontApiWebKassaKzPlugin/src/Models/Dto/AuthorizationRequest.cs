using Newtonsoft.Json;

#pragma warning disable CS8618

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

/// <summary>
/// Запрос авторизации
/// </summary>
internal record AuthorizationRequest
{
    /// <summary>
    /// Логин API пользователя
    /// </summary>
    [JsonProperty("Login")]
    public string Login { get; set; }

    /// <summary>
    /// Пароль API пользователя
    /// </summary>
    [JsonProperty("Password")]
    public string Password { get; set; }
}
