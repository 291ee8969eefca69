/*
 * A hosted background service that, once started, runs a timer with the configured options and
 * logs the configured message each time the timer fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Omnia.ServiceTemplate.Config;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel;

namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate
{
    public class CoreService : HostedServiceBase
    {
        private IServiceConfig config;

        // Initialize in constructor
        public CoreService(IServiceConfig config)
        {
            // Fails at construction, so a missing configuration is caught before the service runs.
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
           // Returns at once after starting the timer; the recurring work happens in
           // OnTimerElapsed.
           StartTimer(config.Timer);
          return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object? state) => Logger.Info(config.TimerElapsedMessage);
    }
}
