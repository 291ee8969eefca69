/*
 * Settable implementation of the event settings, marked through the ConfigSection attribute with
 * the configuration section name "ServiceConfig".
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  [ConfigSection("ServiceConfig")]
  public class ServiceConfig : IServiceConfig
  {
    public bool EventHaveToCreate { get; set; }
    public string EventTitleSuffix { get; set; }
    public int EventType { get; set; }
    public int EventSubType { get; set; }
    public int EventSeverity { get; set; }
  }
}
