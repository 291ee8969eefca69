// Stand-in for Braroro.Elvovia.TC.Omnia.EventsSynchronization (the agent that keeps the Omnia server's events in
// step) together with the Omnia server itself, a server that can't be had: the server's current events are kept in
// memory, starting from the "ServerEvents" section of the sample data file (StubData:File).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel;
using Microsoft.Extensions.DependencyInjection.Extensions;
using OmniaServer.DataLayer.V5.Events;

namespace Braroro.Elvovia.TC.Omnia.EventsSynchronization
{
    public interface ISynchronizerAgent
    {
        /// <summary>Stores each event (new, or an update of the one with its code or Uuid); one result per event.</summary>
        EventAddOrUpdateResult[] AddOrUpdate(IEnumerable<Event> events);

        /// <summary>Ends each event named by a request; one result per request.</summary>
        EventTerminateOrCloseResult[] Terminate(IEnumerable<EventTerminateOrCloseRequest> requests);

        /// <summary>The server's current (not ended) events.</summary>
        Task<List<Event>> GetServerEvents();
    }

    /// <summary>The in-memory Omnia server: current events by event code; new events get the next free number.</summary>
    public sealed class SynchronizerAgent : ISynchronizerAgent
    {
        private readonly Dictionary<string, Event> events = new Dictionary<string, Event>();
        private readonly object locker = new object();
        private int lastCode;

        public SynchronizerAgent(StubDataFile data)
        {
            foreach (var item in data.Read<List<Event>>("ServerEvents") ?? new List<Event>())
            {
                this.Store(item, keepCode: true);
            }

            Logger.Info($"Omnia server stand-in: {this.events.Count} events loaded from the sample data.");
        }

        public EventAddOrUpdateResult[] AddOrUpdate(IEnumerable<Event> events)
        {
            lock (this.locker)
            {
                return events.Select(item => new EventAddOrUpdateResult { NewEvent = Copy(this.Store(Copy(item))) }).ToArray();
            }
        }

        public EventTerminateOrCloseResult[] Terminate(IEnumerable<EventTerminateOrCloseRequest> requests)
        {
            lock (this.locker)
            {
                return requests.Select(request =>
                {
                    var code = string.IsNullOrEmpty(request.EventCode) ? this.FindByUuid(request.Uuid) : request.EventCode;
                    var ended = code != null && this.events.Remove(code);
                    Logger.Info(ended
                        ? $"Omnia server stand-in: event {code} (Uuid {request.Uuid}) ended."
                        : $"Omnia server stand-in: no current event with code '{request.EventCode}' or Uuid '{request.Uuid}' to end.");
                    return new EventTerminateOrCloseResult { Success = ended };
                }).ToArray();
            }
        }

        public Task<List<Event>> GetServerEvents()
        {
            lock (this.locker)
            {
                return Task.FromResult(this.events.Values.Select(Copy).ToList());
            }
        }

        /// <summary>
        /// Keeps the event under its known code, or under the code of the current event with its Uuid, or under a new
        /// code; the sample data's events (keepCode) keep the code they come with.
        /// </summary>
        private Event Store(Event item, bool keepCode = false)
        {
            var code = !string.IsNullOrEmpty(item.EventCode) && (keepCode || this.events.ContainsKey(item.EventCode)) ? item.EventCode : this.FindByUuid(item.Uuid);
            var isNew = code == null || !this.events.ContainsKey(code);
            if (code == null)
            {
                do
                {
                    code = (++this.lastCode).ToString();
                }
                while (this.events.ContainsKey(code));
            }

            item.EventCode = code;
            this.events[code] = item;
            Logger.Info($"Omnia server stand-in: event {code} (Uuid {item.Uuid}) {(isNew ? "added" : "updated")}.");
            return item;
        }

        private string FindByUuid(string uuid)
            => string.IsNullOrEmpty(uuid) ? null : this.events.Values.FirstOrDefault(e => e.Uuid == uuid)?.EventCode;

        /// <summary>The server keeps and hands out its own copies, as one across the network would.</summary>
        private static Event Copy(Event item) => JsonSerializer.Deserialize<Event>(JsonSerializer.Serialize(item));
    }

    public static class EventsSynchronizationRegistration
    {
        /// <summary>Registers the agent (one Omnia server per host) and the gateway settings.</summary>
        public static DependencyFactoryBase UseOmniaEventsSynchronization(this DependencyFactoryBase factory)
        {
            factory.Services.TryAddSingleton<ISynchronizerAgent, SynchronizerAgent>();
            return factory.UseOmniaServerGateway();
        }
    }
}
