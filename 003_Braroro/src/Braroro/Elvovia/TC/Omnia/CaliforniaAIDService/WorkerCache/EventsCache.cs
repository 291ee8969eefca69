using OmniaServer.DataLayer.V5.Events;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache;

/// <summary>
/// Queues new events, pushes them to the server in the background with retries, and keeps a capped
/// queue of sent events.
/// </summary>
public class EventsCache : IEventsCache
{
   
         private readonly IEventConfig config;
         private readonly ISynchronizerAgent agent;
         private readonly IMemoryManager memoryManager;
         private readonly object locker = new();
        /// <summary>
        /// With 3 attempts and a 2000 ms delay between them, one background run takes at least 4
        /// seconds before giving up.
        /// </summary>
        private const int MAX_RETRIES = 3;
        private const int RETRY_DELAY_MS = 2000;
        /// <summary>
        /// Upper bound on serverEvents; older entries beyond 5000 are dropped first, in queue
        /// order.
        /// </summary>
        private const int MAX_CACHE_SIZE = 5000;

        /// <summary>
        /// Adapter events cache that are added, updated or deleted on this iteration of the adapter.
        /// </summary>
        private readonly ConcurrentQueue<Event> adapterEventsToInsert = new();

        /// <summary>
        /// Events that have already been uploaded by the server.
        /// </summary>
        private readonly ConcurrentQueue<Event> serverEvents = new();

        public EventsCache(IEventConfig config, ISynchronizerAgent agent, IMemoryManager memoryManager)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.agent = agent ?? throw new ArgumentNullException(nameof(agent));
            this.memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));

            // Start background cache cleanup
            this.memoryManager.StartCleanup();
        }

        /// <summary>
        /// Clears both event caches.
        /// </summary>
        public void Clear()
        {
            // The lock makes the two Clear calls happen together, though other paths enqueue and
            // dequeue without this lock.
            lock (locker)
            {
                adapterEventsToInsert.Clear();
                serverEvents.Clear();
                Logger.Info("✅ Event caches cleared.");
            }
        }

        /// <summary>
        /// Returns all the events that are currently in the adapter cache.
        /// </summary>
        /// <returns>The adapter cache of events.</returns>
        public IEnumerable<Event> GetAllCurrentCacheEvents()
        {
            // ToList takes a snapshot, so callers are not affected by later enqueues or dequeues.
            return adapterEventsToInsert.ToList();
        }

        /// <summary>
        /// Returns all the events that are currently in the server cache.
        /// </summary>
        /// <returns>The server cache of events.</returns>
        public IEnumerable<Event> GetAllCurrentServerCacheEvents()
        {
            return serverEvents.ToList();
        }

        /// <summary>
        /// Adds an event to the adapter cache and starts background processing.
        /// </summary>
        public void SetEvent(Event eventToSet)
        {
            if (eventToSet == null)
            {
                Logger.Error("❌ SetEvent - Null event cannot be added.");
                return;
            }

            // Extract UUID from event parameters
            string eventUuid = eventToSet.Parameters?.FirstOrDefault(x => x.Key == "Uuid")?.Value;
            // Events without a non-blank "Uuid" parameter are dropped here, and only logged.
            if (string.IsNullOrWhiteSpace(eventUuid))
            {
                Logger.Error("❌ SetEvent - Event UUID is null or empty.");
                return;
            }

            // Add event to the ConcurrentQueue
            adapterEventsToInsert.Enqueue(eventToSet);
            Logger.Info($"📌 Event enqueued: UID {eventUuid}");

            // Start event processing in the background
            _ = Task.Run(() => ProcessEventsInBackgroundWithRetryAsync());
        }

        /// <summary>
        /// Processes cached events asynchronously with automatic retry if needed.
        /// </summary>
        private async Task ProcessEventsInBackgroundWithRetryAsync()
        {
            // attempt counts from 1, so the loop runs at most MAX_RETRIES times in total.
            int attempt = 1;

            while (attempt <= MAX_RETRIES)
            {
                if (!adapterEventsToInsert.Any())
                {
                    Logger.Debug("No events found in cache to process.");
                    return;
                }

                // Extract all events from the queue
                var eventsToProcess = new List<Event>();
                try
                {
                    // Drains everything queued so far, including events enqueued by other calls
                    // since this run started.
                    while (adapterEventsToInsert.TryDequeue(out var eventItem))
                    {
                        eventsToProcess.Add(eventItem);
                    }

                    Logger.Info($"🚀 Processing {eventsToProcess.Count} events...");

                    // Insert events into the Omnia server
                    agent.AddOrUpdate(eventsToProcess.ToArray());

                    // Move events to `serverEvents` cache
                    foreach (var eventItem in eventsToProcess)
                    {
                        serverEvents.Enqueue(eventItem);
                    }

                    // 🔥 Ensure `serverEvents` is cleaned up
                    CleanupServerCache();

                    return; // If successful, exit the retry loop
                }
                catch (Exception ex)
                {
                    // Only the message is logged, not the full exception.
                    Logger.Error($"❌ Error during event processing (Attempt {attempt}): {ex.Message}");

                    // Put the failed events back so the next attempt can process them
                    foreach (var eventItem in eventsToProcess)
                    {
                        // Failed events go to the back of the queue, behind anything enqueued
                        // meanwhile, so order is not kept across retries.
                        adapterEventsToInsert.Enqueue(eventItem);
                    }
                }

                // No delay after the last attempt; the loop ends straight after.
                if (attempt < MAX_RETRIES)
                {
                    Logger.Warn($"⚠ Retrying event processing in {RETRY_DELAY_MS} ms...");
                    await Task.Delay(RETRY_DELAY_MS);
                }

                attempt++;
            }

            // Events still queued after this point stay in the adapter queue until a later
            // SetEvent starts a new run.
            Logger.Error("❌ Failed to process events after maximum retry attempts.");
        }

        /// <summary>
        /// Checks if an event with the specified UUID exists in the cache.
        /// </summary>
        public bool ContainsEvent(string eventUuid)
        {
            if (string.IsNullOrWhiteSpace(eventUuid))
            {
                Logger.Warn("⚠ ContainsEvent - Provided event UUID is null or empty.");
                return false;
            }

            // Both queues are scanned linearly, so cost grows with up to 5000 server events plus
            // pending ones.
            return adapterEventsToInsert.Any(e => e.Uuid == eventUuid) ||
                   serverEvents.Any(e => e.Uuid == eventUuid);
        }

        /// <summary>
        /// Removes old events from `serverEvents` when it exceeds the limit.
        /// </summary>
        private void CleanupServerCache()
        {
            // Count is checked on every pass so concurrent cleanups stop once the size is back at
            // the limit.
            while (serverEvents.Count > MAX_CACHE_SIZE && serverEvents.TryDequeue(out _))
            {
                Logger.Debug("🗑 Removing old event from server cache.");
            }
        }
    }
