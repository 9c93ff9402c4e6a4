using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Client
{
    /// <summary>
    /// Ошибка, которую вернула WebKassa (бизнес-ошибка, а не обрыв связи).
    /// </summary>
    internal class WebKassaException : InvalidOperationException
    {
        public WebKassaException(string message) : base(message)
        {
        }

        public WebKassaException(string message, int code) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Код первой ошибки WebKassa.
        /// </summary>
        public int? Code { get; }
    }
}
