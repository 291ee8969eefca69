// Stand-in for Braroro.Elvovia.TC.Libs.DataLayer.EventPathSolver: the event-path agent of the Omnia database.
// The database is a server that can't be had: its tables are held in memory, loaded once from the sample data file
// (setting StubData:File, sections Paths, PathArcs, EventConfigs, PathEventConfigs).
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.EventPathSolver;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.DataLayer.EventPathSolver
{
    public interface IEventPathAgent
    {
        /// <summary>The event configurations.</summary>
        List<EvtConfig> SelectEvtConfig();

        /// <summary>Which event configurations each path (by its Guid) has.</summary>
        List<EvtPathConfig> SelectEvtPathConfig();

        List<PathRow> SelectPaths();

        /// <summary>The arcs of every path (PathId, IdArc).</summary>
        List<PathArcRow> SelectPathArcs();
    }

    /// <summary>An event configuration: "any" in a field other than EVTTYPE matches every value.</summary>
    public class EvtConfig
    {
        public long EventConfigId { get; set; }
        public string EVTTYPE { get; set; }
        public string EVT_SUBTYPE { get; set; }
        public string SEVERITY { get; set; }
        public string IMPACT { get; set; }
    }

    public class EvtPathConfig
    {
        public Guid Guid { get; set; }
        public long EventConfigId { get; set; }
    }

    public class PathRow
    {
        public long Id { get; set; }
        public Guid Guid { get; set; }
        public string Description { get; set; }
    }

    public class PathArcRow
    {
        public long PathId { get; set; }
        public long IdArc { get; set; }
    }

    internal sealed class EventPathAgent : IEventPathAgent
    {
        private readonly List<PathRow> paths;
        private readonly List<PathArcRow> pathArcs;
        private readonly List<EvtConfig> evtConfigs;
        private readonly List<EvtPathConfig> evtPathConfigs;

        public EventPathAgent(StubDataFile data)
        {
            this.paths = data.Read<List<PathRow>>("Paths") ?? new List<PathRow>();
            this.pathArcs = data.Read<List<PathArcRow>>("PathArcs") ?? new List<PathArcRow>();
            this.evtConfigs = data.Read<List<EvtConfig>>("EventConfigs") ?? new List<EvtConfig>();
            this.evtPathConfigs = data.Read<List<EvtPathConfig>>("PathEventConfigs") ?? new List<EvtPathConfig>();
            Logger.Info($"EventPathAgent - {this.paths.Count} paths, {this.pathArcs.Count} path arcs, {this.evtConfigs.Count} event configurations, {this.evtPathConfigs.Count} path-event configurations from {data.Path}");
        }

        public List<EvtConfig> SelectEvtConfig() => this.evtConfigs.ToList();

        public List<EvtPathConfig> SelectEvtPathConfig() => this.evtPathConfigs.ToList();

        public List<PathRow> SelectPaths() => this.paths.ToList();

        public List<PathArcRow> SelectPathArcs() => this.pathArcs.ToList();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static partial class DataLayerOmniaRegistration
    {
        static partial void RegisterEventPath(DependencyFactoryBase factory)
            => factory.Services.TryAddSingleton<IEventPathAgent, EventPathAgent>();
    }
}
