using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Models;
using DSASharedCore.Helpers;
using Newtonsoft.Json;

namespace DSARestService
{
    public class RestHttpListener : LoggingBaseClass
    {
        /// <summary>
        /// The ports are tried in this order and the first one that binds wins, so clients have to
        /// probe the same list to find the service.
        /// </summary>
        private readonly int[] _httpBindingPorts = new int[] { 28385, 28386, 28387, 28388, 28389 };

        //The base path for all API call
        private const string BASE_API_PATH = "/intel/";
        //Response message to error code mapping
        private readonly Dictionary<int, string> _statusCodeToMessageMap = new Dictionary<int, string>
        {
            {200, "OK"},
            {400, "Bad request"},
            {403, "Forbidden"},
            {404, "Not found"},
            {405, "Method not allowed"},
            {500, "Internal server error"}
        };

        /// <summary>
        /// Starts at 1 and is only incremented under _lock, because request callbacks can run on
        /// several threads at once.
        /// </summary>
        private int _nextRequestId = 1;
        private readonly object _lock = new object();
        private HttpListener _httpListener;

        //Domains DSA can load web pages from. These domains are considered safe.
        private static readonly List<string> _allowedOrigins = new List<string>
        {
            ".intel.ca",
            ".intel.cn",
            ".intel.co.id",
            ".intel.co.jp",
            ".intel.co.kr",
            ".intel.co.uk",
            ".intel.co.za",
            ".intel.com",
            ".intel.com.au",
            ".intel.com.br",
            ".intel.com.tr",
            ".intel.com.tw",
            ".intel.de",
            ".intel.es",
            ".intel.eu",
            ".intel.fr",
            ".intel.ie",
            ".intel.in",
            ".intel.it",
            ".intel.la",
            ".intel.me",
            ".intel.nl",
            ".intel.pl",
            ".intel.se",
            ".intel.sg",
            ".intel.ru",
            ".intel.vn"
        };
        /// <summary>
        /// Only consulted when Common.IsProdBuild() is false, and matched by exact host name rather
        /// than by suffix.
        /// </summary>
        private static readonly List<string> _allowedTestOrigins = new List<string>
        {
            "localhost"
        };

        public RestHttpListener()
        {
            _httpListener = new HttpListener();
        }

        /// <summary>
        /// Closes the listener if the object is collected while it is still listening.
        /// </summary>
        ~RestHttpListener()
        {
            StopListening();
        }

        public int HttpPort { get; set; }

        public bool IsListening
        {
            get { return _httpListener.IsListening; }
        }

        /// <summary>
        /// Start listening for REST API requests
        /// </summary>
        /// <returns>True if start listening succeeded.</returns>
        public bool StartListening()
        {
            TraceMethodStart();

            // Starting twice is treated as a caller error and throws, rather than being ignored.
            if (IsListening)
            {
                throw new Exception("Tried to start a RestHttpListener that is already listening.");
            }

            var isSuccess = false;

            //Try to start listening on the ports
            for (var i = 0; i < _httpBindingPorts.Length && !isSuccess; i++)
            {
                // A failed attempt replaces _httpListener with a fresh instance, so each port is
                // tried on a listener with no prefixes left over.
                if (StartListening(_httpBindingPorts[i]))
                {
                    HttpPort = _httpBindingPorts[i];
                    isSuccess = true;
                }
            }

            // Failure to bind is only logged. Certificate cleanup below still runs, and the caller
            // learns of the failure from the false return value.
            if (!isSuccess)
            {
                DsaSharedCore.Logging.TraceError("Unable to start RestHttpListener on any port.", GetType());
            }


            //Clear out any DSA SSL cert stuff leftover from a prior version.
            var sslCertController = new SslCertificateController();
            // Runs whether or not a port was bound. Cleanup catches and logs its own errors, so it
            // never makes startup fail.
            sslCertController.Cleanup();

            TraceMethodEnd(isSuccess);

            return isSuccess;
        }

