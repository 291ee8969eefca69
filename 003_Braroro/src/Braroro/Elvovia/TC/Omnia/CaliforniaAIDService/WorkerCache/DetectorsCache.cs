/*
 * Loads measurement station assets from the status map into a dictionary keyed by asset Id, and
 * answers lookups from it under one lock. The load happens on first use, not in the constructor.
 * Both public reads go through the MeasurementStations property, which calls
 * LoadMeasurementStations only while the field is still null. An empty or failed load is returned
 * but never stored, so each later access queries the status map again until a load succeeds.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache;

public class DetectorsCache:IDetectorsCache
{
   
         protected readonly IStatusMap statusMap;
         protected readonly IDetectorsCacheConfig config;
         private Dictionary<int, Asset> measurementStations;
         private Dictionary<string, Asset> detectionUnits = default!;
         private Dictionary<int, Asset[]> trafficDetectors = default!;

         /// <summary>
         /// The null check here runs without the lock; the loader checks again once it holds
         /// lockObj.
         /// </summary>
         private Dictionary<int, Asset> MeasurementStations => measurementStations ?? LoadMeasurementStations();

        private readonly object lockObj = new();

        public DetectorsCache(IStatusMap statusMap, IDetectorsCacheConfig config)
        {
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Gets a Measurement Station (Asset) by its ID.
        /// </summary>
        public Asset GetMeasurementStationById(int stationId)
        {
            // The property may call the loader, which takes lockObj again; C# lock lets the same
            // thread re-enter.
            lock (lockObj)
            {
                // An unknown station Id returns null instead of throwing.
                return MeasurementStations.TryGetValue(stationId, out var asset) ? asset : null;
            }
        }

        /// <summary>
        /// Retrieves all Measurement Stations.
        /// </summary>
        public List<Asset> GetAllMeasurementStations()
        {
            lock (lockObj)
            {
                // Returns a new list, so callers can change it without altering the cached
                // dictionary.
                return new List<Asset>(MeasurementStations.Values);
            }
        }

        private Dictionary<int, Asset> LoadMeasurementStations()
        {
            lock (lockObj)
            {
                // A second thread that waited on the lock finds the stations already loaded and
                // skips the status map query.
                if (measurementStations != null)
                {
                    return measurementStations;
                }

                try
                {
                    var assets = statusMap.Asset.GetAll(AssetType.MeasurementStation).ToList();

                    if (!assets.Any())
                    {
                        Logger.Info("⚠ No Measurement Stations found in StatusMap.");
                        // This empty result is not cached, so the next access queries the status
                        // map again.
                        return new Dictionary<int, Asset>();
                    }

                    // Two assets with the same Id make ToDictionary throw, which the catch below
                    // turns into an empty result.
                    var loadedStations = assets.ToDictionary(asset => asset.Id, asset => asset);
                    Logger.Info($"✅ Loaded {loadedStations.Count} Measurement Stations.");

                    // Only a non-empty, successful load is kept, and after that it is never
                    // reloaded.
                    measurementStations = loadedStations;
                    return loadedStations;
                }
                catch (Exception e)
                {
                    Logger.Error("❌ Error loading Measurement Stations", e);
                    return new Dictionary<int, Asset>();
                }
            }
        }
    }
