/*
 * Stores metric strings as lines of a text file in a per-key folder under local application data,
 * beside an index file holding one integer. CacheMetricsAsync compacts the cache when an index
 * exists and then appends. GetMetricsAsync reads the lines back, only the first index lines when
 * an index is recorded. cacheSemaphore guards the cache file and indexSemaphore the index file;
 * the one nested path takes the cache lock, then the index lock. Most failures are logged and
 * swallowed, so callers see null or nothing written.
 */
using NordaDex.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NordaDex.Metrics.Cache
{
    public sealed class TextFileCache : IEventCacheProvider
    {
        /// <summary>
        /// Appends are refused only once the file exceeds DefaultCacheSize, so the last accepted
        /// batch can overshoot it. Reads tolerate this much extra and treat anything above
        /// 11,000,000 bytes as corrupt.
        /// </summary>
        private const long OverGrowth = 1000000;
        private const long DefaultCacheSize = 10000000;
        private const string CacheFileName = "repo2_unsent.txt";
        private const string CacheFileIndexName = "repo2_unsentIndex.txt";
        private readonly string rootFolder;
        private readonly string cacheFile;
        private readonly string indexFile;
        private SemaphoreSlim cacheSemaphore = new SemaphoreSlim(1, 1);
        private SemaphoreSlim indexSemaphore = new SemaphoreSlim(1, 1);

        public TextFileCache(string keyName)
        {
            this.rootFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Evritra\NordaDex\Metrics",
                keyName);

            this.cacheFile = Path.Combine(this.rootFolder, CacheFileName);
            this.indexFile = Path.Combine(this.rootFolder, CacheFileIndexName);
        }

        /// <summary>
        /// Overwrites the index file with one number. GetMetricsAsync and
        /// RemoveObsoleteMetricsAsync later treat it as how many leading cache lines to keep.
        /// </summary>
        public async Task SaveSentMetricsAsync(int index)
        {
            try
            {
                await indexSemaphore.WaitAsync();
                using (var writer = File.CreateText(indexFile))
                {
                    await writer.WriteLineAsync(index.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Exception("Exception occurred in UpdateIndexFile", e);
            }
            finally
            {
                indexSemaphore.Release();
            }
        }

        /// <summary>
        /// The folder must exist before File.AppendText is called. Compaction must run before the
        /// append so new lines land after the kept ones.
        /// </summary>
        public async Task CacheMetricsAsync(params string[] metrics)
        {
            if (!Directory.Exists(this.rootFolder))
            {
                Directory.CreateDirectory(this.rootFolder);
            }

            await RemoveObsoleteMetricsAsync();
            await SaveMetricsAsync(metrics);
        }

        public async Task<List<string>> GetMetricsAsync()
        {
            if (!HasCache)
            {
                return null;
            }

            // An oversized file is deleted together with its index instead of being read.
            if (!IsValidCacheFile)
            {
                Logger.Info("Cache file is larger than Evritra allows, possible corruption / tampering");
                await ClearCacheAsync();
                return null;
            }

            try
            {
                await cacheSemaphore.WaitAsync();
                // Read while the cache lock is held, so the index and the lines are read together;
                // null means no index file or a non-integer first line.
                var metricsToSend = await SentMetricsIndexAsync();
                List<string> metrics = new List<string>();
                using (var fileReader = new StreamReader(cacheFile))
                {
                    string metric;
                    int index = 0;
                    // Without an index every line is read; with index N at most N lines are read,
                    // and N is checked before each ReadLine. Example: index 3 over five lines
                    // returns the first three; index 0 returns an empty list.
                    while ((!metricsToSend.HasValue && (metric = fileReader.ReadLine()) != null)
                        || (metricsToSend.HasValue && index < metricsToSend && (metric = fileReader.ReadLine()) != null))
                    {
                        metrics.Add(metric);
                        index++;
                    }
                }

                return metrics;
            }
            catch (Exception ex)
            {
                Logger.Exception("Exception occurred in ReadEventsFromCache", ex);
            }
            finally
            {
                cacheSemaphore.Release();
            }

            return null;
        }

        public async Task ClearCacheAsync()
        {
            await DeleteCacheFile();
            await DeleteIndexFile();
        }

        private async Task<int?> SentMetricsIndexAsync()
        {
            try
            {
                await indexSemaphore.WaitAsync();
                if (!HasObsoleteMetrics)
                {
                    return null;
                }

                using (var reader = new StreamReader(this.indexFile))
                {
                    return int.TryParse(await reader.ReadLineAsync(), out int index) ? index : (int?)null;
                }
            }
            finally
            {
                indexSemaphore.Release();
            }
        }

        /// <summary>
        /// Rewrites the cache to the lines GetMetricsAsync keeps and drops the index file, so later
        /// reads see the whole file. Example: index 2 over lines a, b, c leaves a and b and no
        /// index.
        /// </summary>
        private async Task RemoveObsoleteMetricsAsync()
        {
            if (!HasObsoleteMetrics)
            {
                return;
            }

            var metrics = await GetMetricsAsync();
            if (metrics == null && HasCache)
            {
                // The cache could not be read: keep it rather than clear what was not sent.
                return;
            }

            // Clearing first matters because SaveMetricsAsync appends; otherwise the kept lines
            // would be written after the full old file.
            await ClearCacheAsync();
            await SaveMetricsAsync(metrics);
        }

        private async Task SaveMetricsAsync(IEnumerable<string> metrics)
        {
            try
            {
                await cacheSemaphore.WaitAsync();
                // Checked once, against the size before this batch, so the batch is either skipped
                // whole or appended whole, whatever its own size.
                if (!CanCache)
                {
                    Logger.Info("Metrics cache is full");
                    return;
                }

                using (StreamWriter metricsWriter = File.AppendText(this.cacheFile))
                {
                    // Null and empty entries are dropped, so no stored line is empty.
                    foreach (string metric in metrics.Where(m => !string.IsNullOrEmpty(m)))
                    {
                        await metricsWriter.WriteLineAsync(metric);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception("Exception occurred in AddEventToCache", ex);
            }
            finally
            {
                cacheSemaphore.Release();
            }
        }

        private async Task DeleteCacheFile()
        {
            try
            {
                await cacheSemaphore.WaitAsync();
                if (File.Exists(cacheFile))
                {
                    File.Delete(cacheFile);
                }
            }
            catch (Exception e)
            {
                Logger.Exception("Exception thrown while deleting cache file " + cacheFile, e);
            }
            finally
            {
                cacheSemaphore.Release();
            }
        }

        private async Task DeleteIndexFile()
        {
            try
            {
                await indexSemaphore.WaitAsync();
                if (File.Exists(indexFile))
                {
                    File.Delete(indexFile);
                }
            }
            catch (Exception e)
            {
                Logger.Exception("Exception thrown while deleting index file " + indexFile, e);
            }
            finally
            {
                indexSemaphore.Release();
            }
        }

        private bool HasCache => File.Exists(cacheFile);

        private bool HasObsoleteMetrics => File.Exists(indexFile);

        private bool CanCache => !File.Exists(cacheFile) || (new FileInfo(cacheFile).Length <= DefaultCacheSize);

        /// <summary>
        /// Callers check HasCache first, since FileInfo.Length throws for a missing file.
        /// </summary>
        private bool IsValidCacheFile => new FileInfo(cacheFile).Length <= DefaultCacheSize + OverGrowth;
    }
}
