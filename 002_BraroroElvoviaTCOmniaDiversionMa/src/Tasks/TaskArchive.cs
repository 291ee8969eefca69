/*
 * Rebuilds the archive cache on a timer from the agent's flat diversion rows. When config.Enabled
 * is set, ExecuteAsync starts the base-class timer, and each tick runs DoTask. DoTask reads every
 * row from SelectAll, where each row carries diversion, path and arc fields together. Consecutive
 * rows are grouped into a Diversion holding Paths holding Arcs, and each diversion is passed to
 * AddOrUpdateDiversion under its DiversionId. IsActive starts from the row's ScenarioIsActive and
 * is later overwritten by TaskActiveDiversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Tasks
{
    /// <summary>
    /// Hosted service that loads the diversions into the archive cache.
    /// </summary>
    public class TaskArchive : HostedServiceBase
    {
        private readonly ITaskArchiveConfig config;
        private readonly IDiversionAgent diversionAgent;
        private readonly IArchiveCache archiveCache;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">Parameters configuration</param>
        /// <param name="diversionAgent"></param>
        /// <param name="archiveCache"></param>
        public TaskArchive(ITaskArchiveConfig config, IDiversionAgent diversionAgent, IArchiveCache archiveCache )
        {
            // A null dependency fails at construction with ArgumentNullException.
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.diversionAgent = diversionAgent ?? throw new ArgumentNullException(nameof(diversionAgent));
            this.archiveCache = archiveCache ?? throw new ArgumentNullException(nameof(archiveCache));
        }

        /// <summary>
        /// TimerElapsed handler
        /// </summary>
        /// <param name="state"></param>
        protected override void OnTimerElapsed(object state)
        {
            Logger.Info("Work has been started...");

            DoTask();
            Logger.Info("Work done.");
        }

        /// <summary>
        /// ExecuteAsync method.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Running task</returns>
        protected override Task ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            // When the task is disabled no timer starts, and this task never fills the cache.
            if (!config.Enabled)
                return Task.CompletedTask;

            StartTimer(config.Timer);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing">Indicates whether the method has been called from Dispose or finalizer</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void DoTask()
        {
            //Read local diversionPathLinksArcList cache
            var diversionPathLinksArcList = diversionAgent.SelectAll().ToList();

            // A single index walks the list across all three nested loops. It is advanced only
            // when an arc is consumed, so the outer loops progress only through the innermost one.
            // The list is materialized because the loops need Count and indexed access.
            var i = 0;
            while (i < diversionPathLinksArcList.Count)
            {
                // Diversion-level fields come from the first row of the group. Later rows of the
                // same diversion are read only for their path and arc data.
                var diversion = new Diversion()
                {
                    DiversionId = diversionPathLinksArcList[i].DiversionId,
                    Description = diversionPathLinksArcList[i].Description,
                    Guid = diversionPathLinksArcList[i].Guid,
                    ScenarioExtId = diversionPathLinksArcList[i].ScenarioExtId,
                    ScenarioDescription = diversionPathLinksArcList[i].ScenarioDescription,
                    EventId = diversionPathLinksArcList[i].EventId,
                    EventCode = diversionPathLinksArcList[i].EventCode,
                    PathList = new List<Path>(),
                    IsActive = diversionPathLinksArcList[i].ScenarioIsActive,
                };
                Logger.Debug($"ARCHIVE Diversion:{diversion.DiversionId}-{diversion.Description}. Scenario ID:{diversion.ScenarioExtId}-{diversion.ScenarioDescription}.");

                // Grouping only joins adjacent rows. Example: rows (D1,P1,A1), (D1,P1,A2),
                // (D1,P2,A3), (D2,P4,A5) give D1 with paths P1 [A1, A2] and P2 [A3], then D2 with
                // P4 [A5]. If D1 rows appeared again after D2, a second D1 would be built and
                // passed to the cache under the same id.
                while (i < diversionPathLinksArcList.Count && diversionPathLinksArcList[i].DiversionId == diversion.DiversionId)
                {
                    var path = new Path()
                    {
                        PathId = diversionPathLinksArcList[i].PathId,
                        Compliance = diversionPathLinksArcList[i].Compliance,
                        ArcList = new List<Arc>()
                    };

                    // Row i always matches the path just created from it, so this loop consumes at
                    // least one row on each pass of the enclosing loop. That keeps the loops from
                    // spinning without advancing.
                    while (i < diversionPathLinksArcList.Count && diversionPathLinksArcList[i].DiversionId == diversion.DiversionId && diversionPathLinksArcList[i].PathId == path.PathId)
                    {
                        var arc = new Arc
                        {
                            ArcId = diversionPathLinksArcList[i].ArcId,
                            Index = diversionPathLinksArcList[i].Index,
                            ArcX = diversionPathLinksArcList[i].ArcX,
                            ArcY = diversionPathLinksArcList[i].ArcY,
                            ArcExternalId = diversionPathLinksArcList[i].ArcExternalId
                        };
                        path.ArcList.Add(arc);
                        i++;
                    }

                    if (path.ArcList.Count > 0)
                    {
                        Logger.Debug($"ARCHIVE Diversion:{diversion.DiversionId}. Path ID:{path.PathId}. Compliance:{path.Compliance}%. Arcs count:{path.ArcList.Count}");
                        diversion.PathList.Add(path);
                    }
                }

                if (diversion.PathList.Count > 0)
                {
                    // DoTask only adds or updates entries. Cached diversions that no longer come
                    // back from SelectAll are not removed here.
                    archiveCache.AddOrUpdateDiversion(diversion.DiversionId, diversion);
                }
            }
        }
    }
}
