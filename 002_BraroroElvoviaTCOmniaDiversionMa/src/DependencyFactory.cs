/*
 * Configures the service's dependency container in OnInitialize with the chassis and Omnia
 * data-layer defaults, the archive cache, three configuration types, two host controllers, a named
 * mapper and two timer-driven hosted services. Both TaskArchive and TaskActiveDiversions take
 * IArchiveCache, which is registered here with RegisterTypeAsSingleton. TaskActiveDiversions only
 * updates diversions that TaskArchive has already placed in that cache.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.DataModels.Adapters.ServiceRequest.Mapping;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Controllers;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Tasks;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager
{
    /// <summary>
    /// Microservice DependencyFactory.
    /// This class is a central spot for dependency injection configuration of this microservice
    /// </summary>
    public sealed class DependencyFactory: DependencyFactoryBase<DependencyFactory>
    {
        /// <inheritdoc />
        protected override void OnInitialize()
        {
            // adds default microservice dependencies
            this.UseMicroserviceDefaults();
            this.UseDataLayerOmnia();

            // additional, specific dependencies    


            RegisterTypeAsSingleton<IArchiveCache,ArchiveCache>();

            // TaskArchiveConfig and TaskActiveDiversionsConfig are passed to the constructors of
            // TaskArchive and TaskActiveDiversions, and each task's Enabled flag decides whether
            // it starts its timer.
            this.RegisterConfig<ITaskArchiveConfig, TaskArchiveConfig>();

            this.RegisterConfig<ITaskActiveDiversionsConfig, TaskActiveDiversionsConfig>();

            this.RegisterConfig<IServiceConfig, ServiceConfig>();

            this.RegisterHostController<DiversionsController>();

            this.RegisterHostController<EventsController>();

            // This registration is named with the mapper's full type name rather than left
            // unnamed.
            this.RegisterType<IMapperConfig, ServiceRequestMapper>(typeof(ServiceRequestMapper).FullName);

            this.RegisterService<TaskArchive>();

            this.RegisterService<TaskActiveDiversions>();

            this.UseOmniaEventsSynchronization();
            this.UseSpatialReferenceSharpKml();
        }
    }
}
