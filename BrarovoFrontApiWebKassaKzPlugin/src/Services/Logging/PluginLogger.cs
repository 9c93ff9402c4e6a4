/*
 * Filters log calls against a minimum level fixed at construction and forwards the rest to
 * PluginContext.Log, which is called only through Info, Warn and Error. Trace and debug text goes
 * out through Info with a "[TRACE]" or "[DEBUG]" prefix, and fatal text goes out through Error
 * with "[FATAL]". Only Error and Fatal pass the exception argument on; the other levels drop it.
 * LogExchange builds its summary and payload lines through Debug and Trace, so those lines get the
 * same prefixes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging
{
    [ExcludeFromCodeCoverage]
    public class PluginLogger : IPluginLogger
    {
        private readonly LogLevel _level;

        /// <summary>
        /// Инициализирует новый экземпляр логгера с заданным уровнем.
        /// </summary>
        public PluginLogger(LogLevel level = LogLevel.Info)
        {
            _level = level;
        }

        public LogLevel Level => _level;

        public void Trace(string message, Exception exception = null)
        {
            // A message is written when the configured level compares at or below the message's
            // level; this holds for every method here.
            if (_level <= LogLevel.Trace) PluginContext.Log.Info("[TRACE] " + message);
        }

        public void Debug(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Debug)
                PluginContext.Log.Info("[DEBUG] " + message);
        }

        public void Info(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Info) PluginContext.Log.Info(message);
        }

        public void Warn(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Warn) PluginContext.Log.Warn(message);
        }

        public void Error(string message, Exception exception = null)
        {
            // This early return is the same test as the other methods, inverted: past this line
            // the configured level is at or below Error.
            if (_level > LogLevel.Error) return;

            // The two-argument Error call is used only when there is an exception to attach.
            if (exception != null)
                PluginContext.Log.Error(message, exception);
            else
                PluginContext.Log.Error(message);
        }

        public void Fatal(string message, Exception exception = null)
        {
            if (_level > LogLevel.Fatal) return;

            if (exception != null)
                PluginContext.Log.Error("[FATAL] " + message, exception);
            else
                PluginContext.Log.Error("[FATAL] " + message);
        }

        public void LogExchange(
            string direction,
            string messageType,
            string channel,
            string sequenceNumber,
            string fullMessage)
        {
            if (_level <= LogLevel.Debug)
                Debug($"[EXCHANGE] {direction} | {channel} | {messageType} | Seq: {sequenceNumber}");

            // An empty or null payload skips only the payload line, while the summary line above
            // is still written at Debug.
            if (_level <= LogLevel.Trace && !string.IsNullOrEmpty(fullMessage))
                Trace($"[EXCHANGE_DATA] {fullMessage}");
        }
    }
}
