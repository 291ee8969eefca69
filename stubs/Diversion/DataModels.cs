// Stand-in for Braroro.Elvovia.TC.Libs.DataModels.Diversion (diversion scenarios with their paths and arcs),
// .DataModels.Controller (the command activations and supported commands of a controllable object) and the mapper
// configuration contracts (Libs.Abstractions.Mapping, Libs.DataModels.Adapters.ServiceRequest.Mapping).
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Diversion
{
    /// <summary>A diversion scenario: its paths, and whether it is active with which event.</summary>
    public class Diversion
    {
        public int DiversionId { get; set; }

        public string Description { get; set; }

        public string Guid { get; set; }

        public int ScenarioExtId { get; set; }

        public string ScenarioDescription { get; set; }

        public int? EventId { get; set; }

        public string EventCode { get; set; }

        public bool IsActive { get; set; }

        public DateTime? LastActivationDate { get; set; }

        public List<Path> PathList { get; set; } = new List<Path>();
    }

    /// <summary>One route of a diversion; Compliance is a percentage.</summary>
    public class Path
    {
        public int PathId { get; set; }

        public int Compliance { get; set; }

        public List<Arc> ArcList { get; set; } = new List<Arc>();
    }

    /// <summary>A road-graph arc of a path, at position Index, with its reference point.</summary>
    public class Arc
    {
        public int ArcId { get; set; }

        public int Index { get; set; }

        public double ArcX { get; set; }

        public double ArcY { get; set; }

        public string ArcExternalId { get; set; }
    }

    public class DiversionCollection
    {
        public List<Diversion> Items { get; set; } = new List<Diversion>();
    }

    /// <summary>One flat row of the diversion-path-arc join: the scenario, one of its paths and one arc of it.</summary>
    public class DiversionPathArc
    {
        public int DiversionId { get; set; }

        public string Description { get; set; }

        public string Guid { get; set; }

        public int ScenarioExtId { get; set; }

        public string ScenarioDescription { get; set; }

        public bool ScenarioIsActive { get; set; }

        public int? EventId { get; set; }

        public string EventCode { get; set; }

        public int PathId { get; set; }

        public int Compliance { get; set; }

        public int ArcId { get; set; }

        public int Index { get; set; }

        public double ArcX { get; set; }

        public double ArcY { get; set; }

        public string ArcExternalId { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Controller
{
    public class CommandActivationsContainer
    {
        public List<CommandActivation> CommandActivations { get; set; } = new List<CommandActivation>();
    }

    /// <summary>A command sent to the object named by GUID.</summary>
    public class CommandActivation
    {
        public string GUID { get; set; }

        public string CommandType { get; set; }

        public List<CommandParameter> CommandParameters { get; set; } = new List<CommandParameter>();
    }

    public class CommandParameter
    {
        public string Parameter { get; set; }

        public string Value { get; set; }
    }

    public class SupportedCommand
    {
        public string CommandType { get; set; }

        public List<SupportedCommandParameter> SupportedCommandParameters { get; set; } = new List<SupportedCommandParameter>();
    }

    public class SupportedCommandParameter
    {
        public string Parameter { get; set; }

        public string ParameterType { get; set; }

        public List<SupportedValue> SupportedValues { get; set; } = new List<SupportedValue>();
    }

    public class SupportedValue
    {
        public string Value { get; set; }

        public string Detail { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    /// <summary>A set of object-mapping rules a service registers; nothing here reads them.</summary>
    public interface IMapperConfig
    {
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Adapters.ServiceRequest.Mapping
{
    /// <summary>The mapping rules of the service-request adapters (none are used by the services here).</summary>
    public class ServiceRequestMapper : Braroro.Elvovia.TC.Libs.Abstractions.Mapping.IMapperConfig
    {
    }
}
