/*
 * Static logging facade over the ILogger that Initialize resolves from ServiceLocator. Until
 * Initialize runs, every call is silently dropped by the null-conditional call.
 */
using System;
using NordaDex.Core.Ioc;

namespace NordaDex.Core.Logging
{
    public static class Logger
    {
        private static ILogger logger;

        public static void Initialize()
        {
            logger = ServiceLocator.Current.GetInstance<ILogger>();
        }

        public static void Info(string message)
        {
            logger?.Log(LogSeverity.Information, message);
        }

        public static void Error(string message)
        {
            logger?.Log(LogSeverity.Error, message);
        }

        public static void Exception(string message, Exception exception)
        {
            // Logs at Error severity and appends only the exception's Message after a colon,
            // without the stack trace.
            logger?.Log(LogSeverity.Error, $"{message}: {exception.Message}");
        }

        public static void Log(LogSeverity severity, string message)
        {
            logger?.Log(severity, message);
        }
    }
}
