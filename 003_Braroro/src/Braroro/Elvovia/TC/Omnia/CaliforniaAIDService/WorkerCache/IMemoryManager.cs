namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    /// <summary>
    /// Periodic cleanup of processed event ids.
    /// </summary>
    public interface IMemoryManager
    {
        void StartCleanup();
    }
}
