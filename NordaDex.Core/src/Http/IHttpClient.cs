/*
 * Typed HTTP client contract: GET and POST return a deserialized T, with headers supplied per call
 * and an optional clearHeaders flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Core.Http
{
    public interface IHttpClient
    {
        Task<T> GetAsync<T>(Uri uri, IDictionary<string, string> httpHeaders, bool clearHeaders = false);

        Task<T> PostAsync<T, U>(Uri uri, U body, IDictionary<string, string> httpHeaders = null, bool clearHeaders = false);
    }
}
