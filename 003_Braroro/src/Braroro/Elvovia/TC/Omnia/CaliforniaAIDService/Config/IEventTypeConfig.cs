namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config
{
    /// <summary>
    /// One event type entry: the algorithm name it belongs to, its event type key, and the category and
    /// classification the event gets.
    /// </summary>
    public interface IEventTypeConfig
    {
        string CaliforniaTypeName { get; }
        int EventType { get; }
        int Type { get; }
        int SubType { get; }
        int Severity { get; }
    }
}
