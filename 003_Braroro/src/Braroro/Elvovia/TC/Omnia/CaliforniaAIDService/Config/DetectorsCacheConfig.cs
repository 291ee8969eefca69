using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// Detectors cache settings from the DetectorsCache section.
    /// </summary>
    [ConfigSection("DetectorsCache")]
    public class DetectorsCacheConfig : IDetectorsCacheConfig
    {
    }
}
