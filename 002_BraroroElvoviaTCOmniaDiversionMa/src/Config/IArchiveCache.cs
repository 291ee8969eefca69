/*
 * Contract for the in-memory diversion store: write by integer id, either replacing or keeping an
 * existing entry, and read by id, by guid, or as the whole collection.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Config
{
  public interface IArchiveCache
  {
    void AddOrUpdateDiversion(int diversionId, Libs.DataModels.Diversion.Diversion diversion);
    void AddDiversionIfNotExist(int diversionId, Libs.DataModels.Diversion.Diversion diversion);
    Libs.DataModels.Diversion.Diversion GetDiversion(int diversionId);
    Libs.DataModels.Diversion.Diversion GetDiversion(string guid);
    ICollection<Libs.DataModels.Diversion.Diversion> GetAllDiversions();
  }
}
