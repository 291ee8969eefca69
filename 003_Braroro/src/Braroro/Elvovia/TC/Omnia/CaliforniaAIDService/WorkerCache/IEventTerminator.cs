using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    /// <summary>
    /// Queue of requests that end detected events on the server.
    /// </summary>
    public interface IEventTerminator
    {
        bool HasPendingTerminations { get; }
        void RequestTermination(EventTerminateOrCloseRequest request);
        Task TerminatePendingEventsAsync();
        bool IsEventProcessed(string eventUid);
        void MarkEventAsProcessed(string eventId);
    }
}
