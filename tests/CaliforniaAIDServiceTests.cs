/*
 * Exercises the California AID incident detection both end to end and one piece at a time. The
 * timed tests start the service against a temporary copy of the sample data file and append
 * occupancy samples to that file while the service runs. They then read the results back from the
 * ISynchronizerAgent the service resolves. The other tests call IMeasurementStations, EventsCache,
 * EventTerminator and DetectorsCache directly, using hand-built inputs or the two fakes at the
 * end. Detection keeps each station's last occupancy between calls, so the order of samples and
 * calls within each test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Logic;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.MeasurementExtension;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel;
using Microsoft.Extensions.DependencyInjection;
using OmniaServer.DataLayer.V3.Events;
using Xunit;
using Asset = Braroro.Elvovia.TC.Libs.DataModels.Asset;
using AssetType = Braroro.Elvovia.TC.Libs.DataModels.AssetType;
using Event = OmniaServer.DataLayer.V5.Events.Event;

namespace Braroro.Elvovia.Tests
{
    public class CaliforniaAIDServiceTests
    {
        /// <summary>
        /// Limits for the pair 101→102, passed directly to ProcessIncidentDetection; the running
        /// service never sees this list.
        /// </summary>
        private static readonly List<Threshold> Pair = new() { new Threshold { UpstreamStationID = 101, DownstreamStationID = 102, OCCDF = 10, OCCRDF = 0.4, DOCCTD = 0.2 } };

        /// <summary>Adds occupancy samples to a temporary copy of the sample data file.</summary>
        private static void AddSamples(string file, params (int Station, double Occupancy, DateTime Time)[] samples)
        {
            // The first call for a file starts from the sample data copied beside the test
            // binaries. Later calls build on what earlier ones wrote, so samples accumulate. A
            // station missing from Measurements makes First throw.
            var root = JsonNode.Parse(File.ReadAllText(File.Exists(file) ? file : Path.Combine(AppContext.BaseDirectory, "stubdata", "california.json")));
            foreach (var (station, occupancy, time) in samples)
            {
                // Each sample is appended as an Occupancy sample. The "s" format writes the time
                // as a sortable timestamp without offset, down to whole seconds, so two samples
                // less than a second apart would get the same SampleTime.
                root["Measurements"].AsArray().First(m => (int)m["MeasurementStationId"] == station)["Samples"].AsArray()
                    .Add(new JsonObject { ["Type"] = new JsonObject { ["Type"] = "Occupancy" }, ["SampleTime"] = time.ToString("s"), ["Value"] = occupancy });
            }

            File.WriteAllText(file, root.ToJsonString());
        }

        /// <summary>
        /// A fresh name on each call keeps the tests from writing to one another's data file.
        /// </summary>
        private static string TempFile() => Path.Combine(Path.GetTempPath(), $"california-{Guid.NewGuid():N}.json");

        /// <summary>
        /// Stamps every value with the same time; a station given twice makes ToDictionary throw.
        /// </summary>
        private static Dictionary<int, (double OccupancyPercentage, DateTime TimeStamp)> Occ(DateTime time, params (int Station, double Occupancy)[] values)
            => values.ToDictionary(v => v.Station, v => (v.Occupancy, time));

        [Fact]
        public async Task Task_SendsOneEventPerIncidentSampleTime()
        {
            var file = TempFile();
            // These samples only give the pair its starting occupancies: 102 at 18 is the previous
            // value the later drop is measured against.
            var t0 = DateTime.Now.AddSeconds(-30);
            AddSamples(file, (101, 20, t0), (102, 18, t0), (103, 15, t0));
            await using var s = await RunningService.StartAsync(DependencyFactory.Instance, "--StubData:File=" + file, "--CaliforniaAID:Timer:Interval=0.2");
            var agent = s.Services.GetRequiredService<ISynchronizerAgent>();
            // A second of runs on the first samples sends nothing, because those readings have
            // nothing earlier to compare with.
            await Task.Delay(1000);
            Assert.Empty(await agent.GetServerEvents());

            // The upstream occupancy rises while the downstream one drops: an incident at 101.
            var t1 = DateTime.Now.AddSeconds(-5);
            AddSamples(file, (101, 35, t1), (102, 10, t1));
            // The event comes from a later timer run, so the count is polled until it reaches one.
            Assert.True(await RunningService.Eventually(() => agent.GetServerEvents().Result.Count == 1));
            var e = (await agent.GetServerEvents()).Single();
            // The Uuid names the upstream station and its sample time to the second, so another
            // detection on the same upstream sample yields the same Uuid.
            Assert.Equal($"AID-101-{t1:yyyyMMddHHmmss}", e.Uuid);
            // The figures follow from 101 at 35 and 102 falling from 18 to 10: OCCDF 35−10=25,
            // OCCRDF 25/35≈0.714, DOCCTD (18−10)/18≈0.444.
            Assert.Contains("pair 101->102: OCCDF=25 OCCRDF=0.714 DOCCTD=0.444", e.Description);
            Assert.Equal("3", e.Classification.Id);
            Assert.Equal((104, 1001), (e.Category.Type.Id, e.Category.Subtype.Id));
            Assert.Equal(("aid.operator", "aid.supervisor"), (e.CreatorUserName, e.ValidatorUserName));
            Assert.Equal(("CaliforniaAID", "TrafficControlRoom"), (e.Source.Processor, e.Source.Delegate));
            Assert.Equal(new[] { 34.0522, -118.4452 }, e.Location.Geometry.Coordinates.Single());

            // A further drop downstream is detected again on the same upstream sample: not sent again.
            AddSamples(file, (102, 5, t1.AddSeconds(1)));
            // Several runs see the new downstream sample, but the upstream sample time, and with
            // it the Uuid, is still t1.
            await Task.Delay(800);
            Assert.Single(await agent.GetServerEvents());
            File.Delete(file);
        }

        [Fact]
        public async Task Task_AnEventItCannotPrepare_IsSentOnALaterDetectionOfTheSameSample()
        {
            var file = TempFile();
            var t0 = DateTime.Now.AddSeconds(-30);
            AddSamples(file, (101, 20, t0), (102, 18, t0));
            // The indexed setting renames the first event type entry, so no entry called
            // California is found when an event is prepared.
            await using var s = await RunningService.StartAsync(DependencyFactory.Instance, "--StubData:File=" + file, "--CaliforniaAID:Timer:Interval=0.2", "--EventConfig:EventTypeConfig:0:CaliforniaTypeName=Other");
            var agent = s.Services.GetRequiredService<ISynchronizerAgent>();
            await Task.Delay(1000);

            // No event type entry named California: the detection sends nothing.
            var t1 = DateTime.Now.AddSeconds(-5);
            AddSamples(file, (101, 35, t1), (102, 10, t1));
            // The incident is detected, yet nothing reaches the server.
            await Task.Delay(1000);
            Assert.Empty(await agent.GetServerEvents());

            // Changing the singleton config at run time is enough for the next detection to
            // prepare the event.
            s.Services.GetRequiredService<IEventConfig>().EventTypeConfig[0].CaliforniaTypeName = "California";
            // A new downstream sample makes the service detect again on the upstream sample of t1.
            // The event goes out under t1's Uuid, so that sample was not recorded as handled when
            // preparing failed.
            AddSamples(file, (102, 5, t1.AddSeconds(1)));
            Assert.True(await RunningService.Eventually(() => agent.GetServerEvents().Result.Count == 1));
            Assert.Equal($"AID-101-{t1:yyyyMMddHHmmss}", (await agent.GetServerEvents()).Single().Uuid);
            File.Delete(file);
        }

        [Fact]
        public async Task Task_Disabled_NeverRuns()
        {
            var file = TempFile();
            AddSamples(file, (101, 20, DateTime.Now.AddSeconds(-10)), (102, 18, DateTime.Now.AddSeconds(-10)));
            // With a short interval, a timer that ran at all would have had several chances during
            // the wait below.
            await using var s = await RunningService.StartAsync(DependencyFactory.Instance, "--StubData:File=" + file, "--CaliforniaAID:Timer:Interval=0.1", "--CaliforniaAID:Enabled=false");
            await Task.Delay(500);

            // A run would have left the stations' occupancy as previous values in the singleton.
            s.Services.GetRequiredService<IMeasurementStations>().ProcessIncidentDetection(Occ(DateTime.Now, (101, 20), (102, 18)), Pair, out _, out var message, out _);
            // The call finds nothing earlier at 102, which shows that no run stored the file's
            // samples in the shared IMeasurementStations.
            Assert.Equal("no previous occupancy at 102 for pair 101->102", message);
            File.Delete(file);
        }

        [Fact]
        public async Task Terminator_EndsEventOnServerOnce()
        {
            await using var s = await RunningService.StartAsync(DependencyFactory.Instance, "--CaliforniaAID:Enabled=false");
            var agent = s.Services.GetRequiredService<ISynchronizerAgent>();
            // The event's only identity is its Uuid parameter. The empty event code in the
            // requests below makes the end go by Uuid.
            agent.AddOrUpdate(new[] { new Event { Parameters = { new Parameter("Uuid", "AID-101-20250602080000") } } });
            var terminator = s.Services.GetRequiredService<IEventTerminator>();

            terminator.RequestTermination(new EventTerminateOrCloseRequest("", "AID-101-20250602080000"));
            Assert.True(terminator.HasPendingTerminations);
            await terminator.TerminatePendingEventsAsync();
            Assert.Empty(await agent.GetServerEvents());
            // Once the event is ended, its Uuid counts as processed.
            Assert.True(terminator.IsEventProcessed("AID-101-20250602080000"));

            // A second request for a processed Uuid is dropped rather than queued.
            terminator.RequestTermination(new EventTerminateOrCloseRequest("", "AID-101-20250602080000"));
            Assert.False(terminator.HasPendingTerminations);
        }

        [Fact]
        public async Task Algorithm_Branches()
        {
            // The calls below run in order on one IMeasurementStations, and each result depends on
            // what the earlier calls left behind.
            await using var app = ServiceProgram.Build(DependencyFactory.Instance, Array.Empty<string>());
            var stations = app.Services.GetRequiredService<IMeasurementStations>();
            Assert.Equal(new[] { 101, 102, 103 }, stations.Stations.Select(x => x.MeasurementStationID));
            var t = DateTime.Now;

            Assert.False(stations.ProcessIncidentDetection(Occ(t, (101, 20), (102, 18)), new List<Threshold>(), out _, out var message, out _));
            Assert.Equal("no thresholds configured", message);
            Assert.False(stations.ProcessIncidentDetection(Occ(t, (101, 20)), Pair, out _, out message, out _));
            Assert.Equal("no data for pair 101->102", message);
            // Neither the call without thresholds nor the one lacking 102 stored an occupancy for
            // 102, so this call finds no previous value and keeps 18.
            Assert.False(stations.ProcessIncidentDetection(Occ(t, (101, 20), (102, 18)), Pair, out _, out message, out _));
            Assert.Equal("no previous occupancy at 102 for pair 101->102", message);
            // 102 stays at 18, giving DOCCTD 0. OCCDF 35−18=17 and OCCRDF 17/35≈0.486 pass their
            // limits, but the pair is still reported as below them.
            Assert.False(stations.ProcessIncidentDetection(Occ(t, (101, 35), (102, 18)), Pair, out _, out message, out _));
            Assert.Equal("pair 101->102 below the limits: OCCDF=17 OCCRDF=0.486 DOCCTD=0", message);

            var t2 = t.AddMinutes(1);
            // 102 drops from the stored 18 to 10, giving OCCDF 25, OCCRDF 0.714 and DOCCTD 0.444,
            // all over the limits. The station reported is the upstream one, with its sample time
            // t2.
            Assert.True(stations.ProcessIncidentDetection(Occ(t2, (101, 35), (102, 10)), Pair, out var station, out message, out var sampleTime));
            Assert.Equal((101, t2, "pair 101->102: OCCDF=25 OCCRDF=0.714 DOCCTD=0.444"), (station, sampleTime, message));
        }

        [Fact]
        public async Task Caches_RetryFailedSends()
        {
            // With one failure, the first send throws and the second succeeds.
            var agent = new FlakyAgent { FailuresLeft = 1 };
            new EventsCache(new EventConfig(), agent, new MemoryManager()).SetEvent(new Event { Parameters = { new Parameter("Uuid", "AID-1") } });
            Assert.True(await RunningService.Eventually(() => agent.Sent.Count == 1));
            // The cache sends in the background, so the sent list is polled; two AddOrUpdate calls
            // mean exactly one retry.
            Assert.Equal(2, agent.AddCalls);

            // A request the server always refuses is sent once and retried three times, then given up.
            var terminator = new EventTerminator(agent, new EventTypeConfig());
            terminator.RequestTermination(new EventTerminateOrCloseRequest("", "AID-2"));
            await terminator.TerminatePendingEventsAsync();
            Assert.Equal(4, agent.TerminateCalls);
            // After giving up, the request is neither pending nor counted as processed.
            Assert.False(terminator.HasPendingTerminations || terminator.IsEventProcessed("AID-2"));

            // Past the one-minute retry interval, a request given up stays given up.
            await Task.Delay(TimeSpan.FromSeconds(61));
            await terminator.TerminatePendingEventsAsync();
            // The count staying at four shows the abandoned request left the queue for good.
            Assert.Equal(4, agent.TerminateCalls);
            Assert.False(terminator.HasPendingTerminations);
        }

        [Fact]
        public void DetectorsCache_LoadsAgainAfterAnEmptyStatusMap()
        {
            var statusMap = new GrowingStatusMap();
            // The status map starts empty, so the first read finds no stations.
            var cache = new DetectorsCache(statusMap, new DetectorsCacheConfig());
            Assert.Empty(cache.GetAllMeasurementStations());

            statusMap.Assets.Add(new Asset { Id = 101, Type = AssetType.MeasurementStation });
            // The lookup finds the asset added later, so the empty first load was not kept as
            // final.
            Assert.Equal(101, cache.GetMeasurementStationById(101)?.Id);
        }

        /// <summary>
        /// A status map the test can add assets to after the cache is built; it also serves as its
        /// own asset map.
        /// </summary>
        private sealed class GrowingStatusMap : IStatusMap, IAssetMap
        {
            public readonly List<Asset> Assets = new();

            public IAssetMap Asset => this;

            /// <summary>
            /// ToList hands out a snapshot, so the cache sees new assets only by asking again.
            /// </summary>
            public IEnumerable<Asset> GetAll(AssetType type) => Assets.Where(a => a.Type == type).ToList();
        }

        /// <summary>
        /// An agent whose adds can fail and which refuses every termination, counting each call.
        /// </summary>
        private sealed class FlakyAgent : ISynchronizerAgent
        {
            public int FailuresLeft;
            public int AddCalls;
            public int TerminateCalls;
            public readonly List<Event> Sent = new();

            public EventAddOrUpdateResult[] AddOrUpdate(IEnumerable<Event> events)
            {
                AddCalls++;
                // Post-decrement: with FailuresLeft at 1, the first call sees 1 and throws, and
                // the second sees 0 and goes on, leaving −1.
                if (FailuresLeft-- > 0)
                {
                    throw new InvalidOperationException("server unreachable");
                }

                // Events that get through are kept and echoed back unchanged as the stored event.
                Sent.AddRange(events);
                return events.Select(e => new EventAddOrUpdateResult { NewEvent = e }).ToArray();
            }

            public EventTerminateOrCloseResult[] Terminate(IEnumerable<EventTerminateOrCloseRequest> requests)
            {
                // Counted per call, not per request; every request is refused.
                TerminateCalls++;
                return requests.Select(_ => new EventTerminateOrCloseResult { Success = false }).ToArray();
            }

            /// <summary>
            /// Hands out the live list, so later sends also show up in a list already returned.
            /// </summary>
            public Task<List<Event>> GetServerEvents() => Task.FromResult(Sent);
        }
    }
}
