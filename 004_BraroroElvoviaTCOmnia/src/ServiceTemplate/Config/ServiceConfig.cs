/*
 * A settings class tied by its attribute to the "ServiceConfig" configuration section and
 * registered as IServiceConfig. CoreService reads Timer to start its timer and logs
 * TimerElapsedMessage on each tick.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;


namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate.Config
{
    [ConfigSection("ServiceConfig")]
    public class ServiceConfig : IServiceConfig
    {
        public string TimerElapsedMessage { get; set; }
        public TimerOptions Timer { get; set; }
        public int PathsCacheDurationMinutes { get; set; }
        public IEnumerable<long> PathIdsFilter { get; set; }
        public IEnumerable<long> IgnoredArcsIds { get; set; }
    }   
}
