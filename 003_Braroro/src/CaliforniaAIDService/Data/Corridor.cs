using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data;

namespace CaliforniaAIDService.Data;

/// <summary>
/// Plain data holder for one corridor; the lists are not initialised here, so they stay null until
/// a caller assigns them.
/// </summary>
public class Corridor
{
    // Unique identifier for the corridor
    public int CorridorID { get; set; }

    // Processing status for this corridor
    public bool EnableProcessing { get; set; }

    // List of thresholds associated with this corridor
    public List<Threshold> Thresholds { get; set; }

    // List of measurement stations specific to this corridor
    public List<MeasurementStation> MeasurementStations { get; set; }
}
