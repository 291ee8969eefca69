using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Microsoft.AspNetCore.Builder;

namespace Braroro.Elvovia.Tests
{
    /// <summary>A service started as its Program starts it, on a free loopback port, with its broker in a folder of its own.</summary>
    internal sealed class RunningService : IAsyncDisposable
    {
        private RunningService(WebApplication app, string brokerFolder)
        {
            this.App = app;
            this.BrokerFolder = brokerFolder;
            this.Http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        }

        public WebApplication App { get; }

        public IServiceProvider Services => this.App.Services;

        public HttpClient Http { get; }

        public string BrokerFolder { get; }

        public static async Task<RunningService> StartAsync(DependencyFactoryBase factory, params string[] settings)
        {
            var brokerFolder = Path.Combine(Path.GetTempPath(), "broker-" + Guid.NewGuid().ToString("N"));
            var args = new[] { "--urls=http://127.0.0.1:0", "--MessageBroker:Folder=" + brokerFolder }.Concat(settings).ToArray();
            var app = ServiceProgram.Build(factory, args);
            await app.StartAsync();
            return new RunningService(app, brokerFolder);
        }

        /// <summary>The JSON lines sent on a topic so far.</summary>
        public string[] Messages(string topic)
        {
            var file = Path.Combine(this.BrokerFolder, topic + ".jsonl");
            return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
        }

        /// <summary>Polls until the condition holds (timer jobs), for at most ten seconds.</summary>
        public static async Task<bool> Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            return condition();
        }

        public async ValueTask DisposeAsync()
        {
            this.Http.Dispose();
            await this.App.StopAsync();
            await this.App.DisposeAsync();
        }
    }
}
