/*
 * Async key-value store for typed objects; BaseLibrary saves its game list here under StorageKey.
 */
using System;
using System.Threading.Tasks;

namespace NordaDex.Core.Storage
{
    public interface IDataProtectionStorage
    {
        Task WriteAsync<T>(string key, T data);

        Task<T> ReadAsync<T>(string key);

        Task DeleteAsync(string key);

        event EventHandler SaltMissingNotify;
    }
}
