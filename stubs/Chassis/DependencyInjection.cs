// Stand-in for Braroro.Elvovia.Libs.DependencyInjection (the chassis' dependency factory), which can't be had here.
// Registrations are kept as Microsoft.Extensions.DependencyInjection descriptors and handed to the web host.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    /// <summary>The registrations of one service, filled once by OnInitialize.</summary>
    public abstract class DependencyFactoryBase
    {
        public IServiceCollection Services { get; } = new ServiceCollection();

        public IList<Type> Controllers { get; } = new List<Type>();

        protected abstract void OnInitialize();

        internal void Initialize() => this.OnInitialize();

        public void RegisterType<TInterface, TImplementation>()
            where TInterface : class
            where TImplementation : class, TInterface
            => this.Services.AddTransient<TInterface, TImplementation>();

        public void RegisterType<TInterface, TImplementation>(string name)
            where TInterface : class
            where TImplementation : class, TInterface
            => this.Services.AddKeyedTransient<TInterface, TImplementation>(name);

        /// <summary>One instance, served both as the interface and as the class itself.</summary>
        public void RegisterTypeAsSingleton<TInterface, TImplementation>()
            where TInterface : class
            where TImplementation : class, TInterface
        {
            this.Services.AddSingleton<TImplementation>();
            this.Services.AddSingleton<TInterface>(provider => provider.GetRequiredService<TImplementation>());
        }

        public void RegisterTypeAsSingleton<TInterface, TImplementation>(Func<TImplementation> create)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            this.Services.AddSingleton(_ => create());
            this.Services.AddSingleton<TInterface>(provider => provider.GetRequiredService<TImplementation>());
        }
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase
        where T : DependencyFactoryBase<T>, new()
    {
        private static readonly Lazy<T> instance = new(() =>
        {
            var factory = new T();
            factory.Initialize();
            return factory;
        });

        public static T Instance => instance.Value;
    }

    public interface IDependencyResolver
    {
        T Resolve<T>();
    }

    internal sealed class DependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider provider;

        public DependencyResolver(IServiceProvider provider) => this.provider = provider;

        public T Resolve<T>() => this.provider.GetRequiredService<T>();
    }
}
