/*
 * Key-value store for credentials held as strings or bytes, with each operation reporting success
 * as a bool.
 */
namespace NordaDex.Core.Storage
{
    public interface ICredentialStorage
    {
        bool Write(string key, string value);

        bool Write(string key, byte[] buffer);

        bool Read(string key, out string value);

        bool Read(string key, out byte[] buffer);

        bool Delete(string key);
    }
}
