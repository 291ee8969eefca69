// Stand-in for the Omnia server's event data model (OmniaServer.DataLayer.V3/V4/V5.Events) and for the
// Braroro.Italia.TC.Libs.GeoJson geometry the events carry: plain data classes, only the members the services use,
// all readable from and writable to JSON (public settable properties, parameterless constructors).
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Italia.TC.Libs.GeoJson;

namespace Braroro.Italia.TC.Libs.GeoJson
{
    /// <summary>A GeoJSON line string: its positions, each a list of numbers.</summary>
    public class GeoLineString
    {
        public string Type => "LineString";

        public List<List<double>> Coordinates { get; set; } = new List<List<double>>();
    }
}

namespace OmniaServer.DataLayer.V3.Events
{
    public class Classification
    {
        public string Id { get; set; }
    }

    public class Type
    {
        public int Id { get; set; }

        public string Description { get; set; }
    }

    public class Subtype
    {
        public int Id { get; set; }

        public string Description { get; set; }
    }

    public class Category
    {
        public Type Type { get; set; }

        public Subtype Subtype { get; set; }
    }

    public class StartTime
    {
        public DateTime Value { get; set; }
    }

    public class UpdateTime
    {
        public DateTime Value { get; set; }
    }

    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class Source
    {
        public string Processor { get; set; }

        public string Delegate { get; set; }
    }
}

namespace OmniaServer.DataLayer.V4.Events
{
    /// <summary>The incident attributes of an event.</summary>
    public class Situation
    {
        public string LanesBitmask { get; set; }
    }

    public class Status
    {
        public string Id { get; set; }
    }
}

namespace OmniaServer.DataLayer.V5.Events
{
    public class ArcProperty
    {
        public string Id { get; set; }
    }

    /// <summary>Where an event lies: on arcs ("Arcs") or on a geometry ("Geometry"), with a reference point.</summary>
    public class Location
    {
        public string Type { get; set; }

        public List<ArcProperty> Arcs { get; set; } = new List<ArcProperty>();

        public double X { get; set; }

        public double Y { get; set; }

        public GeoLineString Geometry { get; set; }
    }

    public class Event
    {
        /// <summary>The server's code of the event; empty until the server has stored it.</summary>
        public string EventCode { get; set; }

        /// <summary>The sender's own id of the event: the value of its "Uuid" parameter.</summary>
        public string Uuid => this.Parameters?.FirstOrDefault(p => p.Key == "Uuid")?.Value;

        public string Description { get; set; }

        public bool IsReadOnly { get; set; }

        public List<string> Details { get; set; } = new List<string>();

        public string CreatorUserName { get; set; }

        public string ValidatorUserName { get; set; }

        public int Impact { get; set; }

        public OmniaServer.DataLayer.V3.Events.Classification Classification { get; set; }

        public OmniaServer.DataLayer.V3.Events.Category Category { get; set; }

        public OmniaServer.DataLayer.V4.Events.Situation IncidentAttributes { get; set; }

        public OmniaServer.DataLayer.V4.Events.Status Status { get; set; }

        public OmniaServer.DataLayer.V3.Events.StartTime StartTime { get; set; }

        public OmniaServer.DataLayer.V3.Events.UpdateTime UpdateTime { get; set; }

        public List<OmniaServer.DataLayer.V3.Events.Parameter> Parameters { get; set; } = new List<OmniaServer.DataLayer.V3.Events.Parameter>();

        public OmniaServer.DataLayer.V3.Events.Source Source { get; set; }

        public Location Location { get; set; }
    }
}
