namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging
{
    /// <summary>
    /// Ordered from the most detailed to the most severe; parsed by name from the settings.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
