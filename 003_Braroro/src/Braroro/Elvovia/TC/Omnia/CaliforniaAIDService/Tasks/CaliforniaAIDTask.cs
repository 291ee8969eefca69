/*
 * Runs a periodic incident-detection pass over measurement stations and turns a positive result
 * into a traffic event stored in the events cache. A timer started in ExecuteAsync calls
 * OnTimerElapsed, which gathers the newest occupancy sample per station, loads corridor thresholds
 * from MeasurementStations.json and hands both to the station logic. When that logic reports an
 * incident, CreateTrafficEventAsync skips a sample time already handled for that station, builds
 * the event through PrepareEvent and MapEventWithMistic, and stores it. A lock keeps timer
 * callbacks from overlapping, and a per-station dictionary of sample times carries duplicate
 * suppression from one cycle to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using System.Text.Json;
using Braroro.Elvovia.TC.Libs.DataLayer.MeasurementStationsMeasures;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data;
using OmniaServer.DataLayer.V5.Events;
using OmniaServer.DataLayer.V3.Events;
using OmniaServer.DataLayer.V4.Events;
using Braroro.Italia.TC.Libs.GeoJson;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using CaliforniaAIDService.Data;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.Libs.Serialization;
using Timer = System.Threading.Timer;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Tasks
{
    /// <summary>
    /// Hosted service whose work happens in timer callbacks; ExecuteAsync only starts the timer and
    /// returns a completed task at once.
    /// </summary>
    public class CaliforniaAIDTask : HostedServiceBase
    {
        private readonly Logic.MeasurementStations measurementStations;
        private readonly IMeasurementStationsMeasuresAgent measurementAgent;
        private Timer _timer;
        /// <summary>
        /// Maps station id to the sample time of the last event attempted for it; entries live as
        /// long as the service, are overwritten on each new attempt and are removed only when event
        /// preparation fails.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> lastProcessedSampleTimestamps = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Held for a whole timer cycle, so a cycle that outlasts the interval makes later ticks
        /// skip instead of running at the same time.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IEventsCache eventsCache;
        private readonly IEventConfig eventConfig;
        private readonly IDetectorsCache detectorsCache;
        private readonly IJsonSerializer serializer;
        private readonly ICaliforniaAIDConfig config;

        /// <summary>
        /// Every dependency is required; any null argument throws ArgumentNullException at
        /// construction.
        /// </summary>
        public CaliforniaAIDTask(Logic.MeasurementStations measurementStations, IJsonSerializer serializer, ICaliforniaAIDConfig config, IEventConfig eventConfig, 
            IEventsCache eventsCache, IDetectorsCache detectorsCache, IMeasurementStationsMeasuresAgent measurementAgent)
        {
            this.measurementStations = measurementStations ?? throw new ArgumentNullException(nameof(measurementStations));
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            this.eventConfig = eventConfig ?? throw new ArgumentNullException(nameof(eventConfig));
            this.eventsCache = eventsCache ?? throw new ArgumentNullException(nameof(eventsCache));
            this.detectorsCache = detectorsCache ?? throw new ArgumentNullException(nameof(detectorsCache));
            this.measurementAgent = measurementAgent ?? throw new ArgumentNullException(nameof(measurementAgent));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Starting California AID Task...");

            // When disabled, no timer is created, so _timer stays null and the null-conditional
            // calls in StopAsync do nothing.
            if (!config.Enabled)
            {
                Logger.Info("California AID Task is disabled.");
                return Task.CompletedTask;
            }
            
            // Due time zero runs the first cycle immediately; config.Timer.Interval is read as
            // seconds, so 60 gives one tick per minute.
            _timer = new Timer(OnTimerElapsed, null, TimeSpan.Zero, TimeSpan.FromSeconds(config.Timer.Interval));
            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Stopping California AID Task...");
            // Setting the due time to Infinite stops further callbacks before the timer is
            // disposed and cleared.
            _timer?.Change(System.Threading.Timeout.Infinite, 0);
            _timer?.Dispose();
            _timer = null;
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            // TryEnter with no timeout returns false at once if another callback holds the lock,
            // so this tick is dropped rather than queued.
            if (!Monitor.TryEnter(_lock))
            {
                Logger.Warn("⚠ California AID Task is already running. Skipping this execution.");
                return;
            }

            try
            {
                Logger.Info("🔄 Running California AID Algorithm...");

                var occupancyData = GetOccupancyData();

                // Called on every tick; a null result or a missing Corridors list leaves an empty
                // corridor list, and the thresholds below then fall back to an empty list.
                var measurementStationsConfig = serializer.DeserializeFile<MeasurementStationsConfig>("MeasurementStations.json");
                List<Corridor> corridors = measurementStationsConfig?.Corridors;

                if (corridors == null)
                {
                    corridors = new List<Corridor>();
                }

                // Define CorridorId
                int corridorId = 1;
                // Only the corridor with id 1 is consulted; if none has that id, an empty
                // threshold list is passed on.
                var thresholds = corridors.FirstOrDefault(c => c.CorridorID == corridorId)?.Thresholds ?? new List<Data.Threshold>();

                // The out values name the station, the message and the sample time that led to the
                // decision; the message is logged on both outcomes.
                if (measurementStations.ProcessIncidentDetection(occupancyData, thresholds, out int measurementStationId, out string message, out DateTime sampleTime))
                {
                    Logger.Info($"🚨 Incident Detected at {measurementStationId}: {message}");
                    // Wait blocks the timer thread while the lock is still held, so any tick
                    // arriving before the event is stored is skipped.
                    CreateTrafficEventAsync(measurementStationId, message, sampleTime).Wait();
                }
                else
                {
                    Logger.Warn("⚠ No incident detected: " + message);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so the timer keeps
                // firing on later ticks.
                Logger.Error("❌ Critical Error in California AID Task: " + ex.Message);
            }
            finally
            {
                // Runs on every path after TryEnter succeeded, releasing the lock even when
                // detection or event creation throws.
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Returns station id mapped to the newest occupancy percentage and its time; a station
        /// with no measurements, no occupancy sample, a non-double value or a failing query is left
        /// out rather than reported as zero.
        /// </summary>
        private Dictionary<int, (double OccupancyPercentage, DateTime TimeStamp)> GetOccupancyData()
        {
            var occupancyData = new Dictionary<int, (double, DateTime)>();

            try
            {
                var stations = measurementStations.Stations;
                if (stations == null || !stations.Any())
                {
                    Logger.Warn("⚠ No configured measurement stations found.");
                    return occupancyData;
                }

                // The query window reaches config.FromTime minutes back from now in local time;
                // FromTime 15 at 10:30 queries 10:15 to 10:30.
                var currentTime = Clock.Now.ToLocalTime();
                var fromTime = currentTime.AddMinutes(-config.FromTime);

                foreach (var station in stations)
                {
                    try
                    {
                        var measurements = measurementAgent.GetMeasurements(station.MeasurementStationID, fromTime, currentTime);
                        if (measurements == null || !measurements.Any())
                        {
                            continue;
                        }

                        // Samples from all returned measurements are merged, filtered to
                        // occupancy, and only the one with the latest SampleTime is kept.
                        var latestSample = measurements
                            .SelectMany(m => m.Samples)
                            .Where(s => s.Type.Type == Libs.DataModels.SampleType.Occupancy)
                            .OrderByDescending(s => s.SampleTime)
                            .FirstOrDefault();

                        // The type pattern admits only a value that is a double; a null value or a
                        // value of any other type skips the station.
                        if (latestSample != null && latestSample.Value is double occupancyValue)
                        {
                            occupancyData[station.MeasurementStationID] = (occupancyValue, latestSample.SampleTime);

                            Logger.Debug($"✅ Occupancy for {station.MeasurementStationID}: {occupancyValue}% | Sample Time: {latestSample.SampleTime}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per station keeps one failing query from abandoning the
                        // remaining stations.
                        Logger.Warn($"⚠ Error retrieving data for Station {station.MeasurementStationID}: {ex.Message}");
                    }
                }

                Logger.Info($"✅ Retrieved occupancy data for {occupancyData.Count} stations.");
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-station loop; whatever was collected before the
                // failure is still returned.
                Logger.Error("❌ Error retrieving occupancy data: " + ex.Message);
            }

            return occupancyData;
        }


        /// <summary>
        /// Contains no await, so it runs to completion synchronously and the Wait in OnTimerElapsed
        /// returns as soon as the event is stored or skipped. The event id joins the station id
        /// with the sample time to the second, so the same station and sample always give the same
        /// id.
        /// </summary>
        private async Task CreateTrafficEventAsync(int measurementStationId, string eventDetails, DateTime sampleTime)
        {
            // Prevent duplicate event creation based on sampleTime
            if (lastProcessedSampleTimestamps.TryGetValue(measurementStationId, out var lastSampleTime) && lastSampleTime == sampleTime)
            {
                // Only the single last sample time per station is compared, so a repeat of that
                // exact time is skipped while any other time goes ahead.
                Logger.Info($"⚠ Duplicate event skipped for Station {measurementStationId}. SampleTime: {sampleTime} already processed.");
                return;
            }

            // Store sample time for next cycle comparison
            lastProcessedSampleTimestamps[measurementStationId] = sampleTime;

            // Append sample time to event description
            var eventDescription = $"{eventDetails} - Event created based on sample time {sampleTime:yyyy-MM-dd HH:mm:ss}";

            // Generate Unique Event ID
            string uniqueEventId = $"AID-{measurementStationId}-{sampleTime:yyyyMMddHHmmss}";

            Logger.Debug($"✅ Creating Traffic Event: {uniqueEventId} | {eventDetails} | SampleTime: {sampleTime}");

            // Prepare event object
            var measurementStation = detectorsCache.GetMeasurementStationById(measurementStationId);
            // PrepareEvent returns null whenever a step inside it throws.
            var omniaEvent = PrepareEvent(measurementStation, eventDescription, uniqueEventId);
            if (omniaEvent == null)
            {
                // Nothing is sent, so a later detection on the same sample time may try again.
                lastProcessedSampleTimestamps.TryRemove(measurementStationId, out _);
                return;
            }

            // The event is handed to the cache only after every field has been set.
            eventsCache.SetEvent(omniaEvent);

            Logger.Info($"🚀 Traffic Event Created: {uniqueEventId} | {eventDetails} | SampleTime: {sampleTime}");
        }

        private string GenerateUniqueEventId(int measurementStationId)
        {
            return $"AID-{measurementStationId}-{DateTime.UtcNow:yyyyMMddHHmm}"; // Unique per minute
        }

        /// <summary>
        /// Builds the event with fixed Origin and Uuid parameters, type settings from config,
        /// fallback users, active status, current UTC times and a single-point location. Any
        /// exception yields null, for example when no type entry is named "California" or when
        /// measurementStation is null and its Id is read.
        /// </summary>
        private OmniaServer.DataLayer.V5.Events.Event PrepareEvent(Libs.DataModels.Asset measurementStation, string eventDetails, string uniqueEventId)
        {
            try
            {
                var eventObj = new OmniaServer.DataLayer.V5.Events.Event();

                string description = eventDetails ?? "";

                eventObj.Parameters = new List<OmniaServer.DataLayer.V3.Events.Parameter>
                {
                    new OmniaServer.DataLayer.V3.Events.Parameter("Origin", "Alert"),
                    new OmniaServer.DataLayer.V3.Events.Parameter("Uuid", uniqueEventId)
                };

                // FirstOrDefault returns null when no entry is named "California", and reading
                // EventType then throws. The catch below turns that into a null result.
                int eventType = eventConfig.EventTypeConfig.FirstOrDefault(x => x.CaliforniaTypeName == "California").EventType;

                MapEventWithMistic(eventObj, eventType);

                // A blank or whitespace config value falls back to "admin"; Source and Delegate
                // below use the same fallback pattern.
                eventObj.CreatorUserName = !string.IsNullOrWhiteSpace(eventConfig.CreatorUser) ? eventConfig.CreatorUser : "admin";
                eventObj.ValidatorUserName = !string.IsNullOrWhiteSpace(eventConfig.ValidatorUser) ? eventConfig.ValidatorUser : "admin";
                eventObj.Description = description;
                eventObj.IsReadOnly = false;
                // LanesBitmask is the one-character string "1".
                eventObj.IncidentAttributes = new OmniaServer.DataLayer.V4.Events.Situation() { LanesBitmask = new string('1', 1) };
                eventObj.Status = new OmniaServer.DataLayer.V4.Events.Status() { Id = GetEventStatus(true) };
                // Clock.Now is read separately for StartTime and UpdateTime, so the two values can
                // differ slightly.
                eventObj.StartTime = new OmniaServer.DataLayer.V3.Events.StartTime { Value = Clock.Now.ToUniversalTime() };
                eventObj.UpdateTime = new OmniaServer.DataLayer.V3.Events.UpdateTime { Value = Clock.Now.ToUniversalTime() };
                eventObj.Details.Add(description);
                eventObj.Source = new OmniaServer.DataLayer.V3.Events.Source()
                {
                    Processor = !string.IsNullOrWhiteSpace(eventConfig.Source) ? eventConfig.Source : "California",
                    Delegate = !string.IsNullOrWhiteSpace(eventConfig.Delegate) ? eventConfig.Delegate : "Unassigned"
                };

                // Fetch geo-coordinates from the configured measurement stations
                var stationDetails = measurementStations.Stations.FirstOrDefault(s => s.MeasurementStationID == measurementStation.Id);
                if (stationDetails != null)
                {
                    // The line string holds a single position whose first value is the station's
                    // GeoLocationY and whose second is its GeoLocationX.
                    eventObj.Location = new OmniaServer.DataLayer.V5.Events.Location()
                    {
                        Type = "Geometry",
                        Geometry = new GeoLineString()
                        {
                            Coordinates = new List<List<double>>()
                                {
                                    new List<double>() { stationDetails.GeoLocationY, stationDetails.GeoLocationX }
                                }
                        }
                    };
                }
                else
                {
                    // With no matching configured station, a fixed constant pair is used as the
                    // single position.
                    Logger.Warn($"⚠ No geo-location found in JSON for Station {measurementStation.Id}. Using default.");
                    eventObj.Location = new OmniaServer.DataLayer.V5.Events.Location()
                    {
                        Type = "Geometry",
                        Geometry = new GeoLineString()
                        {
                            Coordinates = new List<List<double>>()
                        {
                            new List<double>() { 40.7128, 74.0060 }
                        }
                        }
                    };
                }

                return eventObj;

            }
            catch (Exception e)
            {
                Logger.Error($"Error preparing event with detection unit id {eventDetails}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns "A" whatever the argument, so every prepared event gets status "A".
        /// </summary>
        private static string GetEventStatus(bool? eventActive) => "A";

        /// <summary>
        /// Sets Classification from the entry's Severity and Category from its Type and SubType.
        /// Because eventType was read from an existing entry, the lookup finds the first entry with
        /// that EventType, which may not be the "California" one; the fixed ids "8", 103 and 1000
        /// are used only when nothing matches.
        /// </summary>
        private void MapEventWithMistic(OmniaServer.DataLayer.V5.Events.Event obj, int eventType)
        {
            // The matching config entry is found by EventType, the key read from the "California"
            // entry.
            var eventTypeConfig = eventConfig.EventTypeConfig.FirstOrDefault(x => x.EventType == eventType);
            if (eventTypeConfig != null)
            {
                obj.Classification = new OmniaServer.DataLayer.V3.Events.Classification { Id = eventTypeConfig.Severity.ToString() };
                obj.Category = new OmniaServer.DataLayer.V3.Events.Category()
                {
                    Type = new OmniaServer.DataLayer.V3.Events.Type { Id = eventTypeConfig.Type },
                    Subtype = new OmniaServer.DataLayer.V3.Events.Subtype { Id = eventTypeConfig.SubType },
                };
            }
            else
            {
                obj.Classification = new OmniaServer.DataLayer.V3.Events.Classification { Id = "8" };
                obj.Category = new OmniaServer.DataLayer.V3.Events.Category()
                {
                    Type = new OmniaServer.DataLayer.V3.Events.Type { Id = 103 },
                    Subtype = new OmniaServer.DataLayer.V3.Events.Subtype { Id = 1000 },
                };
            }

        }
    }
}
