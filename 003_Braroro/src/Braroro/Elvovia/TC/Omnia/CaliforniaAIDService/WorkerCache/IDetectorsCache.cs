using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache
{
    /// <summary>
    /// The measurement stations of the status map, by id.
    /// </summary>
    public interface IDetectorsCache
    {
        Asset GetMeasurementStationById(int stationId);
        List<Asset> GetAllMeasurementStations();
    }
}