        /// <summary>
        /// Start listening for REST API requests
        /// </summary>
        /// <returns>True if start listening succeeded.</returns>
        protected bool StartListening(int httpPort)
        {
            TraceMethodStart(string.Format("httpPort: {0}", httpPort));

            var isSuccess = false;

            try
            {
                _httpListener.Prefixes.Clear();
                // Binds to the loopback address only, so the listener is not reachable from other
                // machines. Every request path begins with BASE_API_PATH.
                _httpListener.Prefixes.Add(String.Format("http://127.0.0.1:{0}{1}", httpPort, BASE_API_PATH));

                _httpListener.Start();
                // Only one receive is outstanding at a time. RestRequestCallback queues the next
                // one.
                _httpListener.BeginGetContext(RestRequestCallback, _httpListener);

                DsaSharedCore.Logging.TraceInformation(String.Format("Started listening on port {0}", httpPort), GetType());

                isSuccess = true;
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(String.Format("Error trying to listening on port {0}: {1}", httpPort, e), GetType());
                try
                {
                    // An HttpListener that failed to start is not reused. It is aborted, with
                    // errors ignored, and replaced below.
                    _httpListener.Abort();
                }
                catch
                {
                }
                _httpListener = new HttpListener();
            }

            TraceMethodEnd(isSuccess);

            return isSuccess;
        }

        public void StopListening()
        {
            TraceMethodStart();

            if (_httpListener.IsListening)
            {
                _httpListener.Close();
            }

            TraceMethodEnd();
        }

        //This is the Http request callback
        private void RestRequestCallback(IAsyncResult result)
        {
            HttpListenerContext context = null;
            var requestId = 0;
            try
            {
                // Once the listener is closed this throws, and the catch below logs it, which ends
                // the receive chain.
                context = _httpListener.EndGetContext(result);

                //Immediately queue up another listen
                _httpListener.BeginGetContext(RestRequestCallback, _httpListener);

                //Generate a unique ID for this request to make it easier to match requests with responses when looking at Logger_Service logs.
                lock (_lock)
                {
                    requestId = _nextRequestId++;
                }

                // Runs on the callback thread after the next receive is queued, so a slow request
                // does not hold up later ones.
                ProcessRequest(context, requestId);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType());
                // A request that failed on the way still gets an answer; one whose response is
                // already out can only be dropped.
                if (context != null)
                {
                    try
                    {
                        SendErrorResponse(context.Response, 500, requestId);
                    }
                    catch
                    {
                        context.Response.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Process the http request and send some sort of response.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context, int requestId)
        {
            var requestReceivedTime = DateTime.Now;
            var httpRequest = context.Request;

            //Record the request
            DsaSharedCore.Logging.TraceInformation(String.Format("{0} Received {1} request for '{2}' from {3}", requestId, httpRequest.HttpMethod, GetBase64(httpRequest.RawUrl), GetBase64(httpRequest.UserAgent)), GetType());

            //Check for GetTestImage
            if (httpRequest.Url.AbsolutePath.ToLowerInvariant() == BASE_API_PATH + "test.png")
            {
                context.Response.ContentType = "image/png";
                context.Response.AddHeader("Cache-Control", "no-cache, no-store");
                context.Response.AddHeader("Strict-Transport-Security", "max-age=31536000"); //Http Strict-Transfer-Security for 1 year
                context.Response.StatusCode = 200;
                // A fixed PNG byte sequence that is written to the response as it stands.
                var buffer = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0x15, 0xC4, 0x89, 0x00, 0x00, 0x00, 0x0A, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0x00, 0x01, 0x00, 0x00, 0x05, 0x00, 0x01, 0x0D, 0x0A, 0x2D, 0xB4, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
                DsaSharedCore.Logging.TraceInformation(String.Format("{0} Sent 200 {1} [test.png] response", requestId, GetMessageFromStatusCode(200)), GetType());

                DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.TestImage), TelemetryEvent.GenericRestApiCallSuccess);

                return;
            }


            //Only allow request from DSA pages
            //First, check for referrer
            string origin = null;
            // GetHeader returns the header name exactly as the client sent it, or null. The value
            // is then read using that name.
            var originHeaderKey = GetHeader("Origin", httpRequest.Headers.AllKeys);
            if (originHeaderKey == null)
            {
                //IE doesn't set CORS header on same-origin requests, so fall back to old behavior for that specific browser.
                if (IsIe(httpRequest.UserAgent))
                {
                    //Next check for the legacy method of referral checking
                    var refererHeaderKey = GetHeader("Referer", httpRequest.Headers.AllKeys);
                    if (refererHeaderKey == null)
                    {
                        DsaSharedCore.Logging.TraceError(String.Format("{0} No Referer header", requestId), GetType());
                        SendErrorResponse(context.Response, 403, requestId);

                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Invalid), TelemetryEvent.LegacyReferrerCheckMissing);

                        return;
                    }

                    var referrer = httpRequest.Headers[refererHeaderKey];
                    // The check uses the parsed UrlReferrer rather than the raw header string,
                    // which is read only for logging.
                    if (!IsDsaReferrer(httpRequest.UrlReferrer))
                    {
                        DsaSharedCore.Logging.TraceError(String.Format("{0} Bad referrer {1}", requestId, GetBase64(referrer)), GetType());
                        SendErrorResponse(context.Response, 403, requestId);

                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Invalid), TelemetryEvent.LegacyReferrerCheckBad);

