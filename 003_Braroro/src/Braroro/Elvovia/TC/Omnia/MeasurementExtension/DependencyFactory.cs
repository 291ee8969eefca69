/*
 * Registers the service's dependencies in one pass. Chassis and Omnia data-layer defaults come
 * first. Next come the configuration sections, the measurement-station data layer and the
 * CaliforniaAIDTask service. Then the caches, memory manager, event terminator and measurement
 * stations, and last the Omnia events synchronization and the SharpKml spatial reference.
 * EventsCache starts the memory manager's cleanup in its constructor, so that cleanup begins when
 * the cache is first resolved.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.MeasurementStationsMeasures;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Config;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Logic;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Tasks;
using Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.WorkerCache;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.FluxAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.MeasurementExtension;

public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
{
    protected override void OnInitialize()
    {
        // Sets up the chassis and the Omnia data layer before any service-specific registration.
        this.UseMicroserviceDefaults().UseDataLayerOmnia();

        /*ICaliforniaAIDConfig*/
        this.RegisterConfig<ICaliforniaAIDConfig, CaliforniaAIDConfig>();
        this.RegisterConfig<IEventTypeConfig, EventTypeConfig>();
        this.RegisterConfig<IEventConfig, EventConfig>();
        // DetectorsCache throws on a null IDetectorsCacheConfig, so this section must be
        // registered for it to resolve.
        this.RegisterConfig<IDetectorsCacheConfig, DetectorsCacheConfig>();


        /*IRestClientConfiguration*/
        this.RegisterConfig<IRestClientConfiguration, CaliforniaAIDRestConfig>();

        /*IMeasurementStationMeasureAdapter*/
        this.UseDataLayerMeasurementStationsMeasures();
        // Registers the task that the chassis runs as this microservice's service.
        this.RegisterService<CaliforniaAIDTask>();

        /*IDetectorsCache*/
        RegisterType<IDetectorsCache, DetectorsCache>();

        /*IEventsCache*/
        RegisterType<IEventsCache, EventsCache>();

        /* IMemoryManager */
        RegisterType<IMemoryManager, MemoryManager>();

        RegisterType<IEventTerminator, EventTerminator>();

        // Registered explicitly as a singleton, so every consumer shares one MeasurementStations
        // instance.
        RegisterTypeAsSingleton<IMeasurementStations, MeasurementStations>();

        // Chained the same way as the defaults above, as the final registrations.
        this.UseOmniaEventsSynchronization().UseSpatialReferenceSharpKml();
    }
}
