/*
 * Log severities, ordered from least to most serious.
 */
namespace NordaDex.Core.Logging
{
    public enum LogSeverity
    {
        Information,
        Warning,
        Error,
        Critical
    }
}
