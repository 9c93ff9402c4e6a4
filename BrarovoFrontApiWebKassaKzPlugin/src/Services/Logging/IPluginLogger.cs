using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging
{
    /// <summary>
    /// The plug-in's log, written at or above a minimum level.
    /// </summary>
    public interface IPluginLogger
    {
        void Trace(string message, Exception exception = null);

        void Debug(string message, Exception exception = null);

        void Info(string message, Exception exception = null);

        void Warn(string message, Exception exception = null);

        void Error(string message, Exception exception = null);
    }
}
