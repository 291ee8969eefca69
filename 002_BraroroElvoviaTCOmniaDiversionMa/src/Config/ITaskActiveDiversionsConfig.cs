/*
 * Read-only enable flag and timer options for the active-diversions task.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  public interface ITaskActiveDiversionsConfig
  {
    bool Enabled { get; }
    TimerOptions Timer { get; }
  }
}
