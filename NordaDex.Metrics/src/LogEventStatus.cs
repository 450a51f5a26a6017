/*
 * Outcome of a waited event log: sent, cached for later, or not sent.
 */
namespace NordaDex.Metrics
{
    public enum LogEventStatus
    {
        SuccessfullySent,
        Cached,
        NotSent
    };
}
