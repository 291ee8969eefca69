/*
 * Bound from the EventConfig section and served through IEventConfig; the event type entry list
 * starts out empty, not null.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// Event settings from the EventConfig section.
    /// </summary>
    [ConfigSection("EventConfig")]
    public class EventConfig : IEventConfig
    {
        public List<EventTypeConfig> EventTypeConfig { get; set; } = new List<EventTypeConfig>();
        public string CreatorUser { get; set; }
        public string ValidatorUser { get; set; }
        public string Source { get; set; }
        public string Delegate { get; set; }
    }
}
