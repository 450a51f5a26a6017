/*
 * Read-only file logger settings: enabled flag, severity level, format, maximum size and base file
 * name.
 */
using NordaDex.Core.Logging;

namespace NordaDex.Common.Logging
{
    public interface IFileLoggerConfiguration
    {
        bool IsEnabled { get; }

        LogSeverity LogSeverity { get; }

        string LogFormat { get; }

        long LogMaxSize { get; }

        string FileNameBase { get; }
    }
}
