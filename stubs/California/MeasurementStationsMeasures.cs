// Stand-in for Braroro.Elvovia.TC.Libs.DataLayer.MeasurementStationsMeasures and its Omnia-database agent. The
// database is a server that can't be had: the samples are the "Measurements" section of the sample data file
// (StubData:File), read again at each call so samples added while a service runs are seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.DataLayer.MeasurementStationsMeasures;
using Braroro.Elvovia.TC.Libs.DataModels;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.DataLayer
{
    /// <summary>The database could not be read.</summary>
    public class DataLayerException : Exception
    {
        public DataLayerException(string message)
            : base(message)
        {
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.MeasurementStationsMeasures
{
    public interface IMeasurementStationsMeasuresAgent
    {
        /// <summary>The station's measurements with their samples taken from <paramref name="from"/> to <paramref name="to"/>.</summary>
        List<Measurement> GetMeasurements(int measurementStationId, DateTime from, DateTime to);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia.MeasurementStationsMeasures
{
    public sealed class MeasurementStationsMeasuresAgent : IMeasurementStationsMeasuresAgent
    {
        private readonly StubDataFile data;

        public MeasurementStationsMeasuresAgent(StubDataFile data) => this.data = data;

        /// <summary>Sample times written in UTC are compared as local times, like the window.</summary>
        public List<Measurement> GetMeasurements(int measurementStationId, DateTime from, DateTime to)
        {
            if (this.data.Path == null || !File.Exists(this.data.Path))
            {
                throw new DataLayerException($"measurements database not available (sample data file '{this.data.Path}' not found)");
            }

            return (this.data.Read<List<Measurement>>("Measurements") ?? new List<Measurement>())
                .Where(m => m.MeasurementStationId == measurementStationId)
                .Select(m => new Measurement
                {
                    MeasurementStationId = m.MeasurementStationId,
                    Samples = (m.Samples ?? new List<Sample>())
                        .Select(s => { s.SampleTime = s.SampleTime.Kind == DateTimeKind.Utc ? s.SampleTime.ToLocalTime() : s.SampleTime; return s; })
                        .Where(s => s.SampleTime >= from && s.SampleTime <= to)
                        .ToList(),
                })
                .Where(m => m.Samples.Count > 0)
                .ToList();
        }
    }

    public static class MeasurementStationsMeasuresRegistration
    {
        public static DependencyFactoryBase UseDataLayerMeasurementStationsMeasures(this DependencyFactoryBase factory)
        {
            factory.Services.TryAddSingleton<IMeasurementStationsMeasuresAgent, MeasurementStationsMeasuresAgent>();
            return factory;
        }
    }
}
