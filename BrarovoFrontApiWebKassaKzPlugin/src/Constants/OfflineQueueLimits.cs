namespace Brarovo.Front.Api.WebKassaKzPlugin.Constants;

/// <summary>
/// Константы лимитов для offline-очереди
/// </summary>
internal static class OfflineQueueLimits
{
    /// <summary>
    /// TTL очереди в часах (72 часов = 3 дня)
    /// </summary>
    public const int QueueTtlHours = 72;

    /// <summary>
    /// Максимальное количество элементов в очереди
    /// </summary>
    public const int MaxQueueItems = 1000;

    /// <summary>
    /// Максимальный размер очереди в байтах (50MB)
    /// </summary>
    public static readonly long MaxQueueSizeBytes = 50 * 1024 * 1024; // 50MB
}
