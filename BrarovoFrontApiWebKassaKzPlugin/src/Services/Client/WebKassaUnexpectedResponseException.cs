namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Client
{
    /// <summary>
    /// Ответ не в формате JSON (например, HTML-страница шлюза); сообщение можно показать кассиру.
    /// </summary>
    internal sealed class WebKassaUnexpectedResponseException : WebKassaException
    {
        public WebKassaUnexpectedResponseException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
