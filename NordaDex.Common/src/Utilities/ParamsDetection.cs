/*
 * Argument guards that throw ArgumentException naming the parameter: strings and byte arrays must
 * be non-null and non-empty, and other objects only non-null. The overload is chosen by the
 * argument's compile-time type, so a string passed as object gets only the null check.
 */
using System;

namespace NordaDex.Common.Utilities
{
    public static class ParamsDetection
    {
        public static void Detect(string paramValue, string paramName)
        {
            if (string.IsNullOrEmpty(paramValue))
            {
                throw new ArgumentException($"{paramName} cannot be null or empty.", paramName);
            }
        }

        public static void Detect(object paramValue, string paramName)
        {
            if (paramValue == null)
            {
                throw new ArgumentException($"{paramName} cannot be null.", paramName);
            }
        }

        public static void Detect(byte[] paramValue, string paramName)
        {
            if (paramValue == null || paramValue.Length == 0)
            {
                throw new ArgumentException($"{paramName} cannot be null or empty.", paramName);
            }
        }
    }
}
