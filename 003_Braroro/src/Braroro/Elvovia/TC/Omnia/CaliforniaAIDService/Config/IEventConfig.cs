using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// Settings of the traffic events the task sends: the event type entries and the users, source and delegate
    /// written on each event.
    /// </summary>
    public interface IEventConfig
    {
        List<EventTypeConfig> EventTypeConfig { get; }
        string CreatorUser { get; }
        string ValidatorUser { get; }
        string Source { get; }
        string Delegate { get; }
    }
}
