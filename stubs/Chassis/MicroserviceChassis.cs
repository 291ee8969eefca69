// Stand-in for Braroro.Elvovia.TC.Libs.MicroserviceChassis (and its older name Braroro.Elvovia.Libs.MicroserviceBase):
// builds and runs an ASP.NET Core host from a dependency factory's registrations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        public static Task Main(DependencyFactoryBase factory) => Main(factory, Array.Empty<string>());

        public static async Task Main(DependencyFactoryBase factory, string[] args) => await Build(factory, args).RunAsync();

        /// <summary>
        /// The service's host: settings from the appsettings.json in the service's own output folder (services/ and its
        /// assembly), environment and command line; the factory's registrations and controllers; CORS policy "allowAny";
        /// JSON and XML formatters; listening on the URLs the settings give.
        /// </summary>
        public static WebApplication Build(DependencyFactoryBase factory, string[] args)
        {
            var contentRoot = Path.Combine(AppContext.BaseDirectory, "services", factory.GetType().Assembly.GetName().Name!);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = contentRoot });
            foreach (var descriptor in factory.Services)
            {
                builder.Services.Add(descriptor);
            }

            builder.Services.TryAddSingleton<StubDataFile>();
            builder.Services.AddCors(options => options.AddPolicy("allowAny", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            builder.Services.AddControllers()
                .AddXmlSerializerFormatters()
                .ConfigureApplicationPartManager(manager =>
                {
                    manager.ApplicationParts.Clear();
                    manager.FeatureProviders.Add(new RegisteredControllers(factory.Controllers));
                });

            var app = builder.Build();
            app.UseCors();
            app.MapControllers();
            return app;
        }

        private sealed class RegisteredControllers : IApplicationFeatureProvider<ControllerFeature>
        {
            private readonly IEnumerable<Type> controllers;

            public RegisteredControllers(IEnumerable<Type> controllers) => this.controllers = controllers;

            public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
            {
                foreach (var controller in this.controllers.Where(c => !feature.Controllers.Contains(c.GetTypeInfo())))
                {
                    feature.Controllers.Add(controller.GetTypeInfo());
                }
            }
        }
    }

    public static class MicroserviceDefaults
    {
        /// <summary>The serializer, the message broker and the dependency resolver.</summary>
        public static DependencyFactoryBase UseMicroserviceDefaults(this DependencyFactoryBase factory)
        {
            factory.Services.TryAddSingleton<IJsonSerializer, JsonSerializer>();
            factory.Services.TryAddSingleton<IMessageBroker, FileMessageBroker>();
            factory.Services.TryAddSingleton<IDependencyResolver, DependencyResolver>();
            return factory;
        }
    }
}

namespace Braroro.Elvovia.Libs.MicroserviceBase
{
    public static class ServiceProgram
    {
        public static Task Main(DependencyFactoryBase factory) => TC.Libs.MicroserviceChassis.ServiceProgram.Main(factory);
    }
}
