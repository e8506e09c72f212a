/*
 * Looks up a factory by group name, then a provider by interface type. Callers call Get, then
 * Create<T>, and dispose the handle it returns to release the provider. Either lookup throws
 * ArgumentException when its key is unknown.
 */
using System;
using System.Collections.Generic;

using Torritix.Obviria.WindowsManagement;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// The service factories by group name; each creates the providers of its group.
    /// </summary>
    public static class ServiceFactoryPool
    {
        /// <summary>
        /// Each creator builds a new provider on every call. Its key must be the exact interface
        /// type that Create&lt;T&gt; is asked for.
        /// </summary>
        private static readonly Dictionary<string, ServiceFactory> _Factories = new Dictionary<string, ServiceFactory>
        {
            { "WindowsManagement.Principal", new ServiceFactory(new Dictionary<Type, Func<IDisposable>>
                {
                    { typeof(IWin32_OperatingSystem), () => new Win32_OperatingSystemProvider() },
                    { typeof(IComputerSystem), () => new ComputerSystemProvider() },
                    { typeof(INonComplianceList), () => new NonComplianceListProvider() },
                    { typeof(IPenetrationRate), () => new PenetrationRateProvider() },
                    { typeof(IUpdateEvents), () => new UpdateEventsProvider() },
                })
            },
        };

        public static ServiceFactory Get(string groupName)
        {
            if (_Factories.TryGetValue(groupName, out var factory))
            {
                return factory;
            }

            throw new ArgumentException(string.Format("No service factory for '{0}'", groupName));
        }
    }

    public sealed class ServiceFactory
    {
        private readonly Dictionary<Type, Func<IDisposable>> _Creators;

        internal ServiceFactory(Dictionary<Type, Func<IDisposable>> creators)
        {
            _Creators = creators;
        }

        /// <summary>
        /// Creates the provider of <typeparamref name="T"/>; disposing the result releases it.
        /// </summary>
        public IDisposable Create<T>(out T provider) where T : class
        {
            // The lookup uses typeof(T) exactly, so asking for a concrete provider class or a base
            // interface finds nothing.
            if (!_Creators.TryGetValue(typeof(T), out var creator))
            {
                throw new ArgumentException(string.Format("No provider for '{0}'", typeof(T).Name));
            }

            var created = creator();
            // The provider and the returned handle are the same object, so disposing the handle
            // disposes the provider.
            provider = (T)created;
            return created;
        }
    }
}
