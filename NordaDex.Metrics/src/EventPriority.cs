/*
 * Delivery priority that a caller can attach to a logged event.
 */
namespace NordaDex.Metrics
{
    public enum EventPriority
    {
        Normal,
        Realtime,
        AlwaysCache
    }
}
