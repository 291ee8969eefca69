// Stand-in for Braroro.Elvovia.TC.Libs.DataLayer.Diversion and .ControllerSupportedCommands, and for their part of the
// Omnia data-layer registration (UseDataLayerOmnia). The database is a server that can't be had: the diversion
// scenarios are kept in memory, loaded at start from the "Diversions" section of the sample data file.
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DiversionModel = Braroro.Elvovia.TC.Libs.DataModels.Diversion.Diversion;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Diversion
{
    public interface IDiversionAgent
    {
        /// <summary>One row per scenario, path and arc, ordered by DiversionId, then PathId, then arc Index.</summary>
        IEnumerable<DiversionPathArc> SelectAll();

        /// <summary>The active scenarios (without paths), with their event and last activation date.</summary>
        IEnumerable<DiversionModel> SelectActive();

        /// <summary>
        /// Records the scenario active when the diversion carries an event code (the code "NO-EVENT" meaning active
        /// without an event), stamping the activation time; inactive, with no event, when its event code is empty.
        /// </summary>
        void SetActive(DiversionModel diversion);
    }

    internal sealed class DiversionAgent : IDiversionAgent
    {
        private const string NoEvent = "NO-EVENT";
        private readonly object sync = new object();
        private readonly List<DiversionModel> scenarios;

        public DiversionAgent(StubDataFile data)
            => this.scenarios = data.Read<List<DiversionModel>>("Diversions") ?? new List<DiversionModel>();

        public IEnumerable<DiversionPathArc> SelectAll()
        {
            lock (this.sync)
            {
                return (from d in this.scenarios.OrderBy(d => d.DiversionId)
                        from p in (d.PathList ?? new List<Path>()).OrderBy(p => p.PathId)
                        from a in (p.ArcList ?? new List<Arc>()).OrderBy(a => a.Index)
                        select new DiversionPathArc
                        {
                            DiversionId = d.DiversionId, Description = d.Description, Guid = d.Guid, ScenarioExtId = d.ScenarioExtId,
                            ScenarioDescription = d.ScenarioDescription, ScenarioIsActive = d.IsActive, EventId = d.EventId, EventCode = d.EventCode,
                            PathId = p.PathId, Compliance = p.Compliance,
                            ArcId = a.ArcId, Index = a.Index, ArcX = a.ArcX, ArcY = a.ArcY, ArcExternalId = a.ArcExternalId,
                        }).ToList();
            }
        }

        public IEnumerable<DiversionModel> SelectActive()
        {
            lock (this.sync)
            {
                return this.scenarios.Where(d => d.IsActive).Select(d => new DiversionModel
                {
                    DiversionId = d.DiversionId, Description = d.Description, Guid = d.Guid, ScenarioExtId = d.ScenarioExtId,
                    ScenarioDescription = d.ScenarioDescription, IsActive = true, EventId = d.EventId, EventCode = d.EventCode,
                    LastActivationDate = d.LastActivationDate,
                }).ToList();
            }
        }

        public void SetActive(DiversionModel diversion)
        {
            lock (this.sync)
            {
                var scenario = this.scenarios.FirstOrDefault(d => d.DiversionId == diversion.DiversionId)
                    ?? throw new KeyNotFoundException($"No diversion scenario {diversion.DiversionId}.");
                scenario.IsActive = !string.IsNullOrEmpty(diversion.EventCode);
                scenario.EventCode = scenario.IsActive && diversion.EventCode != NoEvent ? diversion.EventCode : null;
                scenario.EventId = null;
                if (scenario.IsActive)
                {
                    scenario.LastActivationDate = Clock.Now;
                }

                Logger.Info($"DiversionAgent - scenario {scenario.DiversionId} recorded {(scenario.IsActive ? $"active (event '{scenario.EventCode}') at {scenario.LastActivationDate:o}" : "inactive")}.");
            }
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands
{
    /// <summary>The stored supported commands of the controllable objects (nothing here reads them).</summary>
    public interface ISupportedCommandsAgent
    {
    }

    internal sealed class SupportedCommandsAgent : ISupportedCommandsAgent
    {
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static partial class DataLayerOmniaRegistration
    {
        static partial void RegisterDiversion(DependencyFactoryBase factory)
        {
            factory.Services.TryAddSingleton<IDiversionAgent, DiversionAgent>();
            factory.Services.TryAddSingleton<ISupportedCommandsAgent, SupportedCommandsAgent>();
        }
    }
}
