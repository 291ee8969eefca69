namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// Settings of the detectors cache; the cache reads none of them yet.
    /// </summary>
    public interface IDetectorsCacheConfig
    {
    }
}
