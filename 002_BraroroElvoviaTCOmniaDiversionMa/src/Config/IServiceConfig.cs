/*
 * Read-write settings for events: a create flag, a title suffix, and integer type, subtype and
 * severity.
 */
namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  public interface IServiceConfig
  {
    bool EventHaveToCreate { get; set; }
    string EventTitleSuffix { get; set; }
    int EventType { get; set; }
    int EventSubType { get; set; }
    int EventSeverity { get; set; }
  }
}
