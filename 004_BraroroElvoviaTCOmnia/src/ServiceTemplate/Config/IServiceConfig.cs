using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate.Config
{
    public interface IServiceConfig
    {
        /// <summary>
        /// Logged by CoreService on each tick of its timer.
        /// </summary>
        string TimerElapsedMessage { get; }
        TimerOptions Timer { get; }
        int PathsCacheDurationMinutes { get; }
        /// <summary>
        /// When it holds ids, only those paths are handed out.
        /// </summary>
        IEnumerable<long> PathIdsFilter { get; }
        /// <summary>
        /// Arcs left out of every path.
        /// </summary>
        IEnumerable<long> IgnoredArcsIds { get; }
    }
}
