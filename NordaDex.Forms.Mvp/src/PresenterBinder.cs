/*
 * Builds the presenter named on a view's class by reflection, filling each constructor argument
 * with either the view or a service from the shared locator. Views without the attribute get no
 * presenter; a binding that fails is logged and leaves the view without one.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using System;
using System.Linq;
using System.Reflection;

namespace NordaDex.Forms.Mvp
{
    internal class PresenterBinder
    {
        /// <summary>
        /// Holding the presenter keeps it reachable as long as the binder, and so the form, lives.
        /// </summary>
        private object presenter;

        internal void PerformBinding(IView view)
        {
            try
            {
                var presenterBinding = view.GetType().GetCustomAttribute<PresenterBindingAttribute>();

                if (presenterBinding == null)
                {
                    return;
                }

                var constructor = presenterBinding.PresenterType.GetConstructors()[0];

                var parameters = constructor.GetParameters();
                var arguments = new object[parameters.Length];

                foreach (var parameter in parameters)
                {
                    // Only types that implement IView match, so a parameter typed as IView itself
                    // is resolved from the locator.
                    var isViewParameter = parameter.ParameterType.GetInterfaces().Contains(typeof(IView));

                    if (isViewParameter)
                    {
                        arguments[parameter.Position] = view;
                    }
                    else
                    {
                        arguments[parameter.Position] = ServiceLocator.Current.GetService(parameter.ParameterType);
                    }
                }

                presenter = constructor.Invoke(arguments);
            }
            catch (Exception ex)
            {
                Logger.Exception("Cannot bind the presenter of " + view.GetType().Name, ex);
            }
        }
    }
}
