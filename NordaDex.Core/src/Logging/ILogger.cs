/*
 * Sink that receives each log message with its severity.
 */
namespace NordaDex.Core.Logging
{
    public interface ILogger
    {
        void Log(LogSeverity severity, string message);
    }
}
