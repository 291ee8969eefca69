/*
 * Settable enable flag and timer options behind the read-only interface, marked with section name
 * "TaskArchive".
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  [ConfigSection("TaskArchive")]
  public class TaskArchiveConfig : ITaskArchiveConfig
  {
    public bool Enabled { get; set; }
    public TimerOptions Timer { get; set; }
  }
}