                        return;
                    }
                }
                else //It's not IE, so they should have set an Origin header.
                {
                    DsaSharedCore.Logging.TraceError(String.Format("{0} No Origin header", requestId), GetType());
                    SendErrorResponse(context.Response, 403, requestId);

                    DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Invalid), TelemetryEvent.CorsMissing);

                    return;
                }
            }
            else //Origin header was found
            {
                origin = httpRequest.Headers[originHeaderKey];

                if (!ValidOrigin(origin))
                {
                    DsaSharedCore.Logging.TraceError(string.Format("{0} Invalid origin {1}", requestId, GetBase64(origin)), GetType());
                    SendErrorResponse(context.Response, 403, requestId);

                    DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Invalid), TelemetryEvent.CorsBad);

                    return;
                }

                // Echoes the single origin that passed the check, never a wildcard. On the IE path
                // origin stays null.
                context.Response.AddHeader("Access-Control-Allow-Origin", origin);
            }

            // Strips the "/intel/" prefix. The listener prefix guarantees that every AbsolutePath
            // starts with it.
            string apiRequest = httpRequest.Url.AbsolutePath.Remove(0, BASE_API_PATH.Length);


            ApiMethod method;
            try
            {
                method = new ApiMethod(apiRequest, httpRequest);
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(string.Format("{0} Failed to parse request", requestId), ex, GetType());
                SendErrorResponse(context.Response, 400, requestId);

                DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Main, TelemetrySessionDetail.Main, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Invalid), TelemetryEvent.FailedToParse);

                return;
            }

            // ApiMethod stores the request body under this reserved parameter name.
            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
            {
                DsaSharedCore.Logging.TraceInformation(string.Format("{0} Received request body data: {1}", requestId, GetBase64(method.Parameters[ApiMethod.REQUEST_BODY_KEY])), GetType());
            }

            // This is checked only after the origin check, so a preflight from an origin that is
            // not allowed gets a 403.
            if (method.HttpMethod == "OPTIONS")
            {
                //Responding 200 to OPTIONS method handles CORS pre-flight check
                SendSuccessResponse(context.Response, null, origin, requestId);
                return;
            }

            //Dispatch the request to the appropriate handler
            var dispatcher = new Dispatcher(requestReceivedTime);
            var response = dispatcher.Dispatch(method);

            if (response.StatusCode != 200)
            {
                DsaSharedCore.Logging.TraceError(string.Format("{0} Dispatch failed: {1} {2}", requestId, response.StatusCode, response.Message), GetType());
                // The client sees only the generic status text. The dispatcher's message goes to
                // the log alone.
                SendErrorResponse(context.Response, response.StatusCode, requestId);
                return;
            }

            SendSuccessResponse(context.Response, response.Response, origin, requestId);
        }

        //Send back a good response
        private void SendSuccessResponse(HttpListenerResponse httpResponse, object response, string origin, int requestId)
        {
            // A null response (the OPTIONS case) serializes to the JSON text "null".
            var responseBody = JsonConvert.SerializeObject(response);
            // On the IE path origin is null, and the header is added with a null value.
            httpResponse.AddHeader("Access-Control-Allow-Origin", origin);
            httpResponse.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, PATCH, OPTIONS");
            httpResponse.ContentType = "application/json";
            SendResponse(httpResponse, 200, responseBody, requestId);
        }
        //Send back an error response
        private void SendErrorResponse(HttpListenerResponse httpResponse, int statusCode, int requestId)
        {
            // Codes that are not in the map produce the body "Unknown".
            var responseBody = GetMessageFromStatusCode(statusCode);
            httpResponse.ContentType = "text/plain";
            SendResponse(httpResponse, statusCode, responseBody, requestId);
        }
        //Send back some sort of response
        private void SendResponse(HttpListenerResponse httpResponse, int statusCode, string body, int requestId)
        {
            httpResponse.AddHeader("Cache-Control", "no-cache, no-store");
            httpResponse.StatusCode = statusCode;
            httpResponse.ContentEncoding = Encoding.UTF8;
            var buffer = Encoding.UTF8.GetBytes(body);
            // The length is set before writing so the response is sent with Content-Length rather
            // than chunked.
            httpResponse.ContentLength64 = buffer.Length;
            httpResponse.OutputStream.Write(buffer, 0, buffer.Length);
            httpResponse.Close();
            DsaSharedCore.Logging.TraceInformation(String.Format("{0} Sent {1} ({2}) {3} response", requestId, statusCode, GetMessageFromStatusCode(statusCode), body), GetType());
        }

        /// <summary>
        /// Get the specified header from the list of headers.
        /// </summary>
        /// <param name="header">The header to search the list for.</param>
        /// <param name="headers">The list of headers to search.</param>
        /// <returns>The name of the header if it was found, null otherwise.</returns>
        private string GetHeader(string header, string[] headers)
        {
            // Header names are matched without regard to case, as HTTP requires.
            return headers.FirstOrDefault(h => h.ToUpperInvariant() == header.ToUpperInvariant());
        }

        /// <summary>
        /// Validate an origin.
        /// </summary>
        /// <param name="origin">What is being passed as an origin.</param>
        /// <returns>True if origin is valid.</returns>
        private bool ValidOrigin(string origin)
        {
            try
            {
                // The Uri constructor throws on null or malformed input, and that throw is mapped
                // to false.
                return ValidOrigin(new Uri(origin));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validate an origin.
        /// </summary>
        /// <param name="origin">What is being passed as an origin.</param>
        /// <returns>True if origin is valid.</returns>
        private bool ValidOrigin(Uri origin)
        {
            var validOrigin = false;
            try
            {
                var hostName = origin.DnsSafeHost;

                //We are not evaluating http vs https because the pages we are loading in DSA are https. Chromium will automatically convert http to https.

                validOrigin = _allowedOrigins.Any(hostName.EndsWith);

                if (!validOrigin && !Common.IsProdBuild())
                {
                    validOrigin = _allowedTestOrigins.Any(hostName.Equals);
                }
            }
            catch
            {
                //Ignore
            }

            return validOrigin;
        }

        /// <summary>
        /// Get string message associated with HTTP status code.
        /// </summary>
        /// <param name="statusCode">HTTP status code.</param>
        /// <returns>Messge associated with the HTTP status code.</returns>
        private string GetMessageFromStatusCode(int statusCode)
        {
            var message = "Unknown";

            if (_statusCodeToMessageMap.ContainsKey(statusCode))
            {
                message = _statusCodeToMessageMap[statusCode];
            }

            return message;
        }

        private bool IsIe(string userAgent)
        {
            // Only IE sends a Trident/x.y token, for example "Trident/7.0". No User-Agent is not IE.
            return userAgent != null && Regex.IsMatch(userAgent, @"Trident/\d+\.\d+");
        }

        /// <summary>
        /// Determine if the referrer paramater was sent from a Windows DSA detection page AND the referrer address is one that DSA connects to. We don't evaluate the port number. We just look for a specific absolute page name.
        /// </summary>
        /// <param name="referrerUri">The value of the referrer parameter</param>
        /// <returns>True if it's an acceptable address.</returns>
        private bool IsDsaReferrer(Uri referrerUri)
        {
            //Must be one of the domains we connect to.
            try
            {
                var isAllowedOrigin = ValidOrigin(referrerUri);

                // In ".." each dot stands for one character of the locale segment, for example
                // /content/www/us/en/support/detect.html. The match ignores case.
                var isAllowedPage = Regex.IsMatch(referrerUri.AbsolutePath, @"^/CONTENT/WWW/../../SUPPORT/INTEL-DRIVER-SUPPORT-ASSISTANT.*$", RegexOptions.IgnoreCase) || Regex.IsMatch(referrerUri.AbsolutePath, @"^/CONTENT/WWW/../../SUPPORT/DETECT\.HTML$", RegexOptions.IgnoreCase);

                if (isAllowedOrigin && isAllowedPage)
                {
                    return true;
                }
                DsaSharedCore.Logging.TraceInformation(String.Format("Invalid referrer. Valid origin is {0} for {1}, Valid page is {2} for {3}", isAllowedOrigin, GetBase64(referrerUri.ToString()), isAllowedPage, GetBase64(referrerUri.AbsolutePath)), GetType());
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType());
            }

            return false;
        }

        private string GetBase64(string source)
        {
            // Production logs hold Base64 of the UTF-8 bytes, for example "abc" is logged as
            // "YWJj". Other builds log the text unchanged. Null input is logged as empty.
            return Common.IsProdBuild() ? Convert.ToBase64String(Encoding.UTF8.GetBytes(source ?? "")) : source;
        }

    }
}
