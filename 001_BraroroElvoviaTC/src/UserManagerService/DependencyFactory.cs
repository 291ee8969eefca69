using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;
using Braroro.Elvovia.TC.UserManagerService.Service;
using UserManagerService.Controllers;

namespace Braroro.Elvovia.TC.UserManagerService
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    /// <summary>
    /// Implementation of dependencies factory
    /// </summary>
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            // add & configure microservice dependencies
            this.UseMicroserviceDefaults();

            // register service config
            this.RegisterConfig<IServiceConfig, ServiceConfig>();

            // register data layer dependencies
            this.UseDataLayerOmnia();
            this.UseDataLayerMistic();

            // register services
            this.RegisterService<CheckUserRoleService>();
            this.RegisterService<CheckDeviceAreaService>();

            // register external services
            this.RegisterTypeAsSingleton<IUserRoleManager, UserRoleManager>();
            // Singletons mean one manager instance serves all requests. Whatever they hold is
            // shared across concurrent calls.
            this.RegisterTypeAsSingleton<IDeviceAreaManager, DeviceAreaManager>();
            // DeviceAreaManager takes ISituationMessageFactory in its constructor, so this
            // registration is needed for it to resolve.
            this.RegisterTypeAsSingleton<ISituationMessageFactory, SituationMessageFactory>();

            // register hosting
            // ReSharper disable UnusedType.Global
            // this method expects generic type, so this type has to be referenced here
            this.RegisterHostController<UserManagerServiceController>();
            this.RegisterHostController<DeviceManagerServiceController>();
            // ReSharper restore UnusedType.Global
        }
    }
}
