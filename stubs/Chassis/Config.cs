// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions.Config: settings classes bound from the service's configuration.
using System;
using System.Reflection;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>Names the configuration section a settings class is bound from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name) => this.Name = name;

        public string Name { get; }
    }

    public static class ConfigRegistration
    {
        /// <summary>Serves the section named on T (appsettings.json, environment, command line) as I.</summary>
        public static DependencyFactoryBase RegisterConfig<TInterface, TConfig>(this DependencyFactoryBase factory)
            where TInterface : class
            where TConfig : class, TInterface, new()
        {
            var section = typeof(TConfig).GetCustomAttribute<ConfigSectionAttribute>()?.Name ?? typeof(TConfig).Name;
            factory.Services.AddSingleton<TInterface>(provider =>
            {
                var config = new TConfig();
                provider.GetRequiredService<IConfiguration>().GetSection(section).Bind(config);
                return config;
            });
            return factory;
        }
    }
}
