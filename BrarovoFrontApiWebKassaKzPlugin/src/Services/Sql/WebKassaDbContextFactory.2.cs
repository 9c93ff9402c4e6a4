/*
 * Creates a new DbContext for a cash box number, handing each one the logger that was given to the
 * factory.
 */
using System;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Фабрика для создания контекста БД WebKassa
    /// </summary>
    internal sealed class WebKassaDbContextFactory : IWebKassaDbContextFactory
    {
        private readonly IPluginLogger _logger;

        public WebKassaDbContextFactory(IPluginLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public DbContext Create(string cashBoxNo)
        {
            // Empty or whitespace-only numbers are rejected too, still with ArgumentNullException.
            // Each valid call returns a fresh context.
            if (string.IsNullOrWhiteSpace(cashBoxNo))
                throw new ArgumentNullException(nameof(cashBoxNo));

            return new DbContext(_logger, cashBoxNo);
        }
    }
}
