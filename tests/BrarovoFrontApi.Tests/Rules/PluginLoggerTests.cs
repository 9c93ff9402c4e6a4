/*
 * Checks that the plugin logger drops every message below its configured level and routes each
 * remaining level to the host's log with a level-specific prefix. Each run resets the shared
 * plugin context first, so the captured host lines hold only that run's output.
 */
using System;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class PluginLoggerTests
    {
        private static string[] LogAll(LogLevel level)
        {
            var host = PluginContext.Reset();
            var logger = new PluginLogger(level);
            logger.Trace("t");
            logger.Debug("d");
            logger.Info("i");
            logger.Warn("w");
            logger.Error("e", new InvalidOperationException("boom"));
            logger.Fatal("f");
            return host.LogLines.ToArray();
        }

        [Fact]
        public void MessagesBelowTheSetLevelAreDroppedAndEachLevelGoesToItsHostChannelWithItsPrefix()
        {
            // Expected lines in level order: Trace and Debug go to the host's INFO channel with a
            // tag, Fatal goes to ERROR with a tag, and an exception follows a bar as its type name
            // and message.
            var all = new[] { "INFO: [TRACE] t", "INFO: [DEBUG] d", "INFO: i", "WARN: w", "ERROR: e | InvalidOperationException: boom", "ERROR: [FATAL] f" };

            // Levels run Trace..Fatal, so at each level the lines from that level's own one on are kept.
            foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
                Assert.Equal(all.Skip((int)level), LogAll(level));
        }
    }
}
