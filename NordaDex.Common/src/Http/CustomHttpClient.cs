/*
 * Sends GET and POST requests over HTTPS only and turns the response body into the requested type.
 * Each public call checks the scheme, builds a new HttpClient with the given headers, sends the
 * request and passes the response to HandleHttpResponse, which reads it as a string, XML or JSON.
 * The client is disposed when the call completes.
 */
using NordaDex.Core.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace NordaDex.Common.Http
{
    public class CustomHttpClient : IHttpClient
    {
        public async Task<T> GetAsync<T>(Uri uri, IDictionary<string, string> httpHeaders, bool clearHeaders = false)
        {
            // A null uri also fails here, since uri?.Scheme is then null and not equal to "https".
            if (Uri.UriSchemeHttps != uri?.Scheme)
            {
                throw new ArgumentException("uri must be https.", nameof(uri));
            }

            using (var httpClient = BuildHttpClient(clearHeaders, httpHeaders))
            {
                var res = await httpClient.GetAsync(uri);
                return await HandleHttpResponse<T>(res);
            }
        }

        public async Task<T> PostAsync<T, U>(Uri uri, U body, IDictionary<string, string> httpHeaders = null, bool clearHeaders = false)
        {
            if (Uri.UriSchemeHttps != uri?.Scheme)
            {
                throw new ArgumentException("uri must be https.", nameof(uri));
            }

            using (var httpClient = BuildHttpClient(clearHeaders, httpHeaders))
            {
                HttpContent httpContent = null;
                // A null body posts no content at all, rather than the JSON text null.
                if (body != null)
                {
                    httpContent = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                var res = await httpClient.PostAsync(uri, httpContent);
                return await HandleHttpResponse<T>(res);
            }
        }

        private async Task<T> HandleHttpResponse<T>(HttpResponseMessage response)
        {
            // Only 200 and 201 count as success; every other status, including 204, raises
            // CustomHttpException carrying the status code.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
            {
                // A string target gets the raw body unchanged, whatever the content type.
                if (typeof(T) == typeof(string))
                {
                    return (T)(object)await response.Content.ReadAsStringAsync();
                }

                // Only the exact media type text/xml selects XmlSerializer; any other or missing
                // Content-Type falls through to JSON parsing.
                if (response.Content.Headers.ContentType?.MediaType == "text/xml")
                {
                    using (var sr = new StreamReader(await response.Content.ReadAsStreamAsync()))
                    using (var xmlReader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        var serializer = new XmlSerializer(typeof(T));
                        return (T)serializer.Deserialize(xmlReader);
                    }
                }

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }

            throw new CustomHttpException($"Http request failed, error code is {response.StatusCode}", response.StatusCode);
        }

        private HttpClient BuildHttpClient(bool clearHeaders, IDictionary<string, string> httpHeaders)
        {
            var httpClient = new HttpClient();

            if (clearHeaders)
            {
                httpClient.DefaultRequestHeaders.Clear();
            }

            if (httpHeaders != null)
            {
                httpHeaders.ToList().ForEach(kv => httpClient.DefaultRequestHeaders.Add(kv.Key, kv.Value));
            }

            return httpClient;
        }
    }
}
