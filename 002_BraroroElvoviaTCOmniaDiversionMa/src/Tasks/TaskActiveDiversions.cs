/*
 * Periodically syncs the active state of cached diversions with the agent's list of active
 * diversions. When config.Enabled is set, ExecuteAsync starts the base-class timer, and each tick
 * calls DoTask through OnTimerElapsed. DoTask first copies event data and an active flag onto each
 * cached diversion that appears in SelectActive. It then clears the event data and the flag on
 * every cached diversion that is absent from that list. Only diversions already in IArchiveCache
 * are touched, so the results depend on TaskArchive having filled the cache.
 */
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Tasks
{
    /// <summary>
    /// Hosted service that updates the active state of the archived diversions.
    /// </summary>
    public class TaskActiveDiversions : HostedServiceBase
    {
        private readonly ITaskActiveDiversionsConfig config;
        private readonly IDiversionAgent diversionAgent;
        private readonly IArchiveCache archiveCache;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">Parameters configuration</param>
        /// <param name="diversionAgent"></param>
        /// <param name="archiveCache"></param>
        /// <exception cref="ArgumentNullException">Wrong parameter type</exception>
        public TaskActiveDiversions(ITaskActiveDiversionsConfig config, IDiversionAgent diversionAgent, IArchiveCache archiveCache )
        {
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
            // "Work done." is not logged if DoTask throws.
            Logger.Info("Work done.");
        }

        /// <summary>
        /// ExecuteAsync method.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Running task</returns>
        protected override Task ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            // When the task is disabled no timer is started, so DoTask never runs. Either way
            // ExecuteAsync completes at once, and the work happens on timer callbacks.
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
            // This sequence is enumerated by the loop below and enumerated again by the Any check
            // for each archived id in the second pass.
            var activeDiversionList = diversionAgent.SelectActive();
            //Set to active
            foreach (var activeDiversion in activeDiversionList)
            {
                var diversion = archiveCache.GetDiversion(activeDiversion.DiversionId);
                // Null means the id is not in the cache, for example a diversion that TaskArchive
                // skipped because it had no paths. The diversion is still logged below.
                if (diversion != null)
                {
                    diversion.EventCode = activeDiversion.EventCode;
                    diversion.EventId = activeDiversion.EventId;
                    // LastActivationDate is only written here. The reset pass leaves it alone, so
                    // a deactivated diversion keeps its last activation date.
                    diversion.LastActivationDate = activeDiversion.LastActivationDate;
                    diversion.IsActive = true;
                }
                Logger.Info($"Active activeDiversion: {activeDiversion.DiversionId}-{activeDiversion.Description} Scenario ID: {activeDiversion.ScenarioExtId}.");
            }

            //Disable the status of diversions archived not included in the active diversions list.
            var diversionsArchiveList = archiveCache.GetAllDiversions().ToList();
            var archiveList = diversionsArchiveList.Select(f => f.DiversionId).ToList();
            foreach (var id in archiveList)
            {
                // Example: with active ids {1, 3} and cached ids {1, 2, 3}, only diversion 2 is
                // reset.
                if (activeDiversionList.Any(f => f.DiversionId == id))
                    continue;
                var diversion = archiveCache.GetDiversion(id);
                if (diversion == null)
                    continue;
                diversion.EventCode = "";
                diversion.EventId = null;
                diversion.IsActive = false;
            }
        }
    }
}
