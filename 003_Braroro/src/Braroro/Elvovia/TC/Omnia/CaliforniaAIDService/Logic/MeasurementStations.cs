/*
 * Stations are read from MeasurementStations.json on each access, flattening the corridors and
 * keeping the first station of each id. ProcessIncidentDetection walks the thresholds in order.
 * For each upstream/downstream pair it computes the three California values from the current
 * occupancy and from the downstream occupancy stored by the previous call, and it stops at the
 * first pair that reaches all three limits. Afterwards, under a lock, it stores the occupancy of
 * every station in the data for the next call. With no thresholds it returns before the lock and
 * stores nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data;
using CaliforniaAIDService.Data;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Logic
{
    /// <summary>
    /// Registered as a singleton: the downstream occupancy seen at one run is the previous value of the next run.
    /// </summary>
    public class MeasurementStations : IMeasurementStations
    {
        private const string ConfigFile = "MeasurementStations.json";
        private readonly IJsonSerializer serializer;
        /// <summary>
        /// Occupancy by station id from the previous call; it holds every station of the last data,
        /// not only downstream ones, and entries are overwritten but never removed.
        /// </summary>
        private readonly Dictionary<int, double> previousOccupancy = new Dictionary<int, double>();
        /// <summary>
        /// Keeps the compare and the store below from interleaving when two calls run at once.
        /// </summary>
        private readonly object sync = new object();

        public MeasurementStations(IJsonSerializer serializer)
        {
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        /// <summary>
        /// The file is read on every access, like the task reads its thresholds, so edits need no restart.
        /// </summary>
        public List<MeasurementStation> Stations =>
            (serializer.DeserializeFile<MeasurementStationsConfig>(ConfigFile)?.Corridors ?? new List<Corridor>())
                .SelectMany(c => c.MeasurementStations ?? new List<MeasurementStation>())
                .GroupBy(s => s.MeasurementStationID)
                .Select(g => g.First())
                .ToList();

        public bool ProcessIncidentDetection(Dictionary<int, (double OccupancyPercentage, DateTime TimeStamp)> occupancyData, List<Threshold> thresholds,
            out int measurementStationId, out string message, out DateTime sampleTime)
        {
            measurementStationId = 0;
            sampleTime = default;
            // A null dictionary counts as empty: every pair then reports no data and nothing is
            // stored.
            occupancyData ??= new Dictionary<int, (double OccupancyPercentage, DateTime TimeStamp)>();
            if (thresholds == null || thresholds.Count == 0)
            {
                message = "no thresholds configured";
                return false;
            }

            lock (sync)
            {
                var reasons = new List<string>();
                var detected = false;
                foreach (var t in thresholds)
                {
                    var pair = $"{t.UpstreamStationID}->{t.DownstreamStationID}";
                    // A pair with either station absent from this call's data is skipped, but any
                    // of its stations that are present are still stored below.
                    if (!occupancyData.TryGetValue(t.UpstreamStationID, out var up) || !occupancyData.TryGetValue(t.DownstreamStationID, out var down))
                    {
                        reasons.Add($"no data for pair {pair}");
                        continue;
                    }

                    // A downstream station seen for the first time has no previous value, so a
                    // pair can only fire from the second call that carries it.
                    if (!previousOccupancy.TryGetValue(t.DownstreamStationID, out var previousDown))
                    {
                        reasons.Add($"no previous occupancy at {t.DownstreamStationID} for pair {pair}");
                        continue;
                    }

                    // A zero occupancy gives no ratio: the ratio counts as 0, below any positive limit.
                    var occdf = up.OccupancyPercentage - down.OccupancyPercentage;
                    // Example: up 30, down 10 and previous down 25 give OCCDF 20, OCCRDF 20/30 ≈
                    // 0.667 and DOCCTD (25-10)/25 = 0.6.
                    var occrdf = up.OccupancyPercentage > 0 ? occdf / up.OccupancyPercentage : 0;
                    var docctd = previousDown > 0 ? (previousDown - down.OccupancyPercentage) / previousDown : 0;
                    // The invariant culture keeps the decimal point the same on any machine, and
                    // 0.### rounds to three places, so 0.6667 prints as 0.667.
                    var values = string.Format(CultureInfo.InvariantCulture, "OCCDF={0:0.###} OCCRDF={1:0.###} DOCCTD={2:0.###}", occdf, occrdf, docctd);
                    // A value equal to its limit counts as reached.
                    if (occdf >= t.OCCDF && occrdf >= t.OCCRDF && docctd >= t.DOCCTD)
                    {
                        detected = true;
                        measurementStationId = t.UpstreamStationID;
                        sampleTime = up.TimeStamp;
                        // The message keeps only the firing pair and drops the reasons of pairs
                        // checked before it; pairs after it are not checked.
                        reasons = new List<string> { $"pair {pair}: {values}" };
                        break;
                    }

                    reasons.Add($"pair {pair} below the limits: {values}");
                }

                // The store must come after the loop: storing first would make previousDown equal
                // the current value and DOCCTD 0 for every pair.
                foreach (var station in occupancyData)
                {
                    previousOccupancy[station.Key] = station.Value.OccupancyPercentage;
                }

                // For example, "no data for pair 3->4; pair 5->6 below the limits: OCCDF=…".
                message = string.Join("; ", reasons);
                return detected;
            }
        }
    }
}
