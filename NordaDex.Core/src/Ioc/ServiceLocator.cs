/*
 * Global access point to the dependency container. SetContainerProvider stores a factory, and each
 * read of Current invokes it again. Reading Current before any provider is set throws
 * InvalidOperationException.
 */
using System;

namespace NordaDex.Core.Ioc
{
    public static class ServiceLocator
    {
        private static ContainerProvider currentProvider;

        public static IContainer Current
        {
            get
            {
                if (currentProvider == null)
                {
                    throw new InvalidOperationException(" ContainerProvider must be set.");
                }

                return currentProvider();
            }
        }

        public static void SetContainerProvider(ContainerProvider provider)
        {
            currentProvider = provider;
        }
    }
}
