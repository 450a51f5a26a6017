/*
 * Marker attribute that may only be placed on constructors; it carries no data.
 */
using System;

namespace NordaDex.Core.Ioc
{
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class PreferredConstructorAttribute : Attribute
    {
        public PreferredConstructorAttribute()
        {
        }
    }
}
