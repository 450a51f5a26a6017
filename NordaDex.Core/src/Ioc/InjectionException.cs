using System;

namespace NordaDex.Core.Ioc
{
    /// <summary>
    /// Thrown when the container cannot resolve a service.
    /// </summary>
    public class InjectionException : Exception
    {
        public InjectionException(string message) : base(message)
        {
        }
    }
}
