// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions.Hosting and .Hosting.AspNetCore: controllers of the web host.
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.AspNetCore.Mvc;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    public static class HostingRegistration
    {
        /// <summary>Puts the controller T into the service's web host.</summary>
        public static DependencyFactoryBase RegisterHostController<T>(this DependencyFactoryBase factory)
            where T : Controller
        {
            factory.Controllers.Add(typeof(T));
            return factory;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Hosting.AspNetCore
{
    /// <summary>Base of the services' MVC controllers: a body that can't be read answers 400.</summary>
    [ApiController]
    public abstract class HostedControllerBase : Controller
    {
    }
}
