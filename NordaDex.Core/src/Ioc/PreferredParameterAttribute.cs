using System;

namespace NordaDex.Core.Ioc
{
    /// <summary>
    /// Names the registration key that SimpleContainer resolves a constructor parameter with, for
    /// example "x86" for the 32-bit registry view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class PreferredParameterAttribute : Attribute
    {
        public PreferredParameterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
