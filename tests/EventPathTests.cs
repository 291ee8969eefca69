/*
 * Checks the EventPath service against its sample file: listing paths, fetching one by GUID, the
 * supported measures and the per-path measures built from server events lying on a path's arcs.
 * Measures fetches one path's answer, asserts it holds exactly one measure and indexes that
 * measure's data by key, so each test reads a configuration key's flag value and the matching
 * event code. Settings passed to Start override configuration, among them the stub file itself,
 * the console tick message and interval, the path and arc filters and the paths cache duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel;
using Braroro.Elvovia.TC.Omnia.ServiceTemplate;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    /// <summary>The EventPath service (004) on its sample data, stubdata/eventpath.json.</summary>
    public class EventPathTests
    {
        /// <summary>
        /// North and Coast are the sample paths with event configurations; Bypass has none, so it
        /// is reachable by GUID but left out of the list.
        /// </summary>
        private const string North = "11111111-1111-4111-8111-111111111111";
        private const string Coast = "22222222-2222-4222-8222-222222222222";
        private const string Bypass = "33333333-3333-4333-8333-333333333333";

        /// <summary>
        /// Unlike the diversion tests, nothing is awaited after start; every call here reads data
        /// on request.
        /// </summary>
        private static Task<RunningService> Start(params string[] settings) => RunningService.StartAsync(DependencyFactory.Instance, settings);

        /// <summary>
        /// ToDictionary throws on a repeated key, so this helper also enforces that a path answers
        /// each configuration key at most once.
        /// </summary>
        private static async Task<Dictionary<string, Datum>> Measures(RunningService s, string guid)
        {
            var measure = await s.Http.GetFromJsonAsync<EventPathMeasure>($"v1/EventPath/{guid}/measures");
            return Assert.Single(measure.Measures).Data.ToDictionary(d => d.Key);
        }

        private static async Task<HttpStatusCode> Status(RunningService s, string url) => (await s.Http.GetAsync(url)).StatusCode;

        [Fact]
        public async Task SupportedMeasures_OneNumberPerDistinctConfigKey()
        {
            await using var s = await Start();
            // Five sample configurations give four measure types, since two of them share a key.
            var measures = await s.Http.GetFromJsonAsync<List<SupportedMeasure>>("v1/EventPath/supportedmeasures");
            // five configurations, two of them with the same key
            Assert.Equal(new[] { "Accident_any_2_1", "Congestion_Queue_3_3", "Roadworks_Lane closure_1_2", "Weather_Fog_any_any" }, measures.Select(m => m.MeasureType).OrderBy(t => t));
            Assert.All(measures, m => Assert.Equal("Number", m.UnitOfMeasure));
        }

        [Fact]
        public async Task Paths_OnlyThoseWithEventConfigurations_KeptInTheCache()
        {
            await using var s = await Start();
            var paths = await s.Http.GetFromJsonAsync<List<Equipment>>("v1/EventPath");
            Assert.Equal(new[] { (North, "North ring"), (Coast, "Coast road") }, paths.Select(p => (p.GUID, p.Description)));
            // After the first listing, the paths sit in the service's memory cache under this
            // fixed key.
            Assert.True(s.Services.GetRequiredService<IMemoryCache>().TryGetValue("EventPathSolver.Paths", out _));
        }

        [Fact]
        public async Task Path_ByGuid_EmptyGuidIsNotFound()
        {
            await using var s = await Start();
            var path = Assert.Single(await s.Http.GetFromJsonAsync<List<Equipment>>($"v1/EventPath/{Bypass}"));
            Assert.Equal((Bypass, "Old town bypass"), (path.GUID, path.Description));
            // The empty GUID answers 404 here, but 400 on the measures route below.
            Assert.Equal(HttpStatusCode.NotFound, await Status(s, $"v1/EventPath/{Guid.Empty}"));
        }

        [Fact]
        public async Task Measures_FlagConfigsMatchedByServerEventsOnThePathArcs()
        {
            await using var s = await Start();
            // A value of "1" flags a configuration matched by an event, with Group holding that
            // event's code; "0" with a null Group means none matched.
            var north = await Measures(s, North);
            // event 9001 on arc 102: type exact, subtype by "any", severity and impact exact
            Assert.Equal(("1", "9001"), (north["Accident_any_2_1"].Value, north["Accident_any_2_1"].Group));
            // event 9002 on arc 103 has impact 3, not 2; event 9004 matches but lies off every path
            Assert.Equal(("0", null), (north["Roadworks_Lane closure_1_2"].Value, north["Roadworks_Lane closure_1_2"].Group));
            Assert.Equal("0", north["Congestion_Queue_3_3"].Value);

            var coast = await Measures(s, Coast);
            Assert.Equal(("1", "9003"), (coast["Weather_Fog_any_any"].Value, coast["Weather_Fog_any_any"].Group));
            Assert.Equal("0", coast["Accident_any_2_1"].Value);

            Assert.Equal(HttpStatusCode.BadRequest, await Status(s, $"v1/EventPath/{Guid.Empty}/measures"));
            // An unknown but well-formed GUID answers 404, unlike the empty GUID's 400.
            Assert.Equal(HttpStatusCode.NotFound, await Status(s, $"v1/EventPath/{Guid.NewGuid()}/measures"));
        }

        [Fact]
        public async Task Measures_TwoConfigsOnAPathWithTheSameKey_ShareOneEntry()
        {
            // Copies the sample to a unique temporary file and adds configuration 4 to North, then
            // starts the service on the copy through the StubData:File override.
            var file = Path.Combine(Path.GetTempPath(), $"eventpath-{Guid.NewGuid():N}.json");
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubdata", "eventpath.json")));
            root["PathEventConfigs"].AsArray().Add(new JsonObject { ["Guid"] = North, ["EventConfigId"] = 4 });
            File.WriteAllText(file, root.ToJsonString());
            await using var s = await Start("--StubData:File=" + file);

            var north = await Measures(s, North);
            // North still has three entries: the added configuration shares a key with one already
            // there, so both land in one entry with the same matching event.
            Assert.Equal(3, north.Count);
            Assert.Equal(("1", "9001"), (north["Accident_any_2_1"].Value, north["Accident_any_2_1"].Group));
            File.Delete(file);
        }

        [Fact]
        public async Task CoreService_LogsTheConfiguredMessageOnEachTick()
        {
            var message = "tick-" + Guid.NewGuid();
            // Console output goes to a synchronized writer for the test, and finally restores the
            // original writer even if the assertion throws.
            var console = Console.Out;
            var output = new StringWriter();
            var synced = TextWriter.Synchronized(output);
            Console.SetOut(synced);
            try
            {
                await using var s = await Start("--ServiceConfig:TimerElapsedMessage=" + message, "--ServiceConfig:Timer:Interval=0.1");
                Assert.True(await RunningService.Eventually(() =>
                {
                    // Reading under a lock on the synchronized writer keeps a timer write from
                    // landing mid-read.
                    lock (synced)
                    {
                        // At least two occurrences show the message is written on repeated ticks,
                        // not only once.
                        return Regex.Matches(output.ToString(), message).Count >= 2;
                    }
                }));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task Settings_KeepOnlyFilteredPaths_AndLeaveOutIgnoredArcs()
        {
            // The path filter keeps only path id 1, arc 102 is ignored, and a cache duration of 0
            // keeps the list out of the memory cache.
            await using var s = await Start("--ServiceConfig:PathIdsFilter:0=1", "--ServiceConfig:IgnoredArcsIds:0=102", "--ServiceConfig:PathsCacheDurationMinutes=0");
            Assert.Equal(new[] { North }, (await s.Http.GetFromJsonAsync<List<Equipment>>("v1/EventPath")).Select(p => p.GUID));
            // Coast is filtered out, so its measures answer 404.
            Assert.Equal(HttpStatusCode.NotFound, await Status(s, $"v1/EventPath/{Coast}/measures"));
            // event 9001 lies only on the ignored arc 102
            Assert.Equal("0", (await Measures(s, North))["Accident_any_2_1"].Value);
            Assert.False(s.Services.GetRequiredService<IMemoryCache>().TryGetValue("EventPathSolver.Paths", out _));
        }
    }
}
