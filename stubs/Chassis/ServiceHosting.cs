// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting and .Util: timer-driven hosted services.
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        /// <summary>Seconds between two ticks.</summary>
        public double Interval { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    /// <summary>
    /// A hosted service whose work runs on a timer: the first tick at start, then every Interval
    /// seconds; a tick never overlaps the one before, and one that throws is logged.
    /// </summary>
    public abstract class HostedServiceBase : IHostedService, IDisposable
    {
        private readonly CancellationTokenSource stopping = new();
        private Timer timer;
        private int ticking;

        protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

        protected virtual void OnTimerElapsed(object? state)
        {
        }

        protected void StartTimer(TimerOptions options)
            => this.timer = new Timer(this.Tick, null, TimeSpan.Zero, TimeSpan.FromSeconds(options.Interval));

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            var running = this.ExecuteAsync(this.stopping.Token);
            return running.IsCompleted ? running : Task.CompletedTask;
        }

        public virtual Task StopAsync(CancellationToken cancellationToken)
        {
            this.stopping.Cancel();
            this.timer?.Change(Timeout.Infinite, Timeout.Infinite);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.timer?.Dispose();
                this.stopping.Dispose();
            }
        }

        private void Tick(object? state)
        {
            if (Interlocked.Exchange(ref this.ticking, 1) == 1)
            {
                return;
            }

            try
            {
                this.OnTimerElapsed(state);
            }
            catch (Exception e)
            {
                Logger.Error($"{this.GetType().Name} - timer tick failed", e);
            }
            finally
            {
                Interlocked.Exchange(ref this.ticking, 0);
            }
        }
    }

    public static class ServiceRegistration
    {
        public static DependencyFactoryBase RegisterService<T>(this DependencyFactoryBase factory)
            where T : class, IHostedService
        {
            factory.Services.AddHostedService<T>();
            return factory;
        }
    }
}
