/*
 * Parses a request path and an HttpListenerRequest into a version, a lowercased method name and a
 * flat parameter map. The constructor does all of the work, so a successfully built object is
 * already complete. Query-string pairs are always copied, and the raw body is added only for
 * PATCH, POST and PUT requests. Any failure along the way surfaces as one "Invalid API call"
 * exception, with the cause as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace DSARestService
{
    public class ApiMethod
    {
        /// <summary>
        /// Parameter key for the raw body text. A query key with this exact name collides with it
        /// on body requests, and the Add call then throws.
        /// </summary>
        public const string REQUEST_BODY_KEY = "__requestbody";

        public const string HTTP_METHOD_GET   = "GET";
        public const string HTTP_METHOD_PATCH = "PATCH";
        public const string HTTP_METHOD_POST  = "POST";
        public const string HTTP_METHOD_PUT   = "PUT";

        /// <summary>
        /// Matched case-sensitively against request.HttpMethod, so a lowercase "post" is treated as
        /// a verb without a body.
        /// </summary>
        private readonly string[] _bodyVerbs = { HTTP_METHOD_PATCH, HTTP_METHOD_POST, HTTP_METHOD_PUT };

        public string HttpMethod { get; }
        public Version Version { get; }
        public string Method { get; }
        /// <summary>
        /// Keys are lowercased, so two query keys that differ only in case throw on the second Add.
        /// </summary>
        public Dictionary<string,string> Parameters { get; } = new Dictionary<string, string>();

        public ApiMethod(string apiPath, HttpListenerRequest request)
        {
            HttpMethod = request.HttpMethod;

            try
            {
                // Four characters is the shortest path the parsing below can accept.
                var smallestPossibleApiPath = "/X/X";
                if (apiPath.Length < smallestPossibleApiPath.Length)
                {
                    throw new Exception("Unexpected format");
                }

                // The version text runs from the second character up to the first slash. For
                // "v2/Scan" the slash is at 2, giving version text "2" and method "scan".
                var versionEndingIndex = apiPath.IndexOf("/", StringComparison.Ordinal);
                if (versionEndingIndex < "/X".Length)
                {
                    throw new Exception("Unexpected format");
                }

                var versionStartIndex = "/".Length;
                var versionLength = versionEndingIndex - versionStartIndex;
                var versionString = apiPath.Substring(versionStartIndex, versionLength);
                // Version requires at least major.minor, so "2" becomes "2.0". Non-numeric text
                // makes the Version constructor throw.
                if (!versionString.Contains("."))
                {
                    versionString += ".0";
                }
                Version = new Version(versionString);

                var methodStartingIndex = versionEndingIndex + "/".Length;
                Method = apiPath.Remove(0, methodStartingIndex).ToLowerInvariant();
                if (Method == "")
                {
                    throw new Exception("No method found");
                }

                if (request.QueryString.HasKeys())
                {
                    foreach (string key in request.QueryString.AllKeys)
                    {
                        Parameters.Add(key.ToLowerInvariant(), request.QueryString[key]);
                    }
                }

                if (_bodyVerbs.All(v => v != HttpMethod))
                {
                    return; // all done.
                }

                if (!request.HasEntityBody)
                {
                    return; // no more entries.
                }

                string bodyString;
                // Decodes the body with the request's declared content encoding.
                using (var input = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    bodyString = input.ReadToEnd();
                }
                request.InputStream.Close();

                Parameters.Add(REQUEST_BODY_KEY, bodyString);
            }
            catch (Exception e)
            {
                // The API is invalid.
                throw new Exception("Invalid API call", e);
            }
        }
    }
}
