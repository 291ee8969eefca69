/*
 * Drives the diversion manager service end to end on its sample data: each test starts it through
 * RunningService, talks to it over HTTP and reads back through the archive cache, the diversion
 * data layer agent and the synchronizer agent, all resolved from the service's own container.
 * Start waits until the archive task has put all three sample diversions in the cache, so tests
 * that read cached data do not race its first tick. The helpers build a one-command SET_ACTIVE
 * body, post it with the GUID either in the route or in the body, post to the Events endpoint with
 * a chosen Accept header and pull the situation elements out of an XML answer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Braroro.Elvovia.TC.Omnia.DiversionManager;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    public class DiversionManagerTests
    {
        // The sample data: 1 inactive (2 paths), 2 active with server event "1" (3 paths), 3 active without event (1 path).
        private const string G1 = "6f1c2a9e-4b7d-4e21-9a3f-1d2e3c4b5a61";
        /// <summary>
        /// G2 belongs to diversion 2, the sample diversion that is already active with server event
        /// 1; the error cases use it for an invalid STATUS value and for a second activation.
        /// </summary>
        private const string G2 = "a3d94b10-2c5e-4f8a-b7e6-0c9d8e7f6a52";
        /// <summary>
        /// D2 is the XML namespace of the Events answer; Situations and the rerouting assertions
        /// qualify every element name with it.
        /// </summary>
        private static readonly XNamespace D2 = "http://datex2.eu/schema/2/2_0";
        /// <summary>
        /// Xsi qualifies the type attributes that say which derived kind a situation record or a
        /// location is.
        /// </summary>
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>The service with its archive loaded (the archive task's first tick runs at start).</summary>
        private static async Task<RunningService> Start(params string[] settings)
        {
            var service = await RunningService.StartAsync(DependencyFactory.Instance, settings);
            Assert.True(await RunningService.Eventually(() => Cache(service).GetAllDiversions().Count == 3));
            return service;
        }

        /// <summary>
        /// Resolved from the running service's provider, so the tests see what its timer tasks and
        /// HTTP endpoints put in the cache.
        /// </summary>
        private static IArchiveCache Cache(RunningService service) => service.Services.GetRequiredService<IArchiveCache>();

        private static Diversion Cached(RunningService service, int id) => Cache(service).GetDiversion(id);

        /// <summary>
        /// A null status gives an empty parameter list, which an error case uses to get the
        /// missing-STATUS answer; guid is only filled when the GUID travels in the body rather than
        /// in the route.
        /// </summary>
        private static object Command(string status, string guid = null, string type = "SET_ACTIVE")
            => new { CommandActivations = new[] { new { GUID = guid, CommandType = type, CommandParameters = status == null ? new object[0] : new[] { new { Parameter = "STATUS", Value = status } } } } };

        /// <summary>
        /// With inRoute the GUID sits in the URL and the body's GUID stays null; otherwise the body
        /// carries it and the URL has none, so both request forms get exercised.
        /// </summary>
        private static Task<HttpResponseMessage> SetActive(RunningService service, string guid, string status, bool inRoute = true)
            => service.Http.PostAsJsonAsync(inRoute ? $"api/Diversions/{guid}/CommandActivations" : "api/Diversions/CommandActivations", Command(status, inRoute ? null : guid));

        /// <summary>
        /// The body always goes as JSON, while accept picks the answer's format: XML by default,
        /// JSON in the publishing test.
        /// </summary>
        private static async Task<HttpResponseMessage> Events(RunningService service, string body, string accept = "application/xml")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "Events/Events") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Accept.ParseAdd(accept);
            return await service.Http.SendAsync(request);
        }

        /// <summary>
        /// Fails the test unless the answer is 200, then returns every situation element at any
        /// depth, in document order.
        /// </summary>
        private static async Task<XElement[]> Situations(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants(D2 + "situation").ToArray();
        }

        [Fact]
        public async Task TaskArchive_FillsTheCache_GetDiversionsListsEveryDiversionWithItsPathsAndArcs()
        {
            await using var service = await Start();

            // The listing wraps the diversions in an items array with camel-cased names, whereas
            // SupportedCommands answers Pascal-cased names.
            var items = (await service.Http.GetFromJsonAsync<JsonElement>("api/Diversions")).GetProperty("items").EnumerateArray().ToArray();

            // Sorted before comparing, so the check does not depend on the order the cache returns
            // diversions in.
            Assert.Equal(new[] { 1, 2, 3 }, items.Select(d => d.GetProperty("diversionId").GetInt32()).OrderBy(i => i));
            var first = items.Single(d => d.GetProperty("diversionId").GetInt32() == 1);
            Assert.Equal(G1, first.GetProperty("guid").GetString());
            var paths = first.GetProperty("pathList").EnumerateArray().ToArray();
            // Diversion 1 has two paths, with compliance 60 then 40, kept in that order.
            Assert.Equal(new[] { 60, 40 }, paths.Select(p => p.GetProperty("compliance").GetInt32()));
            // The rows come grouped by diversion and path, the arcs of a path in Index order.
            Assert.Equal(new[] { 1101, 1102, 1103 }, paths[0].GetProperty("arcList").EnumerateArray().Select(a => a.GetProperty("arcId").GetInt32()));
            Assert.Equal(4, paths[1].GetProperty("arcList").GetArrayLength());
            Assert.Equal(3, items.Single(d => d.GetProperty("diversionId").GetInt32() == 2).GetProperty("pathList").GetArrayLength());
        }

        [Fact]
        public async Task TaskActiveDiversions_MarksTheCachedDiversionsAsTheDataLayerSays()
        {
            // The archive timer gets a long interval so only its tick at start fills the cache,
            // and the active-diversions timer a very short one, so later cache changes come from
            // the active-diversions task alone.
            await using var service = await Start("--TaskArchive:Timer:Interval=3600", "--TaskActiveDiversions:Timer:Interval=0.1");
            var agent = service.Services.GetRequiredService<IDiversionAgent>();

            // Waits for a timer tick to copy diversion 2's activation time from the data layer
            // into the cache.
            Assert.True(await RunningService.Eventually(() => Cached(service, 2).LastActivationDate == new DateTime(2026, 1, 12, 7, 30, 0)));
            Assert.Equal((true, "1"), (Cached(service, 2).IsActive, Cached(service, 2).EventCode));
            Assert.True(Cached(service, 3).IsActive);
            Assert.False(Cached(service, 1).IsActive);

            // The data layer records active from an event code (NO-EVENT: active without one), inactive from none.
            agent.SetActive(new Diversion { DiversionId = 1, EventCode = "NO-EVENT" });
            agent.SetActive(new Diversion { DiversionId = 2, EventCode = "" });

            // One later tick carries both data layer changes into the cache: diversion 1 becomes
            // active, diversion 2 inactive.
            Assert.True(await RunningService.Eventually(() => Cached(service, 1).IsActive && !Cached(service, 2).IsActive));
            // The NO-EVENT marker is not copied: diversion 1 is active with a null event code, yet
            // it still gets an activation time.
            Assert.Null(Cached(service, 1).EventCode);
            Assert.NotNull(Cached(service, 1).LastActivationDate);
            // The deactivated diversion keeps the empty string it was given, not null.
            Assert.Equal("", Cached(service, 2).EventCode);
        }

        [Fact]
        public async Task ActiveDiversionsTheArchiveHasNotLoaded_AreSkippedByTheTimerAndByEvents()
        {
            // With the archive task off, the cache holds only what the test adds, while the data
            // layer still reports diversions 2 and 3 active and 1 inactive.
            await using var service = await RunningService.StartAsync(DependencyFactory.Instance, "--TaskArchive:Enabled=false", "--TaskActiveDiversions:Timer:Interval=0.1");
            // One path with a single arc, added twice below, so diversion 3 has two paths and
            // meets the two-or-more rule for publishing.
            var path = new Path { ArcList = { new Arc { ArcExternalId = "GRA-E-031" } } };
            // Diversion 1 enters the cache active with event 9, against the data layer, so the
            // timer has something to undo.
            Cache(service).AddOrUpdateDiversion(1, new Diversion { DiversionId = 1, Guid = G1, IsActive = true, EventCode = "9" });
            Cache(service).AddOrUpdateDiversion(3, new Diversion { DiversionId = 3, Guid = "c8e1f2d3-5a6b-4c7d-8e9f-0a1b2c3d4e73", PathList = { path, path } });

            Assert.True(await RunningService.Eventually(() => Cached(service, 3).IsActive && !Cached(service, 1).IsActive));

            // The only situation published is diversion 3's: diversion 2, active in the data layer
            // but never loaded into the cache, is neither added by the timer nor published.
            Assert.StartsWith("3_", (string)(await Situations(await Events(service, "{}"))).Single().Attribute("id"));
        }

        [Fact]
        public async Task CommandActivations_OpensAnEventOnTheFirstArc_AndEndsIt()
        {
            await using var service = await Start();
            var omnia = service.Services.GetRequiredService<ISynchronizerAgent>();
            var agent = service.Services.GetRequiredService<IDiversionAgent>();

            // Activation with the GUID in the body; status true opens a new server event for
            // diversion 1.
            Assert.Equal(HttpStatusCode.OK, (await SetActive(service, G1, "true", inRoute: false)).StatusCode);

            // The sample already holds server event 1 for diversion 2, so the new event is the
            // only other one.
            var opened = (await omnia.GetServerEvents()).Single(e => e.EventCode != "1");
            // The event is placed on arc 1101, the first arc of diversion 1's first path, at the X
            // and Y asserted here.
            Assert.Equal(("1101", 12.4821, 41.8902), (opened.Location.Arcs.Single().Id, opened.Location.X, opened.Location.Y));
            Assert.Equal(("diversion.manager", "DiversionManager", 7, 71, "2"), (opened.CreatorUserName, opened.Source.Processor, opened.Category.Type.Id, opened.Category.Subtype.Id, opened.Classification.Id));
            // The event Uuid begins with the diversion id in parentheses followed by an
            // underscore.
            Assert.StartsWith("(1)_", opened.Uuid);
            // The cache and the data layer's active list both record the new event code.
            Assert.Equal((true, opened.EventCode), (Cached(service, 1).IsActive, Cached(service, 1).EventCode));
            Assert.Equal(opened.EventCode, agent.SelectActive().Single(d => d.DiversionId == 1).EventCode);

            // Deactivation uses the route form of the GUID.
            Assert.Equal(HttpStatusCode.OK, (await SetActive(service, G1, "false")).StatusCode);

            // Ending the diversion removes its server event, clears the cache flag and drops it
            // from the data layer's active list.
            Assert.DoesNotContain(await omnia.GetServerEvents(), e => e.EventCode == opened.EventCode);
            Assert.False(Cached(service, 1).IsActive);
            Assert.DoesNotContain(agent.SelectActive(), d => d.DiversionId == 1);

            // The sample's active diversion ends its own server event.
            Assert.Equal(HttpStatusCode.OK, (await SetActive(service, G2, "false")).StatusCode);
            // Deactivating diversion 2 removes event 1, leaving no server events at all.
            Assert.Empty(await omnia.GetServerEvents());
        }

        [Fact]
        public async Task CommandActivations_WithEventCreationOff_ActivatesWithoutAnEvent()
        {
            // Turns event creation off through the ServiceConfig override.
            await using var service = await Start("--ServiceConfig:EventHaveToCreate=false");
            var omnia = service.Services.GetRequiredService<ISynchronizerAgent>();

            Assert.Equal(HttpStatusCode.OK, (await SetActive(service, G1, "true")).StatusCode);
            // Activation still succeeds, but the cache stores an empty event code while the data
            // layer's active row holds null.
            Assert.Equal((true, ""), (Cached(service, 1).IsActive, Cached(service, 1).EventCode));
            Assert.Null(service.Services.GetRequiredService<IDiversionAgent>().SelectActive().Single(d => d.DiversionId == 1).EventCode);

            Assert.Equal(HttpStatusCode.OK, (await SetActive(service, G1, "false")).StatusCode);
            Assert.False(Cached(service, 1).IsActive);
            // Only the sample's event 1 remains, showing no event was opened or ended for
            // diversion 1.
            Assert.Equal("1", (await omnia.GetServerEvents()).Single().EventCode);
        }

        [Fact]
        public async Task CommandActivations_Errors_AnswerAProblemAndChangeNothing()
        {
            await using var service = await Start();
            // Eight bad requests, each answered with a problem whose detail holds the expected
            // text; the checks after the loop confirm none changed any state.
            var cases = new (string Url, object Body, string Message)[]
            {
                ("api/Diversions/CommandActivations", new { CommandActivations = new object[0] }, "Only one command is possible to send"),
                ("api/Diversions/CommandActivations", new { CommandActivations = new[] { Command("true"), Command("true") } }, "Only one command is possible to send"),
                ($"api/Diversions/{G1}/CommandActivations", Command("true", type: "RESET"), "Unknown command: RESET"),
                ($"api/Diversions/{G1}/CommandActivations", Command(null), $"Missing STATUS parameter in the request for Diversion: {G1}"),
                ($"api/Diversions/{Guid.Empty}/CommandActivations", Command("true"), $"Missing Diversion scenario: {Guid.Empty}"),
                ("api/Diversions/CommandActivations", Command("false", G1.ToUpperInvariant()), "Diversion scenario NOT Active: A1 northbound"),
                ($"api/Diversions/{G2}/CommandActivations", Command("yes"), $"Invalid STATUS value yes for Diversion: {G2}"),
                ($"api/Diversions/{G2}/CommandActivations", Command("true"), "already active: Ring road east tunnel. Event code:1"),
            };

            // Only the detail text is checked, as a substring, so surrounding wording may differ.
            foreach (var (url, body, message) in cases)
            {
                var response = await service.Http.PostAsJsonAsync(url, body);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
            }

            // Diversion 1 is still inactive, diversion 2 still active, and the sample's server
            // event is the only one.
            Assert.Equal((false, true), (Cached(service, 1).IsActive, Cached(service, 2).IsActive));
            Assert.Single(await service.Services.GetRequiredService<ISynchronizerAgent>().GetServerEvents());
        }

        [Theory]
        [InlineData("api/Diversions/SupportedCommands")]
        [InlineData("api/Diversions/" + G1 + "/SupportedCommands")]
        public async Task SupportedCommands_AreSetActiveWithItsStatusValues(string url)
        {
            // Started without waiting for the archive, since the supported commands do not depend
            // on cached diversions; the answer is the same with or without a GUID in the route.
            await using var service = await RunningService.StartAsync(DependencyFactory.Instance);

            var command = (await service.Http.GetFromJsonAsync<JsonElement>(url)).EnumerateArray().Single();

            Assert.Equal("SET_ACTIVE", command.GetProperty("CommandType").GetString());
            var parameter = command.GetProperty("SupportedCommandParameters").EnumerateArray().Single();
            Assert.Equal(("STATUS", "BOOLEAN"), (parameter.GetProperty("Parameter").GetString(), parameter.GetProperty("ParameterType").GetString()));
            // STATUS accepts false and true, listed in that order.
            Assert.Equal(new[] { "false", "true" }, parameter.GetProperty("SupportedValues").EnumerateArray().Select(v => v.GetProperty("Value").GetString()));
        }

        [Fact]
        public async Task Events_PublishesTheActiveDiversionsWithTwoOrMorePaths_AsDatexReroutings()
        {
            await using var service = await Start();

            // An empty JSON object asks for every publishable diversion: active and with two or
            // more paths.
            var situation = (await Situations(await Events(service, "{}"))).Single();

            // Diversion 2 only: 1 is inactive, 3 has a single path. The id carries the activation ticks.
            Assert.Equal($"2_102_{new DateTime(2026, 1, 12, 7, 30, 0).Ticks}", (string)situation.Attribute("id"));
            var record = situation.Element(D2 + "situationRecord");
            Assert.Equal("ReroutingManagement", (string)record.Attribute(Xsi + "type"));
            // The creation time is that same activation time, written without a time-zone offset.
            Assert.Equal("2026-01-12T07:30:00", record.Element(D2 + "situationRecordCreationTime").Value);
            var main = record.Element(D2 + "groupOfLocations");
            // Itinerary locations are numbered from 1, one per location in path order.
            Assert.Equal(new[] { "1", "2", "3" }, main.Elements(D2 + "locationContainedInItinerary").Select(l => (string)l.Attribute("index")));
            Assert.Equal(new[] { "GRA-E-031", "VTIB-S-004", "GRA-E-033" }, main.Descendants(D2 + "roadNumber").Select(r => r.Value));
            Assert.Equal("Linear", (string)main.Descendants(D2 + "location").First().Attribute(Xsi + "type"));
            Assert.Equal("bothWays", main.Descendants(D2 + "directionRelativeOnLinearSection").First().Value);
            // Compliance is written as two-decimal fractions, one per path of diversion 2, three
            // in all.
            Assert.Equal(new[] { "0.50", "0.30", "0.20" }, record.Descendants(D2 + "compliance").Select(c => c.Value));
            // Two alternative routes for three compliance values: the remaining path is the main
            // itinerary in groupOfLocations.
            Assert.Equal(2, record.Elements(D2 + "alternativeRoute").Count());

            // The same request with a JSON Accept header answers JSON holding the same road
            // number.
            var json = await Events(service, "{}", "application/json");
            Assert.Equal(HttpStatusCode.OK, json.StatusCode);
            Assert.Contains("GRA-E-031", await json.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Events_WithADiversionId_PublishesThatOne_AndAnUnknownIdIsABadRequest()
        {
            await using var service = await Start();

            // Naming diversion 1 publishes it although it is inactive; its two paths give a single
            // alternative route.
            var situation = (await Situations(await Events(service, "{\"DiversionId\":1}"))).Single();
            Assert.StartsWith("1_101_", (string)situation.Attribute("id"));
            Assert.Single(situation.Descendants(D2 + "alternativeRoute"));

            // An id the cache does not hold answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Events(service, "{\"DiversionId\":99}")).StatusCode);
        }
    }
}
