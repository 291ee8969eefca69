using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// On/off switch, timer options and sample window from the CaliforniaAID section.
    /// </summary>
    [ConfigSection("CaliforniaAID")]
    public class CaliforniaAIDConfig : ICaliforniaAIDConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
        public int FromTime { get; set; }
    }
}
