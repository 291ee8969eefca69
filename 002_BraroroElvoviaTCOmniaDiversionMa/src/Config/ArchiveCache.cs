/*
 * Holds diversions in memory in a ConcurrentDictionary keyed by integer id, so several threads can
 * use it; entries are inserted, replaced or kept, and read back by id, by guid ignoring case, or
 * all at once.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  public class ArchiveCache : IArchiveCache
  {
    private ConcurrentDictionary<int, Libs.DataModels.Diversion.Diversion> dictDiversions;

    public ArchiveCache()
    {
      dictDiversions = new ConcurrentDictionary<int, Libs.DataModels.Diversion.Diversion>();
    }

    /// <summary>
    /// The indexer inserts a missing entry or replaces an existing one, so both branches end with
    /// this diversion stored under the id.
    /// </summary>
    public void AddOrUpdateDiversion(int diversionId, Libs.DataModels.Diversion.Diversion diversion)
    {
      if (dictDiversions.ContainsKey(diversionId))
      {
        dictDiversions[diversionId] = diversion;
        return;
      }

      dictDiversions[diversionId] = diversion;
    }

    /// <summary>
    /// An entry already stored under the id is kept, and the new diversion is not stored.
    /// </summary>
    public void AddDiversionIfNotExist(int diversionId, Libs.DataModels.Diversion.Diversion diversion)
    {
      if (!dictDiversions.ContainsKey(diversionId))
        dictDiversions.TryAdd(diversionId, diversion);
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public Libs.DataModels.Diversion.Diversion GetDiversion(int diversionId) => dictDiversions.TryGetValue(diversionId, out var diversion) ? diversion : null;

    /// <summary>
    /// Lowercases both sides to match guids without regard to case, scanning every entry; with no
    /// match, FirstOrDefault gives a default pair whose Value is null.
    /// </summary>
    public Libs.DataModels.Diversion.Diversion GetDiversion(string guid) => dictDiversions.Where(f => f.Value.Guid.ToLower() == guid.ToLower()).FirstOrDefault().Value;

    public ICollection<Libs.DataModels.Diversion.Diversion> GetAllDiversions() => dictDiversions.Values;
  }
}
