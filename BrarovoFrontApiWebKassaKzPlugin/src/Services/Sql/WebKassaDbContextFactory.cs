/*
 * Hands out DbContext instances per cash box, but only after EnsureDatabaseCreated has run for
 * that cash box on this factory instance; before that, Create returns null. Both methods share a
 * lock over the set of initialized cash box numbers.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    internal sealed class WebKassaDbContextFactory : IWebKassaDbContextFactory
    {
        private readonly IPluginLogger _logger;
        private readonly IPluginContext _pluginContext;
        private readonly object _lock = new object();
        /// <summary>
        /// Cash box numbers are compared case-sensitively.
        /// </summary>
        private readonly HashSet<string> _initialized = new HashSet<string>(StringComparer.Ordinal);

        public WebKassaDbContextFactory(IPluginLogger logger, IPluginContext pluginContext)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _pluginContext = pluginContext ?? throw new ArgumentNullException(nameof(pluginContext));
        }

        public DbContext Create(string cashBoxNo)
        {
            if (string.IsNullOrWhiteSpace(cashBoxNo))
                throw new ArgumentNullException(nameof(cashBoxNo));

            lock (_lock)
            {
                // Only the membership check is locked; the context itself is built outside the
                // lock.
                if (!_initialized.Contains(cashBoxNo))
                    return null;
            }

            return new DbContext(_logger, cashBoxNo, _pluginContext);
        }

        public void EnsureDatabaseCreated(string cashBoxNo)
        {
            if (string.IsNullOrWhiteSpace(cashBoxNo))
                throw new ArgumentNullException(nameof(cashBoxNo));

            lock (_lock)
            {
                using (var dbContext = new DbContext(_logger, cashBoxNo, _pluginContext))
                {
                    dbContext.EnsureDatabaseCreated();
                    PreviousDatabaseImporter.Import(dbContext, cashBoxNo, _logger);
                    // The cash box is marked only after schema creation and the import both
                    // finish; if either throws, Create keeps returning null for it.
                    _initialized.Add(cashBoxNo);
                }
            }
        }
    }
}
