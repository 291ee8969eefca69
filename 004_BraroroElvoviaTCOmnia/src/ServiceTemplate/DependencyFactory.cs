/*
 * Builds the dependency container for the service. It registers microservice defaults,
 * configuration, the Omnia data layer and event synchronization, spatial reference, the path
 * provider, a shared memory cache, the background CoreService and EventPathController. Program
 * passes the factory's Instance to the host at startup.
 */
using Microsoft.Extensions.Caching.Memory;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.BusinessLogic;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml;
using Braroro.Elvovia.TC.Omnia.ServiceTemplate.Config;
using Braroro.Elvovia.TC.Omnia.ServiceTemplate.Controllers.V1;

namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate
{
 public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
 {
 protected override void OnInitialize()
 {
 this.UseMicroserviceDefaults();
 this.RegisterConfig<IServiceConfig, ServiceConfig>();
 this.UseDataLayerOmnia();
this.UseOmniaEventsSynchronization();

 this.UseSpatialReferenceSharpKml();
 this.RegisterType< IPathProvider, PathProvider>();
 // One MemoryCache with default options is shared by every consumer of IMemoryCache.
 this.RegisterTypeAsSingleton<IMemoryCache, MemoryCache>(() => new MemoryCache(new MemoryCacheOptions()));
 this.RegisterService<CoreService>();
 //controllers
 this.RegisterHostController<EventPathController>();
 }
 }
}
