/*
 * Settable enable flag and timer options behind the read-only interface, marked with the
 * configuration section name "TaskActiveDiversions".
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  [ConfigSection("TaskActiveDiversions")]
  public class TaskActiveDiversionsConfig : ITaskActiveDiversionsConfig
  {
    public bool Enabled { get; set; }
    public TimerOptions Timer { get; set; }
  }
}
