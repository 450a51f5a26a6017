/*
 * Contract for a persistent store of unsent metric strings: append them, read them back, clear
 * them, and record a sent-count index.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Metrics.Cache
{
    public interface IEventCacheProvider
    {
        Task CacheMetricsAsync(params string[] metrics);
        Task<List<string>> GetMetricsAsync();
        Task ClearCacheAsync();
        Task SaveSentMetricsAsync(int index);
    }
}
