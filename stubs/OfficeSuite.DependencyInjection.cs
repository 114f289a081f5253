// Replaces the maker's OfficeSuite.DependencyInjection: a service collection over the Unity container, also serving CommonServiceLocator.
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using OfficeSuite.DependencyInjection.UnityAdapter;
using Unity;
using Unity.Lifetime;

namespace OfficeSuite.DependencyInjection
{
    public class ServiceScope
    {
        private ServiceScope(ServiceCollection services) => Services = services;

        public ServiceCollection Services { get; }

        public static ServiceScope CreateApplicationScope()
        {
            var container = new UnityContainer();
            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            return new ServiceScope(new ServiceCollection(container, locator));
        }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider) => (T)serviceProvider.GetService(typeof(T));
    }
}

namespace OfficeSuite.DependencyInjection.UnityAdapter
{
    public class ServiceCollection
    {
        private readonly IUnityContainer container;
        private readonly IServiceProvider serviceProvider;

        public ServiceCollection(IUnityContainer container, IServiceProvider serviceProvider)
        {
            this.container = container;
            this.serviceProvider = serviceProvider;
        }

        // A mapping resolves through the implementation's own registration, so a singleton factory for it is shared.
        public ServiceCollection AddTransient<TService, TImplementation>() where TImplementation : TService =>
            Register<TService>(c => c.Resolve<TImplementation>(), new TransientLifetimeManager());

        public ServiceCollection AddTransient<TService>(Func<IServiceProvider, TService> factory) =>
            Register<TService>(c => factory(serviceProvider), new TransientLifetimeManager());

        public ServiceCollection AddSingleton<TService, TImplementation>() where TImplementation : TService =>
            Register<TService>(c => c.Resolve<TImplementation>(), new ContainerControlledLifetimeManager());

        public ServiceCollection AddSingleton<TService>(Func<IServiceProvider, TService> factory) =>
            Register<TService>(c => factory(serviceProvider), new ContainerControlledLifetimeManager());

        private ServiceCollection Register<TService>(Func<IUnityContainer, object> factory, IFactoryLifetimeManager lifetime)
        {
            container.RegisterFactory<TService>(factory, lifetime);
            return this;
        }
    }

    public class UnityServiceLocator : ServiceLocatorImplBase
    {
        private readonly IUnityContainer container;

        public UnityServiceLocator(IUnityContainer container) => this.container = container;

        protected override object DoGetInstance(Type serviceType, string key) => container.Resolve(serviceType, key);

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => container.ResolveAll(serviceType);
    }
}
