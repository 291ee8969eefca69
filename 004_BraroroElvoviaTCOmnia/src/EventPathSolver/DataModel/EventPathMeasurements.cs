/*
 * Defines the response shape for path measurements. One EventPathMeasure holds timed Measure
 * entries, and each Measure holds a list of Group/Key/Value Datum items, with times and values
 * carried as strings.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel
{
    public class EventPathMeasure
    {
        public List<Measure> Measures { get; set; }

        public EventPathMeasure()
        {
            // Starts empty rather than null, so callers can add entries without a check.
            Measures = new List<Measure>();
        }
    }

    public class Measure
    {
        public string MeasureTimeUTC { get; set; }

        public List<Datum> Data { get; set; }
    }

    public class Datum
    {
        public string Group { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
