/*
 * Sends one HTTP request per call, to a host that passes an optional host whitelist and through an
 * optional proxy, and reports the outcome as a tuple of success flag, body text and response
 * headers rather than throwing. Each call builds its own handler and client and disposes them once
 * the response has been read. A malformed url, a refused host, a network error or any other
 * exception is logged with Trace and becomes (false, null, null).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Intel
{
    internal interface IHTTPRestClient
    {
        /// <summary>
        /// The hosts the client may send to; null allows any.
        /// </summary>
        IEnumerable<string> Whitelist { get; set; }

        Task<(bool, string, HttpResponseHeaders)> HttpSendAsync(HttpMethod method, string url, byte[] data, string contentType, bool gzip,
                                                              Dictionary<string, string> headers);
    }

    internal class HTTPRestClient : IHTTPRestClient
    {
        /// <summary>
        /// Proxy address given to a WebProxy on every send; null or empty leaves the handler with
        /// its default proxy settings.
        /// </summary>
        private readonly string proxy;

        public IEnumerable<string> Whitelist { get; set; }

        internal HTTPRestClient(string proxy)
        {
            this.proxy = proxy;
        }

        /// <summary>
        /// Sends the data and returns whether the answer was a success code, its body and its headers.
        /// </summary>
        public async Task<(bool, string, HttpResponseHeaders)> HttpSendAsync(HttpMethod method, string url, byte[] data, string contentType, bool gzip,
                                                                            Dictionary<string, string> headers)
        {
            try
            {
                var uri = new Uri(url);
                // The host compare ignores case and port, so an entry for a host also lets that
                // host through in upper case on any port; a null whitelist skips the check, while
                // an empty one refuses every host.
                if (Whitelist != null && !Whitelist.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    Trace.TraceError("host not in whitelist: {0}", uri.Host);
                    return (false, null, null);
                }

                var handler = new HttpClientHandler();
                if (!string.IsNullOrEmpty(proxy))
                {
                    handler.Proxy = new WebProxy(proxy);
                }
                using (var client = new HttpClient(handler))
                using (var request = new HttpRequestMessage(method, uri))
                {
                    if (data != null)
                    {
                        request.Content = new ByteArrayContent(data);
                        // contentType must parse as a media type; a null or malformed value throws
                        // here, and the catch turns that into a failed send.
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                        if (gzip)
                        {
                            // Only the header is set: nothing is compressed here, so the caller
                            // must pass bytes that are already gzipped.
                            request.Content.Headers.ContentEncoding.Add("gzip");
                        }
                    }
                    if (headers != null)
                    {
                        foreach (var header in headers)
                        {
                            // A content header such as Content-Type cannot go on the request
                            // headers; TryAddWithoutValidation then returns false, and the header
                            // is dropped without error.
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using (var response = await client.SendAsync(request))
                    {
                        // The body is read whatever the status, so a failed call still returns the
                        // server's error text.
                        string content = response.Content != null ? await response.Content.ReadAsStringAsync() : null;
                        if (!response.IsSuccessStatusCode)
                        {
                            Trace.TraceError("http {0} to {1} answered {2}", method, url, (int)response.StatusCode);
                        }
                        return (response.IsSuccessStatusCode, content, response.Headers);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"Caught Exception: {e}");
                return (false, null, null);
            }
        }
    }
}
