using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// An entry of EventConfig's list; registered alone it is bound from the first entry of that list.
    /// </summary>
    [ConfigSection("EventConfig:EventTypeConfig:0")]
    public class EventTypeConfig : IEventTypeConfig
    {
        public string CaliforniaTypeName { get; set; }
        public int EventType { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public int Severity { get; set; }
    }
}
