using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Intel
{
    #region PolicyException
    public class PolicyException : Exception
    {
        #region Predefined exceptions
        #endregion

        #region Public members
        public enum PolicyErrorType
        {
            Unknown,
            CloudFetchFailed,
            ParseFailed,
            LoadFailed
        }

        public PolicyErrorType ErrorType;

        public PolicyException() { }
        public PolicyException(string message) : base(message) { }
        public PolicyException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// The inner exception is attached only when one is given, and the ErrorType is set after
        /// construction.
        /// </summary>
        public static PolicyException Create(string message, PolicyErrorType errorType, Exception innerException = null)
        {
            PolicyException exception = null;
            if (innerException != null)
            {
                exception = new PolicyException(message, innerException);
            }
            else
            {
                exception = new PolicyException(message);
            }
            exception.ErrorType = errorType;
            return exception;
        }
        #endregion
    }
    #endregion

    #region TelemetryException
    internal class TelemetryException : Exception
    {
        #region Predefined exceptions
        #endregion

        #region Public members
        public enum TelemetryErrorType
        {
            Unknown
        }

        public TelemetryErrorType ErrorType;

        public TelemetryException() { }
        public TelemetryException(string message) : base(message) { }
        public TelemetryException(string message, Exception innerException) : base(message, innerException) { }

        public static TelemetryException Create(string message, TelemetryErrorType errorType, Exception innerException = null)
        {
            TelemetryException exception = null;
            if (innerException != null)
            {
                exception = new TelemetryException(message, innerException);
            }
            else
            {
                exception = new TelemetryException(message);
            }
            exception.ErrorType = errorType;
            return exception;
        }
        #endregion
    }
    #endregion

    #region Policy
    /// <summary>
    /// Downloads, merges and caches the telemetry policy, and derives the upload addresses and
    /// allowed fields from its first merged entry.
    /// </summary>
    internal class Policy
    {
        #region Predefined policies
        private const string IntelInternetProxy = "http://proxy-chain.example:912";
        #endregion

        #region Private members
        internal const string policyUrl = "https://telemetry.example/telemetry-policy/{0}/policy.json";
        private Stream policyStream = null;
        private TelemetryPolicy masterPolicy = null;
        private string configuredProxy;
        #endregion

        #region Internal members
        internal DateTime PolicyExpiration { get; private set; } = DateTime.Now;
        internal TelemetryConfig telemetryConfig;
        #endregion

        #region Constructor(s)
        /// <summary>
        /// The stream is optional. When it is supplied, the first load parses it instead of
        /// downloading, though the network test still has to pass first.
        /// </summary>
        internal Policy(TelemetryConfig config, Stream policy = null)
        {
            if (config == null || !config.ConfigIsValid)
            {
                throw new ArgumentException("Must supply a valid telemetry config");
            }

            configuredProxy = config.InternetProxy;
            telemetryConfig = config;
            policyStream = policy;
        }
        #endregion

        #region Internal methods
        internal async Task<Policy> LoadPolicyAsync(bool forceUpdate = false)
        {
            //
            // If we're not forcing an update and policy is still
            // valid don't bother
            //
            if (PolicyValid && !forceUpdate)
            {
                return this;
            }

            // Reset updated policy time
            PolicyExpiration = DateTime.Now;

            //
            // If we don't have a policy stream or are being
            // forced to load from server, start an async request
            //
            HttpClient client = await testNetworkConnectionAsync(configuredProxy);
            // The fallback order is configured proxy, then no proxy (only if one was configured),
            // then the corporate proxy. The first one that returns a parseable test policy wins.
            if (client == null)
            {
                //
                // Test the network connection - the network connection
                // test first tries with the supplied proxy (if any) and
                // then without the proxy. If the test succeeds without
                // the proxy, we set the proxy to null (and telemetry
                // connection attempts will now not use the proxy)
                //
                if (!string.IsNullOrEmpty(configuredProxy))
                {
                    // Retry with no proxy at all. On success the config's proxy is cleared so
                    // later telemetry calls go direct. The local configuredProxy is not changed, so the
                    // next load still tries the configured proxy first.
                    client = await testNetworkConnectionAsync();
                    if (client != null)
                    {
                        telemetryConfig.InternetProxy = null;
                        Trace.TraceWarning("telemetryConfig.InternetProxy cleared");
                    }
                }

                //
                // If the network connection without the supplied proxy (if any)
                // fails, and the corporate proxy is different than the supplied
                // proxy, we'll try that since the likelihood is true that telemetry
                // connections will need to use that proxy
                //
                if (client == null && IntelInternetProxy != configuredProxy)
                {
                    client = await testNetworkConnectionAsync(IntelInternetProxy);
                    if (client != null)
                    {
                        telemetryConfig.InternetProxy = IntelInternetProxy;
                        Trace.TraceWarning("telemetryConfig.InternetProxy set to: {0}", IntelInternetProxy);
                    }
                }
            }

            //
            // If the client pointer is null, the network connection test failed
            //
            if (client == null)
            {
                Trace.TraceError("Network connection test failed");
                // A failed network test is not an exception. The object comes back with the
                // expiration already reset, so PolicyValid is false and the next call retries.
                return this;
            }

            TelemetryPolicy newPolicy = null;
            try
            {
                //
                // Get the stream from the request
                //
                Stream stream = policyStream;
                if (forceUpdate || policyStream == null)
                {
                    // A download happens only when forced or when no stream is held yet. A stream
                    // passed to the constructor is parsed as is, but on forceUpdate it is dropped
                    // and replaced by a fresh download, which is parsed once and not kept: a
                    // network stream can't be read again.
                    policyStream = null;
                    stream = await client.GetStreamAsync(string.Format(telemetryConfig.PolicyUrl, telemetryConfig.TelemetryId));
                }

                //
                // Load it from the stream
                //
                newPolicy = loadPolicyFromStream(stream);
            }
            catch (HttpRequestException e)
            {
                Trace.TraceError("Caught HttpRequestException: " + e);
                throw (PolicyException.Create("Unable to fetch policy", PolicyException.PolicyErrorType.CloudFetchFailed, e));
            }
            catch (PolicyException e)
            {
                //
                // Just restore it - loadPolicy will throw PolicyException so
                // we need to keep it
                //
                Trace.TraceError("Caught PolicyException: " + e);
                // loadPolicyFromStream already wraps its own failures as PolicyException with a
                // specific ErrorType. Rethrowing keeps that type instead of letting the general
                // catch below turn it into Unknown.
                throw;
            }
            catch (Exception e)
            {
                Trace.TraceError("Caught Exception: " + e);
                throw (PolicyException.Create("Unable to load policy", PolicyException.PolicyErrorType.Unknown, e));
            }

            //
            // If we failed to load the policy, that's a problem
            //
            if (!processPolicy(newPolicy))
            {
                throw (PolicyException.Create("Failed to process policy", PolicyException.PolicyErrorType.LoadFailed));
            }

            return this;
        }

        //
        // Returns the preferred event URL based on the authorities and policy
        //
        internal string GetEventUrl()
        {
            PolicyEntry.AuthorityResource v1Data = masterPolicy?.Policies?.FirstOrDefault()?.V1?.Data;

            //
            // In order to get the "preferred" URL we look for the "v1/data" node
            // in the master policy and use that URL
            //
            if (v1Data == null)
            {
                Trace.TraceWarning("No 'v1' node found in telemetry policy");
                return null;
            }

            // Authority keys are matched without regard to case. With no matching key,
            // FirstOrDefault returns a default pair whose Value is null.
            PolicyAuthority authority = masterPolicy?.Authorities.FirstOrDefault(a => a.Key.Equals(v1Data.Authority, StringComparison.OrdinalIgnoreCase)).Value;
            if (authority == null)
            {
                Trace.TraceWarning("No authority found in telemetry policy");
                return null;
            }
            // A non-empty CollectorUrl in the config replaces the policy's authority host but
            // keeps the policy's resource path. The leading slashes are trimmed from the resource
            // so exactly one "/" joins the two parts.
            string collectorUrl = string.IsNullOrEmpty(telemetryConfig.CollectorUrl) ? authority?.Authority : telemetryConfig.CollectorUrl;
            return collectorUrl + "/" + v1Data.Resource?.TrimStart(new char[] {'/'});
        }

        //
        // Handles the /attach path support
        //
        internal string GetAttachUrl()
        {
            PolicyEntry.AuthorityResource attach = masterPolicy?.Policies?.FirstOrDefault()?.Attach;

            //
            // In order to get the attach URL, we need to look
            // for the "attach" node in the master policy and use
            // that URL
            //
            if (attach == null)
            {
                Trace.TraceWarning("No 'attach' node found in telemetry policy");
                return null;
            }

            PolicyAuthority authority = masterPolicy?.Authorities.FirstOrDefault(a => a.Key.Equals(attach.Authority, StringComparison.OrdinalIgnoreCase)).Value;
            if (authority == null)
            {
                Trace.TraceWarning("No authority found in telemetry policy");
                return null;
            }
            string collectorUrl = string.IsNullOrEmpty(telemetryConfig.CollectorUrl) ? authority?.Authority : telemetryConfig.CollectorUrl;
            return collectorUrl + "/" + attach.Resource?.TrimStart(new char[] {'/'});
        }

        internal Dictionary<string, string> GetDirectUploadUrls()
        {
            PolicyEntry.AuthorityResource direct = masterPolicy?.Policies?.FirstOrDefault()?.Direct;

            //
            // In order to get the direct upload URL list, we need to look
            // for the "direct" node in the master policy
            //
            if (direct == null)
            {
                Trace.TraceWarning("No 'direct' node found in telemetry policy");
                return null;
            }

            PolicyAuthority authority = masterPolicy?.Authorities.FirstOrDefault(a => a.Key.Equals(direct.Authority, StringComparison.OrdinalIgnoreCase)).Value;
            if (authority == null)
            {
                Trace.TraceWarning("No authority found in telemetry policy");
                return null;
            }

            string collectorUrl = string.IsNullOrEmpty(telemetryConfig.CollectorUrl) ? authority?.Authority : telemetryConfig.CollectorUrl;

            // Each key keeps its name and its value is prefixed with the chosen collector URL. For
            // example, the resource "/upload" becomes "<collector>/upload".
            Dictionary<string, string> urlList = direct.Resources;
            if (urlList == null)
            {
                Trace.TraceWarning("No 'direct/resources' found in telemetry policy");
                return null;
            }

            Dictionary<string, string> directList = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> entry in urlList)
            {
                directList[entry.Key] = collectorUrl + "/" + entry.Value?.TrimStart(new char[] {'/'});
            }

            return directList;
        }

        //
        // Returns the string list of allowed data elements from the policy
        //
        internal IEnumerable<string> GetAuthorityWhitelist()
        {
            PolicyEntry.AuthorityResource v1Data = masterPolicy?.Policies?.FirstOrDefault()?.V1?.Data;

            // Unlike the URL getters, a missing v1/data node is not logged here. It compares
            // against null and simply yields null.
            PolicyAuthority authority = masterPolicy?.Authorities.FirstOrDefault(a => a.Key.Equals(v1Data?.Authority, StringComparison.OrdinalIgnoreCase)).Value;
            if (authority == null)
            {
                return null;
            }
            return authority.Whitelist;
        }

        internal bool PolicyValid
        {
            get
            {
                // The policy is valid only when one has been processed and the expiration, in
                // local time, is still ahead.
                return (masterPolicy != null && DateTime.Now < PolicyExpiration);
            }
        }
        #endregion

        #region Private methods
        private async Task<HttpClient> testNetworkConnectionAsync(string proxy = null)
        {
            HttpClient client = null;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                if (!string.IsNullOrEmpty(proxy))
                {
                    handler.Proxy = new WebProxy(proxy);
                }

                client = new HttpClient(handler);

                //
                // Test policy...
                //
                return loadPolicyFromStream(await client.GetStreamAsync(string.Format(telemetryConfig.PolicyUrl, "00000000-1111-2222-3333-444444444444"))) != null ? client : null;
            }
            catch (Exception e)
            {
                Trace.TraceError("Caught Exception: " + e);
                client?.Dispose();
                return null;
            }
        }

        private static TelemetryPolicy loadPolicyFromStream(Stream policyStream)
        {
            if (policyStream == null)
            {
                return null;
            }

            // With the simple dictionary format, JSON objects map straight onto the dictionary
            // properties instead of needing key/value arrays.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TelemetryPolicy), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

            try
            {
                return serializer.ReadObject(policyStream) as TelemetryPolicy;
            }
            catch (Exception e) when (e is InvalidDataContractException || e is SerializationException)
            {
                Trace.TraceError("Caught Exception: " + e);
                throw (PolicyException.Create("Unable to parse policy", PolicyException.PolicyErrorType.ParseFailed, e));
            }
            catch (Exception e)
            {
                Trace.TraceError("Caught Exception: " + e);
                throw (PolicyException.Create("Unable to process policy", PolicyException.PolicyErrorType.Unknown, e));
            }
            finally
            {
                if (policyStream != null && policyStream.CanSeek)
                {
                    // Rewinding lets the same stream be parsed again. The connection test reads
                    // its own stream, but the cached policyStream is parsed again on each load
                    // that is not forced; without the rewind the next read would start at end of
                    // stream. Streams that cannot seek are left as they are, so a later parse of
                    // them fails.
                    policyStream.Position = 0;
                }
            }
        }

        private bool processPolicy(in TelemetryPolicy policy)
        {
            if (policy == null)
            {
                Trace.TraceError("null policy");
                return false;
            }

            TelemetryPolicy newPolicy = new TelemetryPolicy
            {
                Version = policy.Version,
                Expiration = policy.Expiration,
                Authorities = policy.Authorities,
                Policies = new List<PolicyEntry>()
            };

            // Entry 0 of the merged policy is the first entry with no selector, or an empty entry
            // if there is none. The getters only ever read Policies[0], so entries after it are
            // never used.
            newPolicy.Policies.Add(policy.Policies.FirstOrDefault(p => p.Selector == null) ?? new PolicyEntry());

            // The selector text has the form "<AppVersion>;<SDKVersion>", for example "2.1.0;1.4".
            // Each selector is a regular expression matched anywhere in this text, not anchored.
            string selectorString = telemetryConfig.AppVersion + ";" + TelemetryCommon.SDKVersion;

            // Matching entries are applied in document order, so a later match overrides an
            // earlier one. Only Retention and V1 are merged; Attach, Direct and Filter always come
            // from the base entry.
            foreach (PolicyEntry p in policy.Policies.Where(p =>
            {
                if (p.Selector != null)
                {
                    return p.Selector.Any(s => Regex.Match(selectorString, s).Success);
                }
                return false;
            }))
            {
                if (p.Retention != null)
                {
                    newPolicy.Policies[0].Retention = p.Retention;
                }
                if (p.V1 != null)
                {
                    newPolicy.Policies[0].V1 = p.V1;
                }
            }

            masterPolicy = newPolicy;

            // Expiration is a count of days from the moment of processing, for example 7 gives now
            // plus one week. A value of 0 or less leaves the policy invalid at once.
            PolicyExpiration = DateTime.Now.AddDays(policy.Expiration);

            return true;
        }
        #endregion
    }
    #endregion

    #region TelemetryPolicy
    [DataContract]
    internal class TelemetryPolicy
    {
        #region Public members
        [DataMember(Name = "version", IsRequired = true, Order = 1)]
        internal PolicyVersion Version { get; set; }

        [DataMember(Name = "expiration", IsRequired = true, Order = 2)]
        internal int Expiration { get; set; }

        [DataMember(Name = "authorities", EmitDefaultValue = false, Order = 3)]
        internal Dictionary<string, PolicyAuthority> Authorities { get; set; }

        [DataMember(Name = "policies", EmitDefaultValue = false, Order = 4)]
        internal IList<PolicyEntry> Policies { get; set; }
        #endregion
    }

    [DataContract]
    internal class PolicyVersion
    {
        #region Public members
        [DataMember(Name = "version", IsRequired = true, Order = 1)]
        internal int Version { get; set; }

        [DataMember(Name = "id", IsRequired = true, Order = 2)]
        internal string Identifier { get; set; }

        [DataMember(Name = "ts", IsRequired = true, Order = 3)]
        internal long Timestamp { get; set; }
        #endregion
    }

    [DataContract]
    internal class PolicyAuthority
    {
        #region Public members
        [DataMember(Name = "authority", EmitDefaultValue = false, Order = 1)]
        internal string Authority { get; set; }

        [DataMember(Name = "whitelist", EmitDefaultValue = false, Order = 2)]
        internal IEnumerable<string> Whitelist { get; set; }
        #endregion
    }

    [DataContract]
    internal class PolicyEntry
    {
        #region Public members
        [DataMember(Name = "selector", EmitDefaultValue = false, Order = 1)]
        internal IEnumerable<string> Selector { get; set; }

        [DataMember(Name = "filter", EmitDefaultValue = false, Order = 2)]
        internal IDictionary<string, string> Filter { get; set; }

        [DataMember(Name = "retention", EmitDefaultValue = false, Order = 3)]
        internal IDictionary<string, string> Retention { get; set; }

        /// <summary>
        /// The "v1" node is required, so a policy entry without it fails to parse with ParseFailed.
        /// </summary>
        [DataMember(Name = "v1", IsRequired = true, Order = 4)]
        internal V1Policy V1 { get; set; }

        [DataMember(Name = "attach", EmitDefaultValue = false, Order = 5)]
        internal AuthorityResource Attach { get; set; }

        [DataMember(Name = "direct", EmitDefaultValue = false, Order = 6)]
        internal AuthorityResource Direct { get; set; }
        #endregion

        #region Policy entries
        [DataContract]
        internal class V1Policy
        {
            [DataMember(Name = "data", IsRequired = true)]
            internal AuthorityResource Data { get; set; }
        }

        [DataContract]
        internal class AuthorityResource
        {
            [DataMember(Name = "authority", IsRequired = true, Order = 1)]
            internal string Authority { get; set; }

            [DataMember(Name = "resource", EmitDefaultValue = false, IsRequired = false, Order = 2)]
            internal string Resource { get; set; }

            [DataMember(Name = "resources", EmitDefaultValue = false, IsRequired = false, Order = 3)]
            internal Dictionary<string, string> Resources { get; set; }
        }
        #endregion
    }
    #endregion
}
