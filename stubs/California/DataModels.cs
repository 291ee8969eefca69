// Stand-in for the asset and measurement models of Braroro.Elvovia.TC.Libs.DataModels that CaliforniaAIDService
// reads: status-map assets and the samples of a measurement station.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        MeasurementStation,
        DetectionUnit,
    }

    /// <summary>A field device known to the status map.</summary>
    public class Asset
    {
        public int Id { get; set; }

        public AssetType Type { get; set; }
    }

    public enum SampleType
    {
        Occupancy,
        Flow,
        Speed,
    }

    /// <summary>What a sample measures.</summary>
    public class SampleDescriptor
    {
        public SampleType Type { get; set; }
    }

    public class Sample
    {
        public SampleDescriptor Type { get; set; }

        public DateTime SampleTime { get; set; }

        /// <summary>Occupancy in percent, flow in vehicles per hour, speed in km/h.</summary>
        public double Value { get; set; }
    }

    /// <summary>Samples taken at one measurement station.</summary>
    public class Measurement
    {
        public int MeasurementStationId { get; set; }

        public List<Sample> Samples { get; set; } = new List<Sample>();
    }
}
