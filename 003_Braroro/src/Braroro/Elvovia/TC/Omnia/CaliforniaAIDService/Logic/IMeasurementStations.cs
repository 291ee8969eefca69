using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Logic
{
    /// <summary>
    /// The configured measurement stations and the California incident-detection algorithm over their occupancy.
    /// </summary>
    public interface IMeasurementStations
    {
        /// <summary>The stations of all corridors in MeasurementStations.json, each once.</summary>
        List<MeasurementStation> Stations { get; }

        /// <summary>
        /// True for the first threshold pair whose three values reach their limits, giving the upstream station,
        /// the values and its sample time; otherwise false and the reason in message.
        /// </summary>
        bool ProcessIncidentDetection(Dictionary<int, (double OccupancyPercentage, DateTime TimeStamp)> occupancyData, List<Threshold> thresholds,
            out int measurementStationId, out string message, out DateTime sampleTime);
    }
}
