using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// Read-only view of the detection task settings; the implementing class adds setters for binding.
    /// </summary>
    public interface ICaliforniaAIDConfig
    {
        bool Enabled { get; }
        TimerOptions Timer { get; }

        /// <summary>Minutes back from now in which a station's newest occupancy sample is looked for.</summary>
        int FromTime { get; }
    }
}
