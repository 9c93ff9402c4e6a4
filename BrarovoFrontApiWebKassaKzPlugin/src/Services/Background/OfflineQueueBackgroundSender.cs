/*
 * Runs a per-device send-pending callback for each registered device once a minute on one shared
 * timer. Register stores or replaces the callback for a device id and starts the timer on the
 * first registration. Unregister removes the callback and stops the timer once none remain, so the
 * timer exists only while a device is registered. Each tick calls the callbacks one after another,
 * and a callback that throws is logged without stopping the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Background
{
    /// <summary>
    /// Периодический запуск отправки очереди для зарегистрированных устройств.
    /// </summary>
    internal sealed class OfflineQueueBackgroundSender
    {
        private const int TimerIntervalSeconds = 60;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, even under concurrent
        /// first access.
        /// </summary>
        private static readonly Lazy<OfflineQueueBackgroundSender> LazyInstance = new Lazy<OfflineQueueBackgroundSender>(
            () => new OfflineQueueBackgroundSender());

        public static OfflineQueueBackgroundSender Instance => LazyInstance.Value;

        /// <summary>
        /// The plug-in's log for sender failures; the host log is used until it is set.
        /// </summary>
        public static IPluginLogger Logger { get; set; }

        private readonly ConcurrentDictionary<Guid, Action> _senders = new ConcurrentDictionary<Guid, Action>();
        private readonly object _timerLock = new object();

        private Timer _timer;

        public void Register(Guid deviceId, Action trySendPendingOnly)
        {
            if (trySendPendingOnly == null)
            {
                throw new ArgumentNullException(nameof(trySendPendingOnly));
            }
            
            // Indexer assignment replaces any earlier callback for the same device, so registering
            // twice leaves one entry.
            _senders[deviceId] = trySendPendingOnly;
            PluginContext.Log.Info($"{nameof(OfflineQueueBackgroundSender)}.{nameof(Register)} :: " +
                                   $"registered | DeviceId={deviceId}");

            // The lock keeps concurrent Register and Unregister calls from creating two timers or
            // disposing a timer the other just made; the first tick comes a full interval after
            // the timer starts.
            lock (_timerLock)
            {
                if (_timer == null)
                {
                    _timer = new Timer(
                        _ =>
                        {
                            Tick();
                        },
                        null,
                        TimeSpan.FromSeconds(TimerIntervalSeconds),
                        TimeSpan.FromSeconds(TimerIntervalSeconds));
                    PluginContext.Log.Info($"{nameof(OfflineQueueBackgroundSender)}.{nameof(Register)} :: " +
                                           $"timer started | IntervalSec={TimerIntervalSeconds}");
                }
            }
        }

        public void Unregister(Guid deviceId)
        {
            _senders.TryRemove(deviceId, out _);
            PluginContext.Log.Info($"{nameof(OfflineQueueBackgroundSender)}.{nameof(Unregister)} :: " +
                                   $"unregistered | DeviceId={deviceId}");

            lock (_timerLock)
            {
                if (_senders.IsEmpty && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                    PluginContext.Log.Info($"{nameof(OfflineQueueBackgroundSender)}.{nameof(Unregister)} :: timer stopped");
                }
            }
        }

        private void Tick()
        {
            // Values is a snapshot, so devices registered or removed during a tick take effect
            // from the next tick.
            foreach (var sender in _senders.Values)
            {
                try
                {
                    sender();
                }
                catch (Exception ex)
                {
                    var message = $"{nameof(OfflineQueueBackgroundSender)}.{nameof(Tick)} :: " +
                                  $"sender execution failed: {ex.Message}";
                    // Without a plug-in logger, the host log gets the message but not the
                    // exception.
                    if (Logger != null)
                        Logger.Warn(message, ex);
                    else
                        PluginContext.Log.Warn(message);
                }
            }
        }
    }
}
