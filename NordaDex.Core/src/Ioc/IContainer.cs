/*
 * Dependency container contract: resolve one service, a keyed service, or every registered
 * instance of a type.
 */
using System;
using System.Collections.Generic;

namespace NordaDex.Core.Ioc
{
    public interface IContainer : IServiceProvider
    {
        TService GetInstance<TService>();

        TService GetInstance<TService>(string key);

        IEnumerable<TService> GetAllInstances<TService>();
    }
}
