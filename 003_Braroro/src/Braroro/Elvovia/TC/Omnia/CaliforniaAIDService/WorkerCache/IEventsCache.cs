using System.Collections.Generic;
using OmniaServer.DataLayer.V5.Events;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    /// <summary>
    /// Events waiting to be sent to the server and events already sent.
    /// </summary>
    public interface IEventsCache
    {
        void Clear();
        IEnumerable<Event> GetAllCurrentCacheEvents();
        IEnumerable<Event> GetAllCurrentServerCacheEvents();
        void SetEvent(Event eventToSet);
        bool ContainsEvent(string eventUuid);
    }
}
