/*
 * Keeps a map from UID to UTC time and an hourly timer that removes entries older than six hours.
 * The constructor starts the timer with a one-hour first delay. StartCleanup re-arms it on the
 * same schedule, which moves the next run an hour out.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    public class MemoryManager : IMemoryManager
    {
        private readonly ConcurrentDictionary<string, DateTime> processedEventUids;
        private readonly Timer memoryCleanupTimer;

        public MemoryManager()
        {
            processedEventUids = new ConcurrentDictionary<string, DateTime>();
            memoryCleanupTimer = new Timer(CleanupExpiredEntries, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }

        public void StartCleanup()
        {
            memoryCleanupTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }

        private void CleanupExpiredEntries(object state)
        {
            // For example, a run at 12:00 UTC removes entries stamped before 06:00.
            DateTime cutoffTime = DateTime.UtcNow.AddHours(-6);

            // ToList takes a snapshot of the keys, and TryGetValue skips any key removed in the
            // meantime.
            foreach (var key in processedEventUids.Keys.ToList())
            {
                if (processedEventUids.TryGetValue(key, out DateTime timestamp) && timestamp < cutoffTime)
                {
                    processedEventUids.TryRemove(key, out _);
                    Logger.Info($"Removed expired entry for event {key}.");
                }
            }
        }
    }
}
