/*
 * Builds the backend address for the configured environment and issues a blocking GET for a route,
 * returning the body parsed as JSON. The address comes from the appSettings key named after the
 * environment, or from a built-in default when that key is absent.
 */
using System;
using System.Configuration;
using System.Net.Http;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using Newtonsoft.Json.Linq;

namespace DSAServiceCore.Controllers.Network
{
    /// <summary>
    /// Reads the backend of the configured SourceEnvironment; its address is the appSettings value BackendUrl.[environment].
    /// </summary>
    public static class BackendController
    {
        public static string GetBackendUrl(SourceEnvironment environment)
        {
            // The trailing slash is trimmed so that joining with "/" + route gives exactly one
            // separator, with or without a slash in the configured value.
            return (ConfigurationManager.AppSettings["BackendUrl." + environment]
                    ?? "https://dsa-backend.vendor.example/" + environment.ToString().ToLowerInvariant()).TrimEnd('/');
        }

        /// <summary>
        /// GETs a route of the backend as JSON; an unreachable backend throws HttpRequestException.
        /// </summary>
        public static JToken Get(ISettingsRead settings, string route)
        {
            // A new client is created for each call and disposed when the call returns.
            using (var client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(DownloadController.DsaUserAgent))
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DSA/" + DownloadController.DsaUserAgent);
                }
                var url = GetBackendUrl(settings.GetSourceEnvironment()) + "/" + route;
                var response = client.GetAsync(url).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    // Any non-success status becomes an exception whose message holds the URL and
                    // the number, for example 404.
                    throw new HttpRequestException($"{url} answered {(int)response.StatusCode}");
                }
                // The whole body is parsed at once; a body that is not JSON throws from
                // JToken.Parse.
                return JToken.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }
    }
}
