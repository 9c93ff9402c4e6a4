/*
 * Filters log messages by a minimum level fixed at construction and forwards the ones that pass to
 * PluginContext.Log. That sink is called only through Info, Warn and Error, so Trace and Debug go
 * out as Info with a prefix, and Fatal goes out as Error with a prefix. A message passes when the
 * configured level is at or below the message's level, so the order of the LogLevel values decides
 * what is kept.
 */
using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging
{
    /// <summary>
    /// Расширенный логгер с поддержкой уровней логирования
    /// </summary>
    public class PluginLogger : IPluginLogger
    {
        /// <summary>
        /// Minimum level, set once in the constructor and defaulting to Info, so Trace and Debug
        /// write nothing unless a lower level is passed in.
        /// </summary>
        private readonly LogLevel _level;

        public PluginLogger(LogLevel level = LogLevel.Info)
        {
            _level = level;
        }

        public LogLevel Level => _level;

        public void Trace(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Trace)
            {
                PluginContext.Log.Info($"[TRACE] {message}");
            }
        }

        public void Debug(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Debug)
            {
                PluginContext.Log.Info($"[DEBUG] {message}");
            }
        }

        public void Info(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Info)
            {
                PluginContext.Log.Info(message);
            }
        }

        public void Warn(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Warn)
            {
                PluginContext.Log.Warn(message);
            }
        }

        public void Error(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Error)
            {
                // The two-argument Error call is used only when an exception was actually given.
                if (exception != null)
                    PluginContext.Log.Error(message, exception);
                else
                    PluginContext.Log.Error(message);
            }
        }

        public void Fatal(string message, Exception exception = null)
        {
            if (_level <= LogLevel.Fatal)
            {
                if (exception != null)
                    PluginContext.Log.Error($"[FATAL] {message}", exception);
                else
                    PluginContext.Log.Error($"[FATAL] {message}");
            }
        }

        /// <summary>
        /// Логирование сообщения обмена с расширенной информацией
        /// </summary>
        public void LogExchange(string direction, string messageType, string channel, string sequenceNumber, string fullMessage)
        {
            if (_level <= LogLevel.Debug)
            {
                // Example: at level Debug this summary line is written but the full payload is
                // not; at Trace both are written, and an empty fullMessage adds nothing.
                Debug($"[EXCHANGE] {direction} | {channel} | {messageType} | Seq: {sequenceNumber}");
            }
            
            // Полное сообщение логируем только на уровне Trace
            if (_level <= LogLevel.Trace && !string.IsNullOrEmpty(fullMessage))
            {
                Trace($"[EXCHANGE_DATA] {fullMessage}");
            }
        }
    }
}
