/*
 * Queues requests to terminate or close events, sends each one alone to the synchronizer agent,
 * and remembers which event UIDs have finished so that later requests for them are dropped.
 * RequestTermination enqueues a request and stamps its UID with the current UTC time.
 * TerminatePendingEventsAsync empties the queue through ProcessTermination, which calls
 * ScheduleRetry on a failure or an exception to enqueue the request again. All state lives in
 * shared concurrent collections, and a one-slot semaphore keeps passes from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    public class EventTerminator : IEventTerminator
    {
        private readonly IEventTypeConfig config;
        private readonly ISynchronizerAgent agent;

        /// <summary>
        /// Requests waiting for an attempt, in FIFO order; a failed request goes back on the tail.
        /// </summary>
        private readonly ConcurrentQueue<EventTerminateOrCloseRequest> terminationQueue 
            = new ConcurrentQueue<EventTerminateOrCloseRequest>();

        /// <summary>
        /// Maps each UID to the UTC time it was last enqueued or retried, so UIDs idle longer than
        /// RetryInterval can be found.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> pendingTerminations 
            = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Has capacity 1, so at most one pass runs at a time.
        /// </summary>
        private readonly SemaphoreSlim terminateSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Counts failures per UID; the first failure stores 1.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> retryCounts 
            = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Holds UIDs that terminated successfully or were passed to MarkEventAsProcessed; only the
        /// keys are read.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> processedEventUids 
            = new ConcurrentDictionary<string, bool>();

        private const int MaxRetries = 3;
        /// <summary>
        /// With MaxRetries at 3, ScheduleRetry enqueues the request again after failures 1, 2 and
        /// 3, and gives up on the 4th.
        /// </summary>
        private readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// True only while requests are queued, even if pendingTerminations still holds entries.
        /// </summary>
        public bool HasPendingTerminations => terminationQueue.Any();

        public EventTerminator(ISynchronizerAgent agent, IEventTypeConfig config)
        {
            this.agent = agent ?? throw new ArgumentNullException(nameof(agent));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task TerminatePendingEventsAsync()
        {
            // With a zero timeout, a caller that arrives during a pass returns at once instead of
            // waiting.
            if (!await terminateSemaphore.WaitAsync(0))
            {
                Logger.Warn($"{nameof(TerminatePendingEventsAsync)} is already running.");
                return;
            }

            try
            {
                // The loop keeps draining while ScheduleRetry re-enqueues failures, so one request
                // can be tried several times in a single pass.
                while (terminationQueue.TryDequeue(out var request))
                {
                    await ProcessTermination(request);
                }

                // ProcessPendingTerminationsAsync re-queues the timed-out requests and processes
                // them in this same pass.
                await ProcessPendingTerminationsAsync();
            }
            finally
            {
                // Released in finally so that an exception cannot lock out later passes.
                terminateSemaphore.Release();
            }
        }

        public bool IsEventProcessed(string eventUid)
        {
            return processedEventUids.ContainsKey(eventUid);
        }

        public void MarkEventAsProcessed(string eventId)
        {
            // Blank or whitespace IDs are ignored; a marked UID is then skipped by
            // RequestTermination and ProcessTermination.
            if (!string.IsNullOrWhiteSpace(eventId))
            {
                processedEventUids[eventId] = true;
            }
        }

        private async Task ProcessTermination(EventTerminateOrCloseRequest eventRequest)
        {
            string eventUid = eventRequest.Uuid;

            // Skips a request whose event finished after it was queued, for example a duplicate
            // enqueue.
            if (processedEventUids.ContainsKey(eventUid))
            {
                return;
            }

            try
            {
                Logger.Info($"Attempting termination for event {eventUid}.");
                // Runs the synchronous agent call on the thread pool, with one request per call.
                var terminationResults = await Task.Run(() => 
                    agent.Terminate(new[] { eventRequest }));

                // Only the first result's Success counts; a null or empty result is handled as a
                // failure.
                if (terminationResults != null && terminationResults.Any() && 
                    terminationResults[0].Success)
                {
                    processedEventUids[eventUid] = true;
                    pendingTerminations.TryRemove(eventUid, out _);
                    Logger.Info($"Event {eventUid} successfully terminated.");
                }
                else
                {
                    Logger.Error($"Event {eventUid} failed to terminate. Scheduling retry.");
                    ScheduleRetry(eventUid, eventRequest);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(ProcessTermination)} - exception while terminating event {eventUid}: {ex.Message}", ex);
                ScheduleRetry(eventUid, eventRequest);
            }
        }

        public void RequestTermination(EventTerminateOrCloseRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Uuid))
            {
                Logger.Warn("Invalid termination request. Skipping.");
                return;
            }

            if (processedEventUids.ContainsKey(request.Uuid))
            {
                Logger.Info($"Event {request.Uuid} is already processed. Skipping termination request.");
                return;
            }

            terminationQueue.Enqueue(request);
            // TryAdd keeps the older timestamp when the UID is already pending.
            pendingTerminations.TryAdd(request.Uuid, DateTime.UtcNow);
            Logger.Info($"Termination request for event {request.Uuid} added to queue.");
        }

        private void ScheduleRetry(string eventUid, EventTerminateOrCloseRequest request)
        {
            // AddOrUpdate returns the new count: 1 on the first failure, then 2, 3 and 4.
            int attempts = retryCounts.AddOrUpdate(eventUid, 1, (key, count) => count + 1);
            if (attempts <= MaxRetries)
            {
                terminationQueue.Enqueue(request);
                pendingTerminations[eventUid] = DateTime.UtcNow;
                Logger.Warn($"Scheduled retry {attempts} for event {eventUid} in {RetryInterval.TotalMinutes} minute(s).");
            }
            else
            {
                Logger.Error($"Event {eventUid} exceeded max retries. Marked for manual intervention.");
                // The event leaves pendingTerminations with its count, so it is not retried again.
                retryCounts.TryRemove(eventUid, out _);
                pendingTerminations.TryRemove(eventUid, out _);
            }
        }

        private async Task ProcessPendingTerminationsAsync()
        {
            // Read once so that every entry is compared against the same moment.
            DateTime now = DateTime.UtcNow;

            foreach (var pending in pendingTerminations)
            {
                string eventUid = pending.Key;
                DateTime lastAttempt = pending.Value;

                // For example, an entry last stamped 90 seconds ago passes the one-minute test and
                // is enqueued if its count is 2, but not if it is 3. GetOrAdd stores 0 for UIDs
                // that never failed.
                if (now - lastAttempt > RetryInterval && retryCounts.GetOrAdd(eventUid, 0) < MaxRetries)
                {
                    Logger.Warn($"Retrying termination for event {eventUid} after timeout.");
                    terminationQueue.Enqueue(new EventTerminateOrCloseRequest("", eventUid));
                }
            }

            while (terminationQueue.TryDequeue(out var request))
            {
                await ProcessTermination(request);
            }
        }
    }
}
