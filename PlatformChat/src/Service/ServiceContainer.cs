/*
 * Static type-keyed registry: Register stores a factory wrapped in Lazy, so it runs once on the
 * first Resolve and that instance is returned afterwards.
 */
using System;
using System.Collections.Generic;

namespace PlatformChat.Service
{
    public static class ServiceContainer
    {
        private static readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

        public static void Register<T>(Func<T> function)
        {
            // Registering a type again replaces its entry, dropping any instance already built.
            services[typeof(T)] = new Lazy<object>(() => function.Invoke());
        }

        public static T Resolve<T>()
        {
            return (T) Resolve(typeof(T));
        }

        public static object Resolve(Type type)
        {
            if (services.TryGetValue(type, out var service))
                return service.Value;
            throw new KeyNotFoundException($"Service not found for type '{type}'");
        }
    }
}
