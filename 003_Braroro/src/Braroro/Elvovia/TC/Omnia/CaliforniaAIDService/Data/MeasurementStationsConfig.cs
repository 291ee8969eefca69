using System.Collections.Generic;
using CaliforniaAIDService.Data;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data
{
    /// <summary>
    /// Content of MeasurementStations.json: the corridors with their stations and thresholds.
    /// </summary>
    public class MeasurementStationsConfig
    {
        public List<Corridor> Corridors { get; set; }
    }
}
