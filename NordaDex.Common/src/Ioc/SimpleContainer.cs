/*
 * Resolves services by type and string key, building each one through reflection the first time it
 * is requested and caching it so every later request gets the same object. Register records which
 * concrete class backs an interface under a key and stores a factory for it. DoGetService checks
 * the cache, then runs that factory, which picks a constructor and resolves each parameter again
 * through DoGetService or GetAllInstances. The three maps are guarded by syncLock, and because
 * lock is re-entrant, nested resolution on the same thread does not block. A type must be
 * registered before it can be resolved.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace NordaDex.Common.Ioc
{
    public class SimpleContainer : IContainer, IServiceProvider
    {
        private readonly object syncLock = new object();

        /// <summary>
        /// Used as the key whenever none is given; it is a fresh GUID for each container, so a
        /// caller's own string key is unlikely to match it.
        /// </summary>
        private readonly string defaultKey = Guid.NewGuid().ToString();

        private readonly object[] emptyArguments = new object[0];

        /// <summary>
        /// For each service type, one factory delegate per key; each delegate takes the key and
        /// returns a new instance.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, Delegate>> factories = new Dictionary<Type, Dictionary<string, Delegate>>();

        /// <summary>
        /// Cache of built instances per type and key; once an entry exists, each registration acts
        /// as a single shared instance.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, object>> instancesRegistry = new Dictionary<Type, Dictionary<string, object>>();

        /// <summary>
        /// Maps an interface and key to the concrete class whose constructors GetConstructorInfo
        /// inspects.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, Type>> interfaceToClassMap = new Dictionary<Type, Dictionary<string, Type>>();

        private static readonly object instanceLock = new object();

        private static SimpleContainer defaultContainer;

        public static SimpleContainer Default
        {
            get
            {
                if (defaultContainer == null)
                {
                    lock (instanceLock)
                    {
                        // Checked again inside the lock so that two threads racing on first access
                        // still create only one container.
                        if (defaultContainer == null)
                        {
                            defaultContainer = new SimpleContainer();
                        }
                    }
                }

                return defaultContainer;
            }
        }

        public void Register<TInterface, TClass>(string key = null, bool createInstanceImmediately = false)
            where TInterface : class
            where TClass : class, TInterface
        {
            lock (syncLock)
            {
                // A null or empty key becomes defaultKey, which is the key GetInstance without a
                // key and GetService look up.
                if (string.IsNullOrEmpty(key))
                {
                    key = defaultKey;
                }

                Type interfaceType = typeof(TInterface);
                Type classType = typeof(TClass);
                if (interfaceToClassMap.ContainsKey(interfaceType))
                {
                    // Dictionary.Add throws ArgumentException if this interface already has a
                    // class under the same key, so each type and key pair can be registered only
                    // once.
                    interfaceToClassMap[interfaceType].Add(key, classType);
                }
                else
                {
                    interfaceToClassMap.Add(interfaceType, new Dictionary<string, Type> { { key, classType } });
                }

                // The factory is stored under the interface type, not the class; InstanceFactory
                // maps back to the class through interfaceToClassMap.
                Func<string, TInterface> factory = InstanceFactory<TInterface>;
                DoRegister(interfaceType, factory, key);
                if (createInstanceImmediately)
                {
                    // Eager creation resolves once now, so the instance is already cached before
                    // the first real request.
                    GetInstance<TInterface>(key);
                }
            }
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            var serviceType = typeof(TService);

            lock (syncLock)
            {
                if (factories.ContainsKey(serviceType))
                {
                    // Every registered key is resolved first, so that the cache holds all of them
                    // before it is read below.
                    foreach (var key in factories[serviceType])
                    {
                        DoGetService(serviceType, key.Key);
                    }
                }
            }

            lock (syncLock)
            {
                if (instancesRegistry.ContainsKey(serviceType))
                {
                    return instancesRegistry[serviceType].Values.Select(i => (TService)i).ToList();
                }
            }
            // A type with no cached instances yields an empty list, not null.
            return new List<TService>();
        }

        public TService GetInstance<TService>()
        {
            return (TService)DoGetService(typeof(TService), defaultKey);
        }

        public TService GetInstance<TService>(string key)
        {
            return (TService)DoGetService(typeof(TService), key);
        }

        public object GetService(Type serviceType)
        {
            return DoGetService(serviceType, defaultKey);
        }

        private void DoRegister<TClass>(Type classType, Func<string, TClass> factory, string key)
        {
            if (factories.ContainsKey(classType))
            {
                factories[classType].Add(key, factory);
            }
            else
            {
                factories.Add(classType, new Dictionary<string, Delegate> { { key, factory } });
            }
        }

        private object DoGetService(Type serviceType, string key)
        {
            lock (syncLock)
            {
                if (!instancesRegistry.ContainsKey(serviceType))
                {
                    instancesRegistry.Add(serviceType, new Dictionary<string, object>());
                }

                if (instancesRegistry[serviceType].ContainsKey(key))
                {
                    // A cached instance is returned before factories are consulted, so the
                    // constructor runs at most once per type and key.
                    return instancesRegistry[serviceType][key];
                }

                if (!factories.ContainsKey(serviceType))
                {
                    throw new InjectionException(serviceType.FullName + " is not registered");
                }

                if (!factories[serviceType].ContainsKey(key))
                {
                    throw new InjectionException(serviceType.FullName + " with Key: " + key + " is not registered");
                }

                try
                {
                    // DynamicInvoke wraps any exception in a TargetInvocationException, including
                    // an InjectionException from nested resolution, and a constructor's exception
                    // is wrapped once more by ConstructorInfo.Invoke. The catch rethrows the
                    // innermost one with its stack so callers see its original type, and nothing
                    // is cached when creation fails.
                    var value = factories[serviceType][key].DynamicInvoke(new object[] { key });
                    instancesRegistry[serviceType].Add(key, value);
                    return value;
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture((ex.InnerException as TargetInvocationException)?.InnerException ?? ex.InnerException).Throw();
                    throw;
                }
            }
        }

        private T InstanceFactory<T>(string key)
        {
            Type serviceType = typeof(T);
            ConstructorInfo ctorInfo = GetConstructorInfo(serviceType, key);
            ParameterInfo[] parameters = ctorInfo.GetParameters();
            if (parameters.Length == 0)
            {
                return (T)ctorInfo.Invoke(emptyArguments);
            }

            object[] args = new object[parameters.Length];

            foreach (ParameterInfo pi in parameters)
            {
                // A parameter whose type implements IEnumerable is filled through GetAllInstances
                // with that type's generic arguments, so IEnumerable<X> receives every registered
                // X.
                if ((pi.ParameterType as TypeInfo).ImplementedInterfaces.Contains(typeof(System.Collections.IEnumerable)))
                {
                    args[pi.Position] = GetType().GetMethod("GetAllInstances").MakeGenericMethod(pi.ParameterType.GenericTypeArguments).Invoke(this, null);
                }
                else
                {
                    // Other parameters resolve under the name given by
                    // PreferredParameterAttribute, or under the default key when there is none.
                    string paramKey = pi.GetCustomAttribute<PreferredParameterAttribute>()?.Name ?? defaultKey;
                    args[pi.Position] = DoGetService(pi.ParameterType, paramKey);
                }
            }

            // args is filled by each parameter's Position, so the values line up with the
            // constructor's parameter order.
            return (T)ctorInfo.Invoke(args);
        }

        private ConstructorInfo GetConstructorInfo(Type serviceType, string key)
        {
            lock (syncLock)
            {
                // Only public instance constructors of the concrete class mapped for this
                // interface and key are considered; the static constructor is filtered out by its
                // name.
                var constructors = interfaceToClassMap[serviceType][key].GetTypeInfo().DeclaredConstructors.Where(ctor => ctor.IsPublic && ctor.Name != ".cctor").ToArray();
                // With several public constructors, the first one reflection returns that carries
                // PreferredConstructorAttribute is used; if none carries it, resolution fails.
                if (constructors.Length > 1)
                {
                    var constructor = constructors.FirstOrDefault(ctor => ctor.GetCustomAttribute<PreferredConstructorAttribute>() != null);
                    if (constructor == null)
                    {
                        throw new InjectionException(serviceType.FullName + " must have an identified constructor");
                    }

                    return constructor;
                }

                return constructors[0];
            }
        }
    }
}
